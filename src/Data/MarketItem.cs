/*
 * Binds one item's market statistics from snake_case JSON keys through Newtonsoft.Json, then turns
 * those numbers into display text and colors through read-only properties that are recomputed on
 * every read, so changing a bound value changes its formatted text or color at once.
 */
using System;

namespace DraraVik.Data
{
    public class MarketItem
    {
        [Newtonsoft.Json.JsonProperty("position")]
        public int Position { get; set; }

        [Newtonsoft.Json.JsonProperty("item_id")]
        public int ItemId { get; set; }

        [Newtonsoft.Json.JsonProperty("item_name")]
        public string ItemName { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("sales")]
        public int Sales { get; set; }

        [Newtonsoft.Json.JsonProperty("average_price")]
        public double AveragePrice { get; set; }

        [Newtonsoft.Json.JsonProperty("transactions")]
        public int Transactions { get; set; }

        [Newtonsoft.Json.JsonProperty("sales_per_day")]
        public double SalesPerDay { get; set; }

        [Newtonsoft.Json.JsonProperty("sales_last_3_days")]
        public int SalesLast3Days { get; set; }

        [Newtonsoft.Json.JsonProperty("sales_last_day")]
        public int SalesLastDay { get; set; }

        [Newtonsoft.Json.JsonProperty("profit_per_hour")]
        public double ProfitPerHour { get; set; }

        [Newtonsoft.Json.JsonProperty("volatility")]
        public double Volatility { get; set; }

        [Newtonsoft.Json.JsonProperty("last_sale")]
        public string LastSale { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("stability")]
        public string Stability { get; set; } = string.Empty;

        /// <summary>
        /// N0 rounds to a whole number with group separators from the current culture, so 12345.6
        /// becomes "12,346 gil" in an English locale.
        /// </summary>
        public string FormattedPrice => $"{AveragePrice:N0} gil";
        public string FormattedProfitPerHour => $"{ProfitPerHour:N0} gil/h";
        /// <summary>
        /// F1 keeps one decimal, so 3 shows as "3.0/día".
        /// </summary>
        public string FormattedSalesPerDay => $"{SalesPerDay:F1}/día";
        public string FormattedSalesLast3Days => $"{SalesLast3Days}";
        public string FormattedSalesLastDay => $"{SalesLastDay}";
        /// <summary>
        /// P1 multiplies by 100, so a volatility of 0.123 reads as 12.3 with a percent sign.
        /// </summary>
        public string FormattedVolatility => $"{Volatility:P1}";
        
        /// <summary>
        /// Matching ignores case, so "Alta" and "ALTA" both give green; any other text, including
        /// the empty default, falls to white.
        /// </summary>
        public uint StabilityColor => Stability.ToLower() switch
        {
            "alta" => 0xFF00FF00, // Verde
            "media" => 0xFFFFFF00, // Amarillo
            "baja" => 0xFFFF0000, // Rojo
            _ => 0xFFFFFFFF // Blanco
        };

        /// <summary>
        /// Arms are tried top to bottom, so 75,000 fails the first test and stops at yellow;
        /// anything under 10,000, negatives included, is white.
        /// </summary>
        public uint ProfitColor => ProfitPerHour switch
        {
            >= 100000 => 0xFF00FF00, // Verde
            >= 50000 => 0xFFFFFF00, // Amarillo
            >= 10000 => 0xFFFFA500, // Naranja
            _ => 0xFFFFFFFF // Blanco
        };
    }
}
