/*
 * Carries one item's market figures as plain settable properties with no logic; text fields start
 * as empty strings instead of null, and the item ID is unsigned, unlike the int ID in the Data
 * model.
 */
using System.Text.Json.Serialization;

namespace DraraVik.Models
{
    public class MarketItem
    {
        // Propiedad para almacenar el ID del ítem directamente
        public uint ItemId { get; set; }
        
        public string Name { get; set; } = string.Empty;
        
        public string Type { get; set; } = string.Empty;
        
        public long TotalSales { get; set; }
        
        public double GainPerHour { get; set; }
        
        /// <summary>
        /// Prices and sale totals use long, so values past the int limit of about 2.1 billion still
        /// fit.
        /// </summary>
        public long CurrentPrice { get; set; }
        
        public string LastSale { get; set; } = string.Empty;
        
        public long LastSalePrice { get; set; }
        
        public string Stability { get; set; } = string.Empty;
        
        public double Volatility { get; set; }
        
        /// <summary>
        /// Stored as the caller sets it, not computed from Volatility here.
        /// </summary>
        public uint VolatilityColor { get; set; }
        
        public int Sales { get; set; }
        
        public int SalesLastDay { get; set; }
        
        public int SalesLast3Days { get; set; }
        
        public int Transactions { get; set; }
        
        public double ProfitPerHour { get; set; }
        
        public long MinCurrentPrice { get; set; }
        
        public long MinCurrentPriceWithTax { get; set; }
    }
}
