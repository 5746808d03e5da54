/*
 * Fetches Universalis market data and the marketable item list through an HttpClient this service
 * creates and owns. Every request passes through a one-slot semaphore, and a 100 ms pause runs
 * before the slot is freed. The single-item and list calls log each failure and turn it into null:
 * a non-success status, a blank body, bad JSON, cancellation during the request, or any other
 * exception. Cancellation while waiting for the slot is different and throws. The multi-item
 * method groups IDs into fives, runs each group's single-item calls together, keeps only the
 * non-null results and waits 200 ms after each group. The XIVAPI classes are plain data shapes
 * with no logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DraraVik;
using DraraVik.Models;

namespace DraraVik.Services;

/// <summary>
/// Respuesta de XIVAPI para un ítem
/// </summary>
public class XIVAPIItemResponse
{
    public string Name { get; set; } = null!;
}

/// <summary>
/// Servicio optimizado para interactuar con API de Universalis para datos de mercado
/// </summary>
public class UniversalisAPIService : IDisposable
{
    /// <summary>
    /// Given a 30 s timeout and fixed User-Agent and Accept headers in the constructor, and
    /// disposed in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Has a single slot, so every request from this instance runs strictly after the previous one,
    /// including the tasks that a batch starts in parallel.
    /// </summary>
    private readonly SemaphoreSlim _rateLimitSemaphore;
    /// <summary>
    /// Applied in finally before the slot is released, so the next request waits for it.
    /// </summary>
    private readonly TimeSpan _rateLimitDelay = TimeSpan.FromMilliseconds(100); // 10 requests/second max
    /// <summary>
    /// Once set, GetMarketDataAsync and GetMarketableItemsAsync return null at once, without
    /// touching the client or the semaphore.
    /// </summary>
    private bool _disposed;

    public UniversalisAPIService()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "DraraVik/1.0");
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        _rateLimitSemaphore = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Obtiene datos de mercado para un item específico en un datacenter
    /// </summary>
    public async Task<UniversalisItemData?> GetMarketDataAsync(uint itemId, string datacenter, CancellationToken cancellationToken = default)
    {
        if (_disposed) return null;

        // Awaited outside the try, so a cancellation here propagates to the caller and skips the
        // finally, which would otherwise Release a slot that was never taken.
        await _rateLimitSemaphore.WaitAsync(cancellationToken);
        try
        {
            var url = $"https://universalis.app/api/v2/{datacenter}/{itemId}";
            Plugin.PluginLog.Debug($"Fetching market data for item {itemId} from {url}");

            var response = await _httpClient.GetAsync(url, cancellationToken);
            
            if (!response.IsSuccessStatusCode)
            {
                Plugin.PluginLog.Warning($"API request failed for item {itemId}: {response.StatusCode}");
                return null;
            }

            var jsonContent = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                Plugin.PluginLog.Warning($"Empty response for item {itemId}");
                return null;
            }

            // This inner catch reports malformed JSON as a deserialization error instead of
            // sending it to the generic handler below.
            try
            {
                var data = JsonConvert.DeserializeObject<UniversalisItemData>(jsonContent);
                if (data == null)
                {
                    Plugin.PluginLog.Warning($"Failed to deserialize data for item {itemId}");
                    return null;
                }

                Plugin.PluginLog.Debug($"Successfully fetched data for item {itemId}");
                return data;
            }
            catch (JsonException ex)
            {
                Plugin.PluginLog.Error($"JSON deserialization error for item {itemId}: {ex.Message}");
                return null;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the token fires during GetAsync. An HttpClient timeout throws
            // TaskCanceledException, a subclass of OperationCanceledException, so a timeout is
            // also logged here as a cancellation.
            Plugin.PluginLog.Debug($"Request cancelled for item {itemId}");
            return null;
        }
        catch (Exception ex)
        {
            Plugin.PluginLog.Error($"Unexpected error fetching data for item {itemId}: {ex.Message}");
            return null;
        }
        finally
        {
            // Respetar rate limiting de Universalis: el turno se libera tras la pausa
            await Task.Delay(_rateLimitDelay);
            _rateLimitSemaphore.Release();
        }
    }

    /// <summary>
    /// Obtiene datos de mercado para múltiples items en paralelo
    /// </summary>
    public async Task<Dictionary<uint, UniversalisItemData>> GetMultipleMarketDataAsync(
        IEnumerable<uint> itemIds, 
        string datacenter, 
        CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<uint, UniversalisItemData>();
        // Materialized once, so the emptiness check, the count and the chunking all read the same
        // list instead of enumerating the caller's sequence again.
        var itemList = itemIds.ToList();
        
        if (!itemList.Any()) return results;

        Plugin.PluginLog.Information($"Fetching market data for {itemList.Count} items");

        // Procesar en lotes para respetar rate limiting
        var batches = itemList.Chunk(5); // 5 items por lote
        
        // Twelve IDs form batches of 5, 5 and 2. Within a batch the tasks start together, but the
        // one-slot semaphore runs them one at a time, each followed by its 100 ms pause. The 200
        // ms wait then follows every batch, including the last.
        foreach (var batch in batches)
        {
            // Checked only between batches. Calls in a batch that has already started see the
            // token themselves: they throw while waiting for the slot, or return null during the
            // request.
            if (cancellationToken.IsCancellationRequested) break;

            var tasks = batch.Select(async itemId =>
            {
                UniversalisItemData? data = null;
                try
                {
                    data = await GetMarketDataAsync(itemId, datacenter, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancelado mientras esperaba turno: queda fuera y se conserva lo ya obtenido
                }
                return new { ItemId = itemId, Data = data };
            });

            var batchResults = await Task.WhenAll(tasks);
            
            foreach (var result in batchResults)
            {
                // Failed fetches come back with null Data and are dropped, so the dictionary holds
                // only IDs that produced data.
                if (result.Data != null)
                {
                    // Uses indexer assignment, so an ID that appears twice in the input overwrites
                    // its earlier entry instead of throwing.
                    results[result.ItemId] = result.Data;
                }
            }

            // Delay entre lotes para respetar rate limiting
            await Task.Delay(200);
        }

        // Counts distinct successes against the requested IDs, so duplicate IDs in the input make
        // the ratio look lower.
        Plugin.PluginLog.Information($"Successfully fetched data for {results.Count}/{itemList.Count} items");
        return results;
    }

    /// <summary>
    /// Obtiene lista de items marketeables
    /// </summary>
    public async Task<List<uint>?> GetMarketableItemsAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return null;

        // Uses the same single slot as the item fetches, so this request queues behind them, and a
        // cancellation while waiting propagates just as it does in GetMarketDataAsync.
        await _rateLimitSemaphore.WaitAsync(cancellationToken);
        try
        {
            var url = "https://universalis.app/api/v2/marketable";
            Plugin.PluginLog.Debug("Fetching marketable items list");

            var response = await _httpClient.GetAsync(url, cancellationToken);
            
            if (!response.IsSuccessStatusCode)
            {
                Plugin.PluginLog.Warning($"Failed to fetch marketable items: {response.StatusCode}");
                return null;
            }

            var jsonContent = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                Plugin.PluginLog.Warning("Empty response for marketable items");
                return null;
            }

            try
            {
                // Parsed as signed integers and then filtered, so [0, 5, -1] becomes [5] and the
                // cast to uint never sees a negative value.
                var itemIds = JsonConvert.DeserializeObject<List<int>>(jsonContent);
                if (itemIds == null || !itemIds.Any())
                {
                    Plugin.PluginLog.Warning("No marketable items found");
                    // An empty list, unlike the null returned on failure, means the call succeeded
                    // but listed no items.
                    return new List<uint>();
                }

                var marketableItems = itemIds.Where(id => id > 0).Select(id => (uint)id).ToList();
                Plugin.PluginLog.Information($"Found {marketableItems.Count} marketable items");
                return marketableItems;
            }
            catch (JsonException ex)
            {
                Plugin.PluginLog.Error($"JSON deserialization error for marketable items: {ex.Message}");
                return null;
            }
        }
        catch (OperationCanceledException)
        {
            Plugin.PluginLog.Debug("Marketable items request cancelled");
            return null;
        }
        catch (Exception ex)
        {
            Plugin.PluginLog.Error($"Unexpected error fetching marketable items: {ex.Message}");
            return null;
        }
        finally
        {
            await Task.Delay(_rateLimitDelay);
            _rateLimitSemaphore.Release();
        }
    }

    /// <summary>
    /// Dispone los recursos del servicio
    /// </summary>
    public void Dispose()
    {
        // A second call returns here without disposing anything again.
        if (_disposed) return;
        
        _httpClient?.Dispose();
        _rateLimitSemaphore?.Dispose();
        _disposed = true;
    }
}

/// <summary>
/// Respuesta para búsqueda por nombre de items
/// </summary>
public class XIVAPIBatchResponse
{
    /// <summary>
    /// Starts as an empty list, so a response that omits Results still yields a non-null
    /// collection.
    /// </summary>
    public List<XIVAPIBatchItem> Results { get; set; } = new();
}

/// <summary>
/// Item individual en la respuesta de búsqueda por nombre
/// </summary>
public class XIVAPIBatchItem
{
    public int ID { get; set; }
    public string Name { get; set; } = string.Empty;
}
