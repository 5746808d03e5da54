/*
 * Describes a JSON reply that lists items, each with an integer ID and a name.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalamud.Plugin.Services;

namespace DraraVik.Services
{
    public class XIVAPIMultipleItemsResponse
    {
        /// <summary>
        /// Starts as an empty list, so a reply without results leaves it empty rather than null.
        /// </summary>
        public System.Collections.Generic.List<XIVAPIItemData> Results { get; set; } = new System.Collections.Generic.List<XIVAPIItemData>();
    }
    
    public class XIVAPIItemData
    {
        public int ID { get; set; }
        
        public string Name { get; set; } = string.Empty;
    }
}
