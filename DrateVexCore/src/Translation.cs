namespace DrateVex.Core
{
    /// <summary>
    /// Fixed messages shown to the user.
    /// </summary>
    public class Translation
    {
        public const string ABORTED = "Transaction aborted";

        /// <summary>
        /// The sheet in the excel file has not been found. Can be a setting issue.
        /// </summary>
        public const string SHEET_NOT_FOUND = "1. Sheet not found";

        /// <summary>
        /// The numeric prefix is shared with SHEET_NOT_FOUND.
        /// </summary>
        public const string SHEET_NOT_COMPATIBLE = "1. Sheet not compatible";
    }
}
