using LiteDB;
using System.Collections.Generic;
namespace DrateVex.Core.InternalDatabase.Sync
{
    /// <summary>
    /// This class is used to store status over syncronisation
    /// This help ensuring litedb does not crash if an issue occurs during synchronisation
    /// </summary>
    public class SyncStatus
    {
        /// <summary>
        /// LiteDB document id.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// When set to true, the database must be deleted and rebuild
        /// </summary>
        public bool Lock { get; set; }

        /// <summary>
        /// Token for synchronisation
        /// Allow synchronisation to stop in between
        /// Thus, next sync can start by were
        /// The first index is for the entity
        /// The second indices is for entities depending on project and is set fo guid when this is not applicable
        /// </summary>
        public Dictionary<string, Dictionary<string,string>> ContinuationTokens { get; set; }


        /// <summary>
        /// Starts with an empty token map so SyncEntity can add entries without a null check.
        /// </summary>
        public SyncStatus()
        {
            ContinuationTokens = new Dictionary<string, Dictionary<string, string>>();
        }
    }
}
