/*
 * Wraps the Universalis v2 API behind IUniversalisService, using an injected HttpClient. Every
 * call made through MakeRequestAsync passes two throttles: a time gate that spaces request starts
 * 200 ms apart, and a semaphore that allows at most five requests in flight. Single and batch
 * lookups make up to three attempts. They back off 2 s then 4 s after a 429 and 1 s then 2 s after
 * other errors, and record what happened in TooManyRequests, LastError and QueuedRequestsCount.
 * Batch lookups split IDs into chunks of 100 and merge each chunk's items map into one dictionary.
 * The stats, availability and test methods turn failures into null, false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;
using Newtonsoft.Json;
using DraraVik.Models;
using DraraVik.Services.Interfaces;

namespace DraraVik.Services
{
    public class UniversalisService : IUniversalisService, IDisposable
    {
        /// <summary>
        /// Injected and never disposed here; the constructor changes only its timeout and its
        /// User-Agent, and only when they are unset.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IPluginLog _pluginLog;
        /// <summary>
        /// Five slots cap the number of requests in flight. This is separate from the start spacing
        /// in EnforceRateLimit, so up to five slow responses can overlap.
        /// </summary>
        private readonly SemaphoreSlim _rateLimitSemaphore;
        private const string BaseUrl = "https://universalis.app/api/v2";
        private const int MaxConcurrentRequests = 5;
        private const int RequestDelayMs = 200; // Reduce a 5 requests por segundo para evitar 429s
        /// <summary>
        /// Counts total attempts, not retries: three attempts allow at most two backoff waits.
        /// </summary>
        private const int MaxAttempts = 3;
        
        /// <summary>
        /// Changed only with Interlocked in MakeRequestAsync. It counts requests that have passed
        /// the time gate and are waiting for a semaphore slot or holding one.
        /// </summary>
        private int _queuedRequests;
        /// <summary>
        /// Local time of the most recent caught failure; a later success does not clear it.
        /// </summary>
        private DateTime? _lastError;
        /// <summary>
        /// Set on any 429 and cleared by the next successful single or batch lookup.
        /// </summary>
        private bool _tooManyRequests;
        /// <summary>
        /// Guards only _lastRequestTime in EnforceRateLimit.
        /// </summary>
        private readonly object _lockObject = new();
        /// <summary>
        /// Starts at MinValue, so the first request sees a huge gap and waits zero.
        /// </summary>
        private DateTime _lastRequestTime = DateTime.MinValue;
        private bool _disposed = false;

        public int QueuedRequestsCount => _queuedRequests;
        public DateTime? LastError => _lastError;
        public bool TooManyRequests => _tooManyRequests;

        public UniversalisService(HttpClient httpClient, IPluginLog pluginLog)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _pluginLog = pluginLog ?? throw new ArgumentNullException(nameof(pluginLog));
            _rateLimitSemaphore = new SemaphoreSlim(MaxConcurrentRequests, MaxConcurrentRequests);
            
            // Configurar el HttpClient solo si no está configurado
            try
            {
                // Only an infinite timeout is replaced; any finite value is kept, including
                // HttpClient's 100 s default. Setting Timeout on a client that has already sent a
                // request throws InvalidOperationException. The catch below absorbs it and leaves
                // the shared client unchanged.
                if (_httpClient.Timeout == System.Threading.Timeout.InfiniteTimeSpan)
                {
                    _httpClient.Timeout = TimeSpan.FromSeconds(30);
                }
                
                // Solo agregar headers si no están configurados
                if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
                {
                    _httpClient.DefaultRequestHeaders.Add("User-Agent", "DraraVik/1.0");
                }
            }
            catch (InvalidOperationException)
            {
                // HttpClient ya está en uso, asumir que está configurado correctamente
                _pluginLog.Debug("HttpClient ya configurado, usando configuración existente");
            }
        }

        /// <summary>
        /// Obtiene datos de mercado para un ítem específico
        /// </summary>
        public async Task<UniversalisItemData?> GetMarketDataAsync(uint itemId, string datacenter, CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(UniversalisService));

            var url = $"{BaseUrl}/{datacenter}/{itemId}";
            var retry = 0;

            // Attempts run with retry 0, 1 and 2. A 429 waits 2^(retry+1) seconds, that is 2 s and
            // then 4 s, and other errors wait 1 s and then 2 s. The third failure falls through
            // without waiting. A null result, from a blank body or a JSON null, is retried at once
            // with no delay.
            while (retry < MaxAttempts)
            {
                try
                {
                    var result = await MakeRequestAsync<UniversalisItemData>(url, cancellationToken);
                    if (result != null)
                    {
                        _tooManyRequests = false;
                        return result;
                    }
                }
                catch (HttpRequestException ex) when (ex.Message.Contains("429"))
                {
                    // Matches the message that MakeRequestAsync puts on the exception it throws
                    // for status 429, which is how a rate-limit reply is told apart from other
                    // HTTP failures.
                    _tooManyRequests = true;
                    _lastError = DateTime.Now;
                    if (retry < MaxAttempts - 1)
                    {
                        var delayTime = TimeSpan.FromSeconds(Math.Pow(2, retry + 1));
                        _pluginLog.Warning($"Rate limited, waiting {delayTime.TotalSeconds}s before retry {retry + 1}");
                        // This catch has no filter, so a cancellation during the backoff throws
                        // out of the method.
                        await Task.Delay(delayTime, cancellationToken);
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter lets exceptions escape once the token is cancelled, so
                    // cancellation ends the loop instead of being retried. A TaskCanceledException
                    // from a plain timeout, with the token still uncancelled, is caught here and
                    // retried.
                    _lastError = DateTime.Now;
                    _pluginLog.Error(ex, $"Error getting market data for item {itemId} on {datacenter}, retry {retry + 1}");
                    if (retry < MaxAttempts - 1)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(retry + 1), cancellationToken);
                    }
                }

                retry++;
            }

            // Reached only after three attempts that each failed or returned null.
            return null;
        }

        /// <summary>
        /// Obtiene datos de múltiples ítems por ID
        /// </summary>
        public async Task<Dictionary<uint, UniversalisItemData>> GetMultipleMarketDataAsync(IEnumerable<uint> itemIds, string datacenter, CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(UniversalisService));

            var result = new Dictionary<uint, UniversalisItemData>();
            var itemIdsList = itemIds.ToList();
            
            if (!itemIdsList.Any())
                return result;

            // Procesar en lotes de hasta 100 IDs
            var chunks = itemIdsList.Chunk(100);
            
            // 250 IDs give chunks of 100, 100 and 50, each sent as one URL with comma-joined IDs
            // such as /dc/1,2,3. A chunk that fails all its attempts is left out, and the next
            // chunk still runs.
            foreach (var chunk in chunks)
            {
                // 201 IDs end in a one-ID chunk. That chunk takes the single-item branch below,
                // and its result is wrapped under its own ID string so the merge loop handles both
                // shapes alike.
                var itemIdsString = string.Join(",", chunk);
                var url = $"{BaseUrl}/{datacenter}/{itemIdsString}";
                var retry = 0;

                while (retry < MaxAttempts)
                {
                    try
                    {
                        // Con un solo ID, Universalis responde con el ítem suelto, sin el mapa items
                        var response = chunk.Length > 1
                            ? await MakeRequestAsync<UniversalisMultiItemResponse>(url, cancellationToken)
                            : await MakeRequestAsync<UniversalisItemData>(url, cancellationToken) is { } single
                                ? new UniversalisMultiItemResponse { items = new() { [chunk[0].ToString()] = single } }
                                : null;
                        // A null response or a missing items map counts as a failed attempt and is
                        // retried at once, without a delay.
                        if (response?.items != null)
                        {
                            foreach (var kvp in response.items)
                            {
                                // Keys that do not parse as unsigned integers are skipped; a key
                                // already filled by an earlier chunk is overwritten.
                                if (uint.TryParse(kvp.Key, out var itemId))
                                {
                                    result[itemId] = kvp.Value;
                                }
                            }
                            _tooManyRequests = false;
                            // Leaves only this chunk's retry loop; the outer loop goes on to the
                            // next chunk.
                            break;
                        }
                    }
                    catch (HttpRequestException ex) when (ex.Message.Contains("429"))
                    {
                        _tooManyRequests = true;
                        _lastError = DateTime.Now;
                        if (retry < MaxAttempts - 1)
                        {
                            var delayTime = TimeSpan.FromSeconds(Math.Pow(2, retry + 1));
                            _pluginLog.Warning($"Rate limited on batch request, waiting {delayTime.TotalSeconds}s before retry {retry + 1}");
                            await Task.Delay(delayTime, cancellationToken);
                        }
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        _lastError = DateTime.Now;
                        _pluginLog.Error(ex, $"Error getting market data for batch on {datacenter}, retry {retry + 1}");
                        if (retry < MaxAttempts - 1)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(retry + 1), cancellationToken);
                        }
                    }

                    retry++;
                }
            }

            // Holds whatever chunks succeeded, so an empty dictionary can mean empty input or that
            // every chunk failed.
            return result;
        }

        /// <summary>
        /// Obtiene los últimos items actualizados
        /// </summary>
        public async Task<List<UniversalisStatsItem>?> GetMostRecentlyUpdatedAsync(string datacenter, CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(UniversalisService));

            // Goes through MakeRequestAsync, so this call is throttled but not retried.
            var url = $"{BaseUrl}/extra/stats/most-recently-updated?dcName={datacenter}";
            
            try
            {
                var response = await MakeRequestAsync<UniversalisStatsResponse>(url, cancellationToken);
                // Null when the body is blank, deserializes to null, or has no items.
                return response?.items;
            }
            catch (Exception ex)
            {
                // Catches everything, cancellation included, so a cancelled call returns null
                // instead of throwing.
                _lastError = DateTime.Now;
                _pluginLog.Error(ex, $"Error getting most recently updated items for {datacenter}");
                return null;
            }
        }

        /// <summary>
        /// Verifica si el servicio está disponible
        /// </summary>
        public async Task<bool> IsServiceAvailableAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                return false;
                
            try
            {
                // Probes the endpoint with a fixed datacenter. This call skips both
                // EnforceRateLimit and the semaphore, and any non-success status, 429 included,
                // reports false.
                var url = $"{BaseUrl}/extra/stats/most-recently-updated?dcName=Ragnarok";
                using var response = await _httpClient.GetAsync(url, cancellationToken);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Timeouts, network errors and cancellation all end here and report false.
                return false;
            }
        }

        /// <summary>
        /// Realiza una petición HTTP con rate limiting
        /// </summary>
        private async Task<T?> MakeRequestAsync<T>(string url, CancellationToken cancellationToken) where T : class
        {
            // Rate limiting: esperar si hay demasiadas peticiones
            await EnforceRateLimit(cancellationToken);

            // Incremented only after the time gate, so the counter leaves out callers still
            // waiting there. A cancellation during that wait throws before the increment and so
            // needs no decrement.
            Interlocked.Increment(ref _queuedRequests);
            try
            {
                // Sits inside the outer try but outside the inner one, so a cancelled wait skips
                // the Release in the inner finally but still runs the decrement in the outer
                // finally.
                await _rateLimitSemaphore.WaitAsync(cancellationToken);
                try
                {
                    _pluginLog.Debug($"Making request to: {url}");
                    
                    using var response = await _httpClient.GetAsync(url, cancellationToken);
                    
                    // Verificar rate limit
                    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        // Thrown before EnsureSuccessStatusCode so the message carries the literal
                        // 429 that the callers' exception filters look for.
                        throw new HttpRequestException("429 Too Many Requests");
                    }
                    
                    // Any other non-success status becomes an HttpRequestException, which the
                    // callers retry with their 1 s and 2 s waits.
                    response.EnsureSuccessStatusCode();
                    
                    var jsonContent = await response.Content.ReadAsStringAsync();
                    
                    if (string.IsNullOrWhiteSpace(jsonContent))
                    {
                        _pluginLog.Warning($"Empty response from {url}");
                        // Returning null instead of throwing makes callers count the attempt as
                        // failed and retry at once.
                        return null;
                    }

                    // A body of JSON null also yields null here. JSON that does not match T throws
                    // a JsonException subclass, which is logged below.
                    var result = JsonConvert.DeserializeObject<T>(jsonContent);
                    _pluginLog.Debug($"Successfully parsed response for {url}");
                    return result;
                }
                finally
                {
                    _rateLimitSemaphore.Release();
                }
            }
            catch (TaskCanceledException)
            {
                // Also reached when HttpClient times out, since a timeout surfaces as
                // TaskCanceledException; the exception is logged and rethrown for the caller's
                // filters.
                _pluginLog.Warning($"Request to {url} was cancelled");
                throw;
            }
            catch (HttpRequestException ex)
            {
                _pluginLog.Error($"HTTP error for {url}: {ex.Message}");
                throw;
            }
            catch (JsonException ex)
            {
                _pluginLog.Error($"JSON parsing error for {url}: {ex.Message}");
                throw;
            }
            finally
            {
                // Runs on every exit path after the increment, so the count returns to its earlier
                // value even when the request throws.
                Interlocked.Decrement(ref _queuedRequests);
            }
        }

        /// <summary>
        /// Implementa rate limiting basado en tiempo
        /// </summary>
        private async Task EnforceRateLimit(CancellationToken cancellationToken)
        {
            // Each request starts at least RequestDelayMs after the previously recorded start; a
            // call 50 ms after the last one waits 150 ms. The lock only reserves the start time,
            // and the wait is awaited after it, because await cannot be used inside lock.
            var delayTime = TimeSpan.Zero;
            lock (_lockObject)
            {
                var timeSinceLastRequest = DateTime.Now - _lastRequestTime;
                if (timeSinceLastRequest < TimeSpan.FromMilliseconds(RequestDelayMs))
                {
                    delayTime = TimeSpan.FromMilliseconds(RequestDelayMs) - timeSinceLastRequest;
                }
                // Recorded as the start after the wait, so the next gap is measured from it.
                _lastRequestTime = DateTime.Now + delayTime;
            }
            // If this wait is cancelled, the reserved start time stays recorded, so the next
            // caller still spaces itself from it.
            await Task.Delay(delayTime, cancellationToken);
        }

        /// <summary>
        /// Método de prueba para verificar conectividad con la API de Universalis
        /// </summary>
        public async Task<List<UniversalisStatsItem>> TestApiConnectionAsync(string datacenter = "Ragnarok")
        {
            // Returns an empty list on every failure path, so an empty result alone cannot tell an
            // outage from a datacenter with no recent updates; only the logs distinguish them.
            try
            {
                _pluginLog.Information($"[TEST] Iniciando prueba de conectividad con API de Universalis para {datacenter}");
                
                var url = $"{BaseUrl}/extra/stats/most-recently-updated?entries=50&dcName={datacenter}";
                _pluginLog.Information($"[TEST] URL de prueba: {url}");
                
                // Takes a slot before passing the time gate, the reverse of MakeRequestAsync's
                // order. It uses no cancellation token and is not counted in QueuedRequestsCount.
                await _rateLimitSemaphore.WaitAsync();
                try
                {
                    await EnforceRateLimit(CancellationToken.None);
                    
                    using var response = await _httpClient.GetAsync(url);
                    // The body is read before the status is checked, so an error response's body
                    // can be logged too.
                    var jsonContent = await response.Content.ReadAsStringAsync();
                    
                    _pluginLog.Information($"[TEST] Respuesta HTTP: {response.StatusCode}");
                    _pluginLog.Information($"[TEST] Tamaño de respuesta: {jsonContent.Length} caracteres");
                    
                    if (response.IsSuccessStatusCode)
                    {
                        if (string.IsNullOrWhiteSpace(jsonContent))
                        {
                            _pluginLog.Error("[TEST] ❌ Respuesta vacía de la API");
                            return new List<UniversalisStatsItem>();
                        }
                        
                        try
                        {
                            var result = JsonConvert.DeserializeObject<UniversalisStatsResponse>(jsonContent);
                            var items = result?.items ?? new List<UniversalisStatsItem>();
                            
                            _pluginLog.Information($"[TEST] ✅ Prueba exitosa! Se obtuvieron {items.Count} items");
                            
                            if (items.Count > 0)
                            {
                                _pluginLog.Information("[TEST] Primeros 10 items obtenidos:");
                                for (int i = 0; i < Math.Min(10, items.Count); i++)
                                {
                                    var item = items[i];
                                    // Reads lastUploadTime as Unix milliseconds; the resulting
                                    // offset is UTC, so the logged clock time is UTC.
                                    var updateTime = DateTimeOffset.FromUnixTimeMilliseconds(item.lastUploadTime);
                                    _pluginLog.Information($"[TEST] {i + 1}. Item ID: {item.itemID}, World ID: {item.worldID}, Última actualización: {updateTime:HH:mm:ss}");
                                }
                            }
                            else
                            {
                                _pluginLog.Warning("[TEST] ⚠️ No se obtuvieron items en la respuesta");
                            }
                            
                            return items;
                        }
                        catch (JsonException jsonEx)
                        {
                            _pluginLog.Error($"[TEST] ❌ Error deserializando JSON: {jsonEx.Message}");
                            // Logs at most the first 500 characters, or the whole body if it is
                            // shorter.
                            _pluginLog.Error($"[TEST] Contenido problemático: {jsonContent.Substring(0, Math.Min(500, jsonContent.Length))}");
                            return new List<UniversalisStatsItem>();
                        }
                    }
                    else
                    {
                        _pluginLog.Error($"[TEST] ❌ Error en la respuesta: {response.StatusCode} - {jsonContent}");
                        return new List<UniversalisStatsItem>();
                    }
                }
                finally
                {
                    _rateLimitSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                _pluginLog.Error(ex, $"[TEST] ❌ Error en prueba de conectividad: {ex.Message}");
                return new List<UniversalisStatsItem>();
            }
        }

        /// <summary>
        /// Dispose method to properly cleanup resources
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                // The injected HttpClient is not disposed, so its lifetime stays with whoever
                // supplied it. After this call the three lookup methods throw
                // ObjectDisposedException, and IsServiceAvailableAsync returns false.
                _rateLimitSemaphore?.Dispose();
                GC.SuppressFinalize(this);
            }
        }
    }
}
