using System;

namespace DraraVik.Models;

/// <summary>
/// Representa la configuración para el sistema de caché del plugin.
/// </summary>
public class CacheConfiguration
{
    /// <summary>
    /// Obtiene o establece la ruta del archivo de caché
    /// </summary>
    public string CacheFilePath { get; set; } = "c:\\Users\\user\\Desktop\\Final\\Plugins\\pluginConfigs\\DraraVik\\market_cache.csv";

    /// <summary>
    /// Obtiene o establece la duración de caché en horas para items activos (con muchos listings)
    /// </summary>
    public int ActiveItemCacheHours { get; set; } = 1;

    /// <summary>
    /// Obtiene o establece la duración de caché en horas para items inactivos (con pocos listings)
    /// </summary>
    public int InactiveItemCacheHours { get; set; } = 6;

    /// <summary>
    /// Obtiene o establece el número máximo de entradas en caché
    /// </summary>
    public int MaxCacheEntries { get; set; } = 50000;

    /// <summary>
    /// Obtiene o establece el intervalo de limpieza automática en minutos
    /// </summary>
    public int CleanupIntervalMinutes { get; set; } = 30;

    /// <summary>
    /// Obtiene o establece si el guardado automático está habilitado
    /// </summary>
    public bool AutoSaveEnabled { get; set; } = true;

    /// <summary>
    /// Obtiene o establece el intervalo de guardado automático en minutos
    /// </summary>
    public int AutoSaveIntervalMinutes { get; set; } = 5;

    /// <summary>
    /// Obtiene o establece si la compresión de caché está habilitada
    /// </summary>
    public bool EnableCompression { get; set; }

    /// <summary>
    /// Obtiene o establece el umbral de listings para considerar un item como "activo"
    /// </summary>
    public int ActiveItemListingsThreshold { get; set; } = 5;

    /// <summary>
    /// Valida que la configuración sea correcta
    /// </summary>
    /// <returns>True si la configuración es válida</returns>
    public bool IsValid()
    {
        // A threshold of 0 passes and makes every item active; the other numeric settings must be
        // above zero. The flags are not checked, and the path is only checked for being non-empty.
        return !string.IsNullOrEmpty(CacheFilePath) &&
               ActiveItemCacheHours > 0 &&
               InactiveItemCacheHours > 0 &&
               MaxCacheEntries > 0 &&
               CleanupIntervalMinutes > 0 &&
               AutoSaveIntervalMinutes > 0 &&
               ActiveItemListingsThreshold >= 0;
    }

    /// <summary>
    /// Obtiene la fecha de expiración basada en la cantidad de listings
    /// </summary>
    /// <param name="totalListings">Número total de listings</param>
    /// <returns>Fecha de expiración</returns>
    public DateTime GetExpirationTime(int totalListings)
    {
        // Reaching the threshold counts as active. With the defaults, 5 listings expire after 1
        // hour and 4 listings after 6 hours.
        var hours = totalListings >= ActiveItemListingsThreshold 
            ? ActiveItemCacheHours 
            : InactiveItemCacheHours;
            
        // The result is UTC, so compare it against DateTime.UtcNow, not DateTime.Now.
        return DateTime.UtcNow.AddHours(hours);
    }

    /// <summary>
    /// Crea una configuración por defecto optimizada
    /// </summary>
    public static CacheConfiguration Default => new CacheConfiguration();

    /// <summary>
    /// Crea una configuración para desarrollo (duraciones más cortas)
    /// </summary>
    public static CacheConfiguration Development => new CacheConfiguration
    {
        ActiveItemCacheHours = 1,
        InactiveItemCacheHours = 2,
        CleanupIntervalMinutes = 10,
        AutoSaveIntervalMinutes = 2
    };

    /// <summary>
    /// Crea una configuración para producción (máximo rendimiento)
    /// </summary>
    public static CacheConfiguration Production => new CacheConfiguration
    {
        ActiveItemCacheHours = 2,
        InactiveItemCacheHours = 12,
        CleanupIntervalMinutes = 60,
        AutoSaveIntervalMinutes = 10,
        MaxCacheEntries = 100000
    };
}
