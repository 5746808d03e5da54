using System;

namespace DraraVik.Services.Interfaces;

/// <summary>
/// Event arguments for market cache updates
/// </summary>
public class MarketCacheUpdatedEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the item ID that was updated
    /// </summary>
    public uint ItemId { get; set; }
    
    /// <summary>
    /// Gets or sets the datacenter
    /// </summary>
    public string Datacenter { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the cached data
    /// </summary>
    public Models.UniversalisItemData? Data { get; set; }
    
    /// <summary>
    /// Gets or sets the update timestamp
    /// </summary>
    public DateTime UpdateTime { get; set; }
}

/// <summary>
/// Event arguments for configuration changes
/// </summary>
public class ConfigurationChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the configuration before the change
    /// </summary>
    public Configuration? OldConfiguration { get; set; }

    /// <summary>
    /// Gets or sets the configuration after the change
    /// </summary>
    public Configuration? NewConfiguration { get; set; }

    /// <summary>
    /// Gets or sets the change timestamp
    /// </summary>
    public DateTime ChangeTime { get; set; }
}

/// <summary>
/// Cache statistics
/// </summary>
public class CacheStatistics
{
    /// <summary>
    /// Gets or sets the total number of cache entries
    /// </summary>
    public int TotalEntries { get; set; }
    
    /// <summary>
    /// Gets or sets the number of expired entries
    /// </summary>
    public int ExpiredEntries { get; set; }
    
    /// <summary>
    /// Gets or sets the cache hit rate percentage
    /// </summary>
    public double HitRate { get; set; }
    
    /// <summary>
    /// Gets or sets the total requests made
    /// </summary>
    public long TotalRequests { get; set; }
    
    /// <summary>
    /// Gets or sets the cache hits
    /// </summary>
    public long CacheHits { get; set; }
    
    /// <summary>
    /// Gets or sets the last cleanup time
    /// </summary>
    public DateTime LastCleanup { get; set; }
}
