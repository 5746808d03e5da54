/*
 * Fetches item names from XIVAPI and market data from Universalis through one shared queue that
 * eight background workers drain, with a shared budget of 20 requests per second. Callers get a
 * task back at once. A cache hit returns a completed task; otherwise an APIRequest carrying a
 * TaskCompletionSource is enqueued, and a worker later completes it with a result or an exception.
 * The queue, both caches, the semaphore and the counters are used from many threads, so they rely
 * on concurrent collections and Interlocked. The constructor starts the workers and a refill task
 * that runs once per second; Dispose cancels them, waits briefly, then cancels whatever is still
 * queued.
 */
using Dalamud.Plugin.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DraraVik.Models;

namespace DraraVik.Services;

/// <summary>
/// Servicio de API que maneja peticiones en cola con múltiples workers
/// </summary>
public class QueuedAPIService : IDisposable
{
    /// <summary>
    /// Shared by every worker and built once; its connection cap equals the worker count, so all
    /// eight workers can hold a connection to the same host at the same time.
    /// </summary>
    private readonly HttpClient httpClient;
    private readonly IPluginLog pluginLog;
    
    // Cola de peticiones pendientes
    private readonly ConcurrentQueue<APIRequest> requestQueue;
    
    // Cachés locales para conversiones instantáneas
    private readonly ConcurrentDictionary<uint, string> itemNameCache;
    /// <summary>
    /// Keyed by item id and datacenter name, so one item fetched for two datacenters is stored
    /// twice. Freshness is judged from the entry's lastUploadTime, which the fetch overwrites with
    /// the time the data was received.
    /// </summary>
    private readonly ConcurrentDictionary<(uint, string), UniversalisItemData> marketDataCache;
    
    // Control de threads y workers
    private readonly CancellationTokenSource cancellationTokenSource;
    private readonly Task[] workerTasks;
    /// <summary>
    /// Holds the permits left in the current second. Workers take one per request and never give it
    /// back; only the refill task in the constructor returns permits.
    /// </summary>
    private readonly SemaphoreSlim rateLimitSemaphore;
    private readonly object statsLock = new object();
    
    // Estadísticas
    private long totalRequests = 0;
    /// <summary>
    /// Counts only requests that reached a worker and got a result; cache hits never reach this
    /// counter or totalRequests.
    /// </summary>
    private long successfulRequests = 0;
    private long cacheHits = 0;
    
    // Configuración
    private const int MAX_CONCURRENT_WORKERS = 8;
    /// <summary>
    /// The limit is shared across all workers, not set per worker: the eight workers together send
    /// at most 20 requests between two refills.
    /// </summary>
    private const int RATE_LIMIT_PER_SECOND = 20;
    private const int CACHE_EXPIRY_HOURS = 1;
    private const int NAME_CACHE_EXPIRY_DAYS = 7;
    
    /// <summary>
    /// Counts requests still waiting for a worker; a request being processed has already left the
    /// queue.
    /// </summary>
    public int QueuedCount => requestQueue.Count;
    public long TotalRequests => Interlocked.Read(ref totalRequests);
    public long SuccessfulRequests => Interlocked.Read(ref successfulRequests);
    public long CacheHits => Interlocked.Read(ref cacheHits);

    public QueuedAPIService(IPluginLog pluginLog)
    {
        this.pluginLog = pluginLog;
        
        // Configurar HttpClient optimizado
        var handler = new HttpClientHandler() 
        { 
            MaxConnectionsPerServer = MAX_CONCURRENT_WORKERS,
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        };
        httpClient = new HttpClient(handler);
        httpClient.Timeout = TimeSpan.FromSeconds(30);
        httpClient.DefaultRequestHeaders.Add("User-Agent", "DraraVik/2.0");
        httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        // Keeps connections alive between requests, so repeated calls to the same two hosts can
        // reuse them.
        httpClient.DefaultRequestHeaders.ConnectionClose = false;
        
        // Inicializar cola y cachés
        requestQueue = new ConcurrentQueue<APIRequest>();
        itemNameCache = new ConcurrentDictionary<uint, string>();
        marketDataCache = new ConcurrentDictionary<(uint, string), UniversalisItemData>();
        
        // Control de rate limiting
        cancellationTokenSource = new CancellationTokenSource();
        rateLimitSemaphore = new SemaphoreSlim(RATE_LIMIT_PER_SECOND, RATE_LIMIT_PER_SECOND);
        
        // Iniciar workers
        workerTasks = new Task[MAX_CONCURRENT_WORKERS];
        for (int i = 0; i < MAX_CONCURRENT_WORKERS; i++)
        {
            // Copies the loop index so that each lambda captures its own id, not the shared loop
            // variable's final value.
            int workerId = i;
            workerTasks[i] = Task.Run(() => ProcessRequestsAsync(workerId, cancellationTokenSource.Token));
        }
        
        // Task para resetear el rate limiter cada segundo
        Task.Run(async () =>
        {
            // The refill loop runs until the token is canceled. Cancellation is seen either by
            // this check or as the OperationCanceledException thrown by Task.Delay.
            while (!cancellationTokenSource.Token.IsCancellationRequested)
            {
                await Task.Delay(1000, cancellationTokenSource.Token);
                var currentCount = rateLimitSemaphore.CurrentCount;
                // Refills the semaphore to its maximum of 20. For example, if 15 permits were
                // taken in the last second, CurrentCount is 5 and 15 are released. Releasing more
                // than the used count would push past the maximum and throw
                // SemaphoreFullException.
                var toRelease = Math.Min(RATE_LIMIT_PER_SECOND - currentCount, RATE_LIMIT_PER_SECOND);
                if (toRelease > 0)
                {
                    rateLimitSemaphore.Release(toRelease);
                }
            }
        });
        
        pluginLog.Information($"QueuedAPIService iniciado con {MAX_CONCURRENT_WORKERS} workers concurrentes");
    }

    /// <summary>
    /// Encola una petición de nombre de item
    /// </summary>
    public Task<string> QueueItemNameRequestAsync(uint itemId)
    {
        // Verificar caché primero
        if (itemNameCache.TryGetValue(itemId, out var cachedName))
        {
            // Cache hits complete synchronously and are not counted in totalRequests, so the
            // SuccessRate in GetStats covers only requests that went to a worker.
            Interlocked.Increment(ref cacheHits);
            return Task.FromResult(cachedName);
        }
        
        // Crear nueva petición
        var request = new APIRequest
        {
            Type = APIRequestType.ItemName,
            ItemId = itemId,
            TaskCompletionSource = new TaskCompletionSource<object>()
        };
        
        // Workers dequeue in FIFO order, so name requests and market-data requests share one line
        // and are started in arrival order.
        requestQueue.Enqueue(request);
        Interlocked.Increment(ref totalRequests);
        
        // Casts the object result back to string. If the source was faulted or canceled, reading
        // Result throws, and the returned task faults as well.
        return request.TaskCompletionSource.Task.ContinueWith(t => (string)t.Result);
    }

    /// <summary>
    /// Encola una petición de datos de mercado
    /// </summary>
    public Task<UniversalisItemData?> QueueMarketDataRequestAsync(uint itemId, string datacenter)
    {
        // Verificar caché primero
        if (marketDataCache.TryGetValue((itemId, datacenter), out var cachedData))
        {
            // lastUploadTime here is the fetch time stored by GetMarketDataFromAPIAsync, so an
            // entry expires one hour after it was downloaded. For example, data fetched at 10:00
            // UTC is served from the cache until just before 11:00.
            var lastUpdate = DateTimeOffset.FromUnixTimeSeconds(cachedData.lastUploadTime).DateTime;
            if (DateTime.UtcNow - lastUpdate < TimeSpan.FromHours(CACHE_EXPIRY_HOURS))
            {
                Interlocked.Increment(ref cacheHits);
                return Task.FromResult<UniversalisItemData?>(cachedData);
            }
            else
            {
                // Removes the expired entry so that the TryAdd in ProcessSingleRequestAsync can
                // store the fresh result, since TryAdd does not overwrite an existing key.
                marketDataCache.TryRemove((itemId, datacenter), out _);
            }
        }
        
        // Crear nueva petición
        var request = new APIRequest
        {
            Type = APIRequestType.MarketData,
            ItemId = itemId,
            Datacenter = datacenter,
            TaskCompletionSource = new TaskCompletionSource<object>()
        };
        
        requestQueue.Enqueue(request);
        Interlocked.Increment(ref totalRequests);
        
        return request.TaskCompletionSource.Task.ContinueWith(t => (UniversalisItemData?)t.Result);
    }

    /// <summary>
    /// Worker que procesa peticiones de la cola
    /// </summary>
    private async Task ProcessRequestsAsync(int workerId, CancellationToken cancellationToken)
    {
        pluginLog.Debug($"Worker {workerId} iniciado");
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The request is dequeued before waiting for a permit, so once the budget is spent
                // it stays on this worker until the next refill.
                if (requestQueue.TryDequeue(out var request))
                {
                    // Rate limiting: esperar por permiso
                    await rateLimitSemaphore.WaitAsync(cancellationToken);
                    
                    try
                    {
                        await ProcessSingleRequestAsync(request, workerId);
                    }
                    catch (Exception ex)
                    {
                        pluginLog.Error(ex, $"Worker {workerId}: Error procesando solicitud {request.Type} para item {request.ItemId}");
                        request.TaskCompletionSource.SetException(ex);
                    }
                }
                else
                {
                    // No hay peticiones en cola, esperar un poco
                    await Task.Delay(50, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from WaitAsync or Task.Delay ends this worker, which lets the wait
                // in Dispose finish.
                break;
            }
            catch (Exception ex)
            {
                pluginLog.Error(ex, $"Worker {workerId}: Error inesperado");
                // Backs off for one second after an unexpected error so that a repeating failure
                // does not spin the loop.
                await Task.Delay(1000, cancellationToken);
            }
        }
        
        pluginLog.Debug($"Worker {workerId} terminado");
    }

    /// <summary>
    /// Procesa una petición individual
    /// </summary>
    private async Task ProcessSingleRequestAsync(APIRequest request, int workerId)
    {
        try
        {
            switch (request.Type)
            {
                case APIRequestType.ItemName:
                    // GetItemNameFromAPIAsync does not throw here; on any failure it returns the
                    // fallback name, so the caller still receives a completed string.
                    var itemName = await GetItemNameFromAPIAsync(request.ItemId);
                    // El nombre de respaldo no se guarda, para volver a consultarlo
                    if (itemName != $"Item #{request.ItemId}")
                    {
                        itemNameCache.TryAdd(request.ItemId, itemName);
                    }
                    request.TaskCompletionSource.SetResult(itemName);
                    break;
                    
                case APIRequestType.MarketData:
                    var marketData = await GetMarketDataFromAPIAsync(request.ItemId, request.Datacenter);
                    if (marketData != null)
                    {
                        // If another worker already stored an entry for the same key, TryAdd keeps
                        // that entry, while this caller still receives its own freshly fetched
                        // data.
                        marketDataCache.TryAdd((request.ItemId, request.Datacenter), marketData);
                        request.TaskCompletionSource.SetResult(marketData);
                    }
                    else
                    {
                        // Returns before the success counter is incremented, so a failed fetch is
                        // not counted in successfulRequests.
                        request.TaskCompletionSource.SetException(new Exception("No se pudieron obtener datos de mercado"));
                        return;
                    }
                    break;
            }
            
            Interlocked.Increment(ref successfulRequests);
            pluginLog.Debug($"Worker {workerId}: Procesada solicitud {request.Type} para item {request.ItemId}");
        }
        catch (Exception ex)
        {
            pluginLog.Error(ex, $"Worker {workerId}: Error procesando solicitud {request.Type} para item {request.ItemId}");
            request.TaskCompletionSource.SetException(ex);
        }
    }

    /// <summary>
    /// Obtiene nombre desde XIVAPI
    /// </summary>
    private async Task<string> GetItemNameFromAPIAsync(uint itemId)
    {
        try
        {
            // Requests the English name. The response is parsed as untyped JSON, and only its Name
            // field is read.
            var url = $"https://xivapi.com/item/{itemId}?language=en";
            var response = await httpClient.GetAsync(url);
            
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                dynamic? result = JsonConvert.DeserializeObject(json);
                
                // A missing, null or empty Name falls through to the fallback name, as do
                // non-success status codes and any exception.
                if (result?.Name != null)
                {
                    string name = result.Name.ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            pluginLog.Warning(ex, $"Error obteniendo nombre para item {itemId} desde XIVAPI");
        }
        
        return $"Item #{itemId}";
    }

    /// <summary>
    /// Obtiene datos de mercado desde Universalis
    /// </summary>
    private async Task<UniversalisItemData?> GetMarketDataFromAPIAsync(uint itemId, string datacenter)
    {
        try
        {
            // Asks for up to 20 current listings and 20 history entries for the item on the given
            // datacenter.
            var url = $"https://universalis.app/api/v2/{datacenter}/{itemId}?listings=20&entries=20";
            var response = await httpClient.GetAsync(url);
            
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<UniversalisItemData>(json);
                
                if (result != null)
                {
                    // Replaces the server's lastUploadTime with the local fetch time in Unix
                    // seconds; QueueMarketDataRequestAsync measures cache age from this value.
                    result.lastUploadTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            pluginLog.Warning(ex, $"Error obteniendo datos de mercado para item {itemId} desde Universalis");
        }
        
        // A null result makes ProcessSingleRequestAsync fault the caller's task instead of caching
        // anything.
        return null;
    }

    /// <summary>
    /// Obtiene estadísticas del servicio
    /// </summary>
    public QueueStats GetStats()
    {
        // SuccessRate divides by requests sent to workers only. For example, 8 successes out of 10
        // enqueued gives 0.8, and with no requests it returns 0 instead of dividing by zero.
        // CacheSize adds the entry counts of both caches.
        return new QueueStats
        {
            QueuedRequests = QueuedCount,
            TotalRequests = TotalRequests,
            SuccessfulRequests = SuccessfulRequests,
            CacheHits = CacheHits,
            CacheSize = itemNameCache.Count + marketDataCache.Count,
            SuccessRate = TotalRequests > 0 ? (double)SuccessfulRequests / TotalRequests : 0
        };
    }

    /// <summary>
    /// Limpia los cachés
    /// </summary>
    public void ClearCaches()
    {
        // The next request for every item goes through the queue again; requests already queued or
        // in progress are not affected.
        itemNameCache.Clear();
        marketDataCache.Clear();
        pluginLog.Information("Cachés limpiadas");
    }

    /// <summary>
    /// Limpia la cola de peticiones
    /// </summary>
    public void ClearQueue()
    {
        // Cancels the task of each dequeued request so that awaiting callers stop waiting; a
        // request a worker has already taken is not touched here.
        while (requestQueue.TryDequeue(out var request))
        {
            request.TaskCompletionSource.SetCanceled();
        }
        pluginLog.Information("Cola de solicitudes limpiada");
    }

    public void Dispose()
    {
        // Cancels first so that the workers and the refill loop leave their loops before the
        // resources they use are disposed.
        cancellationTokenSource.Cancel();
        
        // Esperar que terminen los workers
        try
        {
            // Waits at most five seconds; a worker still running after that is not awaited any
            // further.
            Task.WaitAll(workerTasks, TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            pluginLog.Warning(ex, "Error esperando workers al cerrar");
        }
        
        // Cancelar las peticiones que quedaron en cola
        ClearQueue();
        
        cancellationTokenSource.Dispose();
        rateLimitSemaphore.Dispose();
        httpClient.Dispose();
        
        pluginLog.Information("QueuedAPIService cerrado");
    }
}

/// <summary>
/// Representa una petición en la cola
/// </summary>
public class APIRequest
{
    public APIRequestType Type { get; set; }
    public uint ItemId { get; set; }
    public string Datacenter { get; set; } = string.Empty;
    /// <summary>
    /// Typed as object so that one request class can carry both string names and
    /// UniversalisItemData; the public queue methods cast the result back. Those methods set it
    /// before enqueueing the request.
    /// </summary>
    public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;
}

/// <summary>
/// Estadísticas del QueuedAPIService
/// </summary>
public class QueueStats
{
    public int QueuedRequests { get; set; }
    public long TotalRequests { get; set; }
    public long SuccessfulRequests { get; set; }
    public long CacheHits { get; set; }
    public int CacheSize { get; set; }
    public double SuccessRate { get; set; }
}
