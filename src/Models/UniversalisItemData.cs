/*
 * Data shapes for Universalis market answers: one item's recent sales, its current listings and
 * its last upload time, and a many-item response that maps item IDs to that data.
 */
using System.Collections.Generic;

namespace DraraVik.Models;

public class UniversalisItemData
{
    /// <summary>
    /// Both lists start null, so callers must check them before indexing.
    /// </summary>
    public List<UniversalisHistoryEntry>? recentHistory { get; set; }
    public List<UniversalisListing>? listings { get; set; }
    public long lastUploadTime { get; set; }
}

public class UniversalisHistoryEntry
{
    public long pricePerUnit { get; set; }
    public int quantity { get; set; }
    public long timestamp { get; set; }
}

public class UniversalisListing
{
    public long pricePerUnit { get; set; }
    public int quantity { get; set; }
    public long total { get; set; }
    public long tax { get; set; }
    public bool hq { get; set; }
    public string? retainerName { get; set; }
    public string? worldName { get; set; }
}

/// <summary>
/// Respuesta de Universalis para varios items, con las claves como texto del ID
/// </summary>
public class UniversalisMultiItemResponse
{
    public Dictionary<string, UniversalisItemData>? items { get; set; }
}
