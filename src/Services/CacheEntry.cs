using System;

namespace DraraVik.Services;

/// <summary>
/// Entrada de caché para nombres de ítems
/// </summary>
public class CacheEntry
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Timestamp has no default, so an unset entry holds DateTime.MinValue.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
