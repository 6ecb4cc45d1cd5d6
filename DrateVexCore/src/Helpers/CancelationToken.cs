namespace DrateVex.Core.Helpers
{
    /// <summary>
    /// This class is used to cancel threads
    /// </summary>
    public class CancelationToken
    {
        /// <summary>
        /// Polled by the sync loops; setting it true stops work at the next check, not immediately.
        /// </summary>
        public bool Cancel { get; set; }
    }
}
