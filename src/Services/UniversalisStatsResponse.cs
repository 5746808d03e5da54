/*
 * Holds a stats response as a list of entries, each pairing an item and world with a last upload
 * time.
 */
using System.Collections.Generic;

namespace DraraVik.Services
{
    // Class representing the Universalis Stats response
    public class UniversalisStatsResponse
    {
        /// <summary>
        /// Starts as an empty list, so a new response holds no entries instead of null.
        /// </summary>
        public List<UniversalisStatsItem> items { get; set; } = new();
    }

    public class UniversalisStatsItem
    {
        public int itemID { get; set; }
        public int worldID { get; set; }
        public long lastUploadTime { get; set; }
    }
}
