/*
 * Unit tests without network: which CacheConfiguration settings IsValid refuses, how
 * GetExpirationTime picks a lifetime by listing count, how MarketItem binds snake_case JSON and
 * formats values and colors, and when a MarketItemCache entry goes stale.
 */
using System;
using System.Globalization;
using DraraVik.Models;
using DraraVik.Services;
using Newtonsoft.Json;
using Xunit;

namespace DraraVik.Tests;

public class ModelTests
{
    [Fact]
    public void CacheConfigurationRefusesUnusableSettings()
    {
        Assert.True(CacheConfiguration.Default.IsValid());
        Assert.True(CacheConfiguration.Development.IsValid());
        Assert.True(CacheConfiguration.Production.IsValid());
        // Zero is an allowed threshold; only a negative one is refused, as the last assert shows.
        Assert.True(new CacheConfiguration { ActiveItemListingsThreshold = 0 }.IsValid());

        Assert.False(new CacheConfiguration { CacheFilePath = "" }.IsValid());
        Assert.False(new CacheConfiguration { ActiveItemCacheHours = 0 }.IsValid());
        Assert.False(new CacheConfiguration { InactiveItemCacheHours = 0 }.IsValid());
        Assert.False(new CacheConfiguration { MaxCacheEntries = 0 }.IsValid());
        Assert.False(new CacheConfiguration { CleanupIntervalMinutes = 0 }.IsValid());
        Assert.False(new CacheConfiguration { AutoSaveIntervalMinutes = 0 }.IsValid());
        Assert.False(new CacheConfiguration { ActiveItemListingsThreshold = -1 }.IsValid());
    }

    [Fact]
    public void ReachingTheListingsThresholdGivesTheActiveExpiration()
    {
        var config = CacheConfiguration.Default;

        // With Default, 5 listings give about one hour and 4 about six, so reaching 5 counts as
        // active; each range allows a minute for time passing before the subtraction.
        var active = config.GetExpirationTime(5) - DateTime.UtcNow;
        var inactive = config.GetExpirationTime(4) - DateTime.UtcNow;

        Assert.InRange(active.TotalMinutes, 59, 60);
        Assert.InRange(inactive.TotalMinutes, 359, 360);
    }

    [Fact]
    public void MarketItemBindsSnakeCaseAndFormatsForDisplay()
    {
        var item = JsonConvert.DeserializeObject<Data.MarketItem>(
            "{\"item_id\": 5333, \"item_name\": \"Gil\", \"average_price\": 1234567.4, \"sales_per_day\": 2.46," +
            " \"sales_last_3_days\": 7, \"profit_per_hour\": 75000, \"volatility\": 0.123, \"stability\": \"ALTA\"}")!;
        var culture = CultureInfo.CurrentCulture;
        // Formatting uses the current culture, so it is pinned to invariant and restored in
        // finally for later tests.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(5333, item.ItemId);
            Assert.Equal("Gil", item.ItemName);
            // Traced: 1234567.4 rounds to 1,234,567 with separators, 2.46 to one decimal as 2.5,
            // and 0.123 becomes 12.3 %.
            Assert.Equal("1,234,567 gil", item.FormattedPrice);
            Assert.Equal("75,000 gil/h", item.FormattedProfitPerHour);
            Assert.Equal("2.5/día", item.FormattedSalesPerDay);
            Assert.Equal("7", item.FormattedSalesLast3Days);
            Assert.Equal("12.3 %", item.FormattedVolatility);
            Assert.Equal(0xFF00FF00, item.StabilityColor);
            // 75000 gets the same value as the 50000 case below, not the one for 100000.
            Assert.Equal(0xFFFFFF00, item.ProfitColor);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Boundaries: 100000 reaches the top band, 99999.9 and 50000 the next, 10000 the lowest, and
    /// 9999 or negatives get 0xFFFFFFFF.
    /// </summary>
    [Theory]
    [InlineData(100000, 0xFF00FF00)]
    [InlineData(99999.9, 0xFFFFFF00)]
    [InlineData(50000, 0xFFFFFF00)]
    [InlineData(10000, 0xFFFFA500)]
    [InlineData(9999, 0xFFFFFFFF)]
    [InlineData(-1, 0xFFFFFFFF)]
    public void ProfitColorTakesTheHighestThresholdReached(double profitPerHour, uint color)
    {
        Assert.Equal(color, new Data.MarketItem { ProfitPerHour = profitPerHour }.ProfitColor);
    }

    /// <summary>
    /// Unknown and empty stability text both get 0xFFFFFFFF, the same as low profit.
    /// </summary>
    [Theory]
    [InlineData("media", 0xFFFFFF00)]
    [InlineData("baja", 0xFFFF0000)]
    [InlineData("desconocida", 0xFFFFFFFF)]
    [InlineData("", 0xFFFFFFFF)]
    public void StabilityColorFallsBackToWhite(string stability, uint color)
    {
        Assert.Equal(color, new Data.MarketItem { Stability = stability }.StabilityColor);
    }

    [Fact]
    public void MarketItemCacheExpiresAfterThirtyMinutes()
    {
        // 29 and 31 minutes stay clear of the 30-minute edge, and an unset LastUpdated counts as
        // stale.
        Assert.True(new MarketItemCache { LastUpdated = DateTime.Now.AddMinutes(-29) }.IsValid);
        Assert.False(new MarketItemCache { LastUpdated = DateTime.Now.AddMinutes(-31) }.IsValid);
        Assert.False(new MarketItemCache().IsValid);
    }
}
