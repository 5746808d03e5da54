using System;
using DraraVik.Models;

namespace DraraVik.Services;

/// <summary>
/// Caché de datos de items del mercado
/// </summary>
public class MarketItemCache
{
    public int ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public UniversalisItemData? MarketData { get; set; }
    public DateTime LastUpdated { get; set; }
    public bool IsValid => (DateTime.Now - LastUpdated).TotalMinutes < 30;
}
