/*
 * Resolves game item IDs to English names and fetches market lists and item data from Universalis,
 * all over one shared HttpClient. A name lookup tries several sources in order: first an in-memory
 * cache that is seeded once from a JSON file beside the assembly, then up to three XIVAPI
 * requests, then a one-time CSV download, and finally a placeholder of the form "Item #id". Each
 * successful XIVAPI lookup triggers a background rewrite of the JSON file, and Dispose writes it
 * once more before releasing the client. The batch method fans single lookups out in concurrent
 * groups of eight. The Universalis methods catch their errors, log them and return an empty list
 * or null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;

namespace DraraVik.Services
{
    public enum APIRequestType
    {
        ItemName,
        MarketData
    }

    /// <summary>
    /// Holds its own HttpClient, created in the constructor and released in Dispose. The caches and
    /// load flags belong to each instance, so separate instances share only the JSON file on disk.
    /// </summary>
    public class XIVAPIService : IDisposable
    {
        private readonly HttpClient httpClient;
        /// <summary>
        /// Main name cache keyed by item ID. It is seeded from the JSON file, then filled with
        /// XIVAPI and CSV names, plus placeholder names written by the batch method's error path.
        /// This is the dictionary that gets saved to disk.
        /// </summary>
        private readonly ConcurrentDictionary<uint, string> itemNameCache;
        /// <summary>
        /// Holds names parsed from the downloaded CSV and is consulted only after every XIVAPI
        /// attempt for an item has failed.
        /// </summary>
        private readonly ConcurrentDictionary<uint, string> csvItemCache;
        /// <summary>
        /// Set only after a full successful parse, so a failed download is tried again on the next
        /// fallback.
        /// </summary>
        private bool csvCacheLoaded = false;
        private const string XIVAPI_BASE_URL = "https://xivapi.com";
        private readonly string itemNameCacheFilePath;
        /// <summary>
        /// Set after the first load attempt whether or not it succeeded, so sequential callers read
        /// the file at most once per instance.
        /// </summary>
        private bool persistentCacheLoaded = false;

        public XIVAPIService()
        {
            // Configurar HttpClient con opciones optimizadas para lotes grandes
            var handler = new HttpClientHandler()
            {
                MaxConnectionsPerServer = 10,
                UseCookies = false,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };

            // The client owns the handler, which decompresses responses itself. Ten connections
            // per host let the batch method's eight concurrent requests all run at once.
            httpClient = new HttpClient(handler);
            // Requests longer than 60 seconds end in TaskCanceledException, which the name lookup
            // catches and retries. The Universalis methods cut off earlier with their own
            // 30-second tokens.
            httpClient.Timeout = TimeSpan.FromSeconds(60); // Aumentado para lotes grandes
            httpClient.DefaultRequestHeaders.Add("User-Agent", "FFXIV-MarketBoard-Analyzer/1.0");
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
            httpClient.DefaultRequestHeaders.ConnectionClose = false; // Keep-alive para mejor rendimiento
            itemNameCache = new ConcurrentDictionary<uint, string>();
            csvItemCache = new ConcurrentDictionary<uint, string>(); // Cache para fallback CSV
            
            // Inicializar caché persistente
            var pluginDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            // If the assembly directory is unknown, the combine yields a bare file name, which
            // then resolves against the process's current directory.
            itemNameCacheFilePath = System.IO.Path.Combine(pluginDirectory, "item_names_cache.json");
        }

        /// <summary>
        /// Returns a cached value, else an XIVAPI name, else a CSV name, else "Item #id"; lookup
        /// failures are logged rather than thrown. The placeholder is returned but not stored, so a
        /// later call tries the network again.
        /// </summary>
        public async Task<string> GetItemNameAsync(uint itemId)
        {
            // Cargar caché persistente si no se ha cargado
            if (!persistentCacheLoaded)
            {
                // Concurrent first callers can each run the load before the flag is set; each run
                // only writes the file's values into the cache again.
                await LoadPersistentCacheAsync();
            }

            // Verificar caché primero
            if (itemNameCache.TryGetValue(itemId, out string? cachedName))
            {
                return cachedName;
            }

            try
            {
                // Intentar XIVAPI hasta 3 veces con backoff exponencial
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        var url = $"{XIVAPI_BASE_URL}/item/{itemId}?language=en";
                        Console.WriteLine($"🔍 Consultando XIVAPI (intento {attempt}/3): {url}");

                        // A non-success status or a response without a Name moves on to the next
                        // attempt with no delay; only exceptions add a wait.
                        var response = await httpClient.GetAsync(url);

                        if (response.IsSuccessStatusCode)
                        {
                            var json = await response.Content.ReadAsStringAsync();
                            // Deserializing to dynamic gives a JSON token tree, so data.Name is a
                            // token and ToString yields its text. Invalid JSON throws here, which
                            // skips the remaining attempts and the CSV step and lands in the outer
                            // catch.
                            dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(json);

                            if (data?.Name != null && !string.IsNullOrEmpty(data.Name.ToString()))
                            {
                                var itemName = data.Name.ToString();
                                // The name is stored before the save task is queued, so the saved
                                // snapshot includes it. The save is not awaited, and its errors
                                // are logged inside SavePersistentCacheAsync.
                                itemNameCache[itemId] = itemName;
                                Console.WriteLine($"✅ Nombre obtenido de XIVAPI: {itemId} = {itemName}");
                                
                                // Guardar caché persistente en segundo plano
                                _ = Task.Run(() => SavePersistentCacheAsync());
                                
                                return itemName;
                            }
                        }
                        else
                        {
                            Console.WriteLine($"⚠️ XIVAPI respondió con código {response.StatusCode} para item {itemId}");
                        }
                    }
                    catch (HttpRequestException httpEx)
                    {
                        Console.WriteLine($"⚠️ Error HTTP en intento {attempt}/3 para item {itemId}: {httpEx.Message}");
                        // Waits 2^(attempt-1) seconds: 1 s after the first failure and 2 s after
                        // the second. The third failure goes straight to the CSV fallback.
                        if (attempt < 3)
                        {
                            // Backoff exponencial: 1s, 2s
                            await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)));
                        }
                    }
                    catch (TaskCanceledException tcEx)
                    {
                        Console.WriteLine($"⚠️ Timeout en intento {attempt}/3 para item {itemId}: {tcEx.Message}");
                        if (attempt < 3)
                        {
                            // Timeouts wait a flat 2 seconds instead. In the worst case, three
                            // 60-second timeouts plus two waits add up to about 184 seconds before
                            // the fallback.
                            await Task.Delay(TimeSpan.FromSeconds(2));
                        }
                    }
                }

                // Si XIVAPI falla, usar backup estático
                Console.WriteLine($"❌ XIVAPI falló para item {itemId}, intentando fallback CSV...");
                // Downloads and parses the CSV only until one load succeeds; after that, calls
                // return at once.
                await LoadCsvItemCacheAsync();
                if (csvItemCache.TryGetValue(itemId, out string? csvName))
                {
                    // CSV names go into the main cache, but no save is queued here, so they reach
                    // disk only with the next XIVAPI success or Dispose.
                    itemNameCache[itemId] = csvName;
                    Console.WriteLine($"📋 Nombre obtenido de CSV: {itemId} = {csvName}");
                    return csvName;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error inesperado obteniendo nombre para item {itemId}: {ex}");
            }

            // Último recurso: fallback mejorado
            var fallbackName = $"Item #{itemId}";
            Console.WriteLine($"🔢 Usando fallback final para item {itemId}: {fallbackName}");
            return fallbackName;
        }

        /// <summary>
        /// Builds the same placeholder format that the other methods build inline. The batch
        /// method's success count depends on that "Item #" prefix.
        /// </summary>
        private string GetFallbackItemName(int itemId)
        {
            // Fallback mejorado sin depender de MarketBoardLines
            return $"Item #{itemId}";
        }

        /// <summary>
        /// Returns one entry per distinct ID, keyed by the int ID, and duplicate IDs are each
        /// looked up before they collapse into one entry. Cache hits are read here without first
        /// loading the JSON file. On a fresh instance, names stored in the file are therefore
        /// counted as misses, but they still resolve from the file once GetItemNameAsync loads it.
        /// </summary>
        public async Task<Dictionary<int, string>> GetMultipleItemNamesAsync(List<int> itemIds)
        {
            var result = new Dictionary<int, string>();
            var uncachedIds = new List<int>();

            // Separar items en cache vs no cache
            foreach (var itemId in itemIds)
            {
                if (itemNameCache.ContainsKey((uint)itemId))
                {
                    result[itemId] = itemNameCache[(uint)itemId];
                }
                else
                {
                    uncachedIds.Add(itemId);
                }
            }

            Console.WriteLine($"📊 Cache hit: {itemIds.Count - uncachedIds.Count}/{itemIds.Count} items");

            // Procesar items no cacheados en lotes paralelos más grandes
            if (uncachedIds.Count > 0)
            {
                Console.WriteLine($"🔍 Obteniendo {uncachedIds.Count} nombres de items desde XIVAPI...");
                
                const int batchSize = 8; // Lotes más grandes para mejor rendimiento
                int processed = 0;
                int successful = 0;

                // Each group of eight runs concurrently and finishes before the next one starts.
                // For 20 uncached IDs that gives groups of 8, 8 and 4, with a 100 ms pause after
                // the first two groups only.
                for (int i = 0; i < uncachedIds.Count; i += batchSize)
                {
                    var batch = uncachedIds.Skip(i).Take(batchSize).ToList();
                    var batchTasks = batch.Select(async itemId =>
                    {
                        try
                        {
                            var name = await GetItemNameAsync((uint)itemId);
                            // Lookups in one group can complete on different threads, and
                            // Dictionary is not thread-safe, so every write to result happens
                            // under this lock.
                            lock (result)
                            {
                                result[itemId] = name;
                            }
                            // Counted as a success only when a real name came back; placeholders
                            // from the final fallback count as failures.
                            return !name.StartsWith("Item #"); // Consideramos exitoso si no es fallback
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"❌ Error obteniendo nombre para item {itemId}: {ex.Message}");
                            // Fallback en caso de error crítico
                            var fallbackName = $"Item #{itemId}";
                            lock (result)
                            {
                                // Unlike GetItemNameAsync, this path stores the placeholder in the
                                // main cache. That ID then returns the placeholder from cache, and
                                // it can be saved to disk, until ClearCache.
                                itemNameCache[(uint)itemId] = fallbackName;
                                result[itemId] = fallbackName;
                            }
                            return false;
                        }
                    });

                    var batchResults = await Task.WhenAll(batchTasks);
                    successful += batchResults.Count(r => r);
                    processed += batch.Count;

                    Console.WriteLine($"📈 Procesados {processed}/{uncachedIds.Count} items (exitosos: {successful})");

                    // Delay corto entre lotes para acelerar el proceso
                    if (i + batchSize < uncachedIds.Count)
                    {
                        await Task.Delay(100);
                    }
                }
                
                Console.WriteLine($"✅ Completado: {successful}/{uncachedIds.Count} nombres obtenidos exitosamente");
            }

            Console.WriteLine($"📋 Total: {result.Count} nombres de items disponibles");
            return result;
        }



        // Métodos para acceder a datos de Universalis API

        // Obtener items más recientemente actualizados
        public async Task<List<int>> GetMostRecentlyUpdatedItemsAsync(string datacenter, int entries = 1000)
        {
            var items = new List<int>();
            
            try
            {
                var url = $"https://universalis.app/api/v2/extra/stats/most-recently-updated?entries={entries}&dcName={datacenter}";
                // The 30-second token cancels before the client's 60-second timeout. Either way
                // the cancellation is caught below as OperationCanceledException, which
                // TaskCanceledException derives from.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                var response = await httpClient.GetStringAsync(url, cts.Token);
                
                var data = Newtonsoft.Json.JsonConvert.DeserializeObject<UniversalisStatsResponse>(response);
                if (data?.items != null)
                {
                    // Keeps only the itemID of each entry, in the order Universalis sent them.
                    items.AddRange(data.items.Select(item => item.itemID));
                    Console.WriteLine($"Obtenidos {data.items.Count} items más recientemente actualizados de Universalis");
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Timeout obteniendo items más recientes de Universalis");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error obteniendo items más recientes de Universalis: {ex.Message}");
            }
            
            // Empty when the request failed, timed out or the response had no items list.
            return items;
        }
        
        // Obtener items menos recientemente actualizados
        public async Task<List<int>> GetLeastRecentlyUpdatedItemsAsync(string datacenter, int entries = 1000)
        {
            var items = new List<int>();
            
            try
            {
                // Same request, timeout and parsing as the most-recently-updated method, but
                // against the least-recently-updated endpoint.
                var url = $"https://universalis.app/api/v2/extra/stats/least-recently-updated?entries={entries}&dcName={datacenter}";
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                var response = await httpClient.GetStringAsync(url, cts.Token);
                
                var data = Newtonsoft.Json.JsonConvert.DeserializeObject<UniversalisStatsResponse>(response);
                if (data?.items != null)
                {
                    items.AddRange(data.items.Select(item => item.itemID));
                    Console.WriteLine($"Obtenidos {data.items.Count} items menos recientemente actualizados de Universalis");
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Timeout obteniendo items menos recientes de Universalis");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error obteniendo items menos recientes de Universalis: {ex.Message}");
            }
            
            return items;
        }
        
        // Obtener todos los items comercializables
        public async Task<List<int>> GetMarketableItemsAsync()
        {
            var items = new List<int>();
            
            try
            {
                Console.WriteLine($"🔄 Iniciando solicitud a Universalis para obtener items comercializables...");
                var url = $"https://universalis.app/api/v2/marketable";
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                
                Console.WriteLine($"📡 Realizando solicitud HTTP a: {url}");
                var response = await httpClient.GetStringAsync(url, cts.Token);
                Console.WriteLine($"✅ Respuesta recibida. Tamaño: {response?.Length ?? 0} caracteres");
                
                if (string.IsNullOrEmpty(response))
                {
                    Console.WriteLine($"❌ Respuesta vacía de Universalis");
                    return items;
                }
                
                Console.WriteLine($"🔄 Deserializando respuesta JSON...");
                // The body is parsed as a bare JSON array of integers. An empty array and a null
                // result are both logged and leave the list empty.
                var marketableIds = Newtonsoft.Json.JsonConvert.DeserializeObject<List<int>>(response);
                if (marketableIds != null && marketableIds.Count > 0)
                {
                    items.AddRange(marketableIds);
                    Console.WriteLine($"✅ Obtenidos {marketableIds.Count} items comercializables de Universalis");
                }
                else
                {
                    Console.WriteLine($"❌ No se obtuvieron items comercializables o la lista está vacía");
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine($"⏰ Timeout obteniendo items comercializables de Universalis");
            }
            catch (Newtonsoft.Json.JsonException jsonEx)
            {
                // Caught before the general handler so that JSON errors get their own message;
                // both paths return the empty list.
                Console.WriteLine($"❌ Error de JSON obteniendo items comercializables: {jsonEx.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error obteniendo items comercializables de Universalis: {ex.Message}");
            }
            
            return items;
        }
        
        // Obtener datos de un item específico usando el datacenter como parámetro
        public async Task<Models.UniversalisItemData?> GetItemDataAsync(uint itemId, string datacenter)
        {
            try
            {
                // Asks for at most 20 current listings and 20 history entries. It returns null on
                // a timeout or any error, and also when the body deserializes to null.
                var url = $"https://universalis.app/api/v2/{datacenter}/{itemId}?listings=20&entries=20";
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                var response = await httpClient.GetStringAsync(url, cts.Token);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Models.UniversalisItemData>(response);
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine($"Timeout obteniendo datos de market board para item {itemId}");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error obteniendo datos de market board para item {itemId}: {ex.Message}");
                return null;
            }
        }



        // Limpiar cachés (útil al cambiar servidores)
        public void ClearCache()
        {
            // Removes only the in-memory names, and the CSV cache stays. Since the file is not
            // read again, the next save overwrites it with just the names stored after this call.
            itemNameCache.Clear();
            Console.WriteLine("Cache de nombres de items limpiado");
        }
        
        /// <summary>
        /// Carga la caché persistente de nombres de items desde disco
        /// </summary>
        private async Task LoadPersistentCacheAsync()
        {
            try
            {
                // A missing file is not an error; the flag is still set, so the check is not
                // repeated.
                if (System.IO.File.Exists(itemNameCacheFilePath))
                {
                    var cacheJson = await System.IO.File.ReadAllTextAsync(itemNameCacheFilePath);
                    // JSON property names are converted back to uint keys. A malformed file throws
                    // and lands in the catch, and the next save then replaces it.
                    var persistentCache = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<uint, string>>(cacheJson);
                    
                    if (persistentCache != null)
                    {
                        foreach (var kvp in persistentCache)
                        {
                            // The indexer lets file values overwrite names already in memory for
                            // the same ID.
                            itemNameCache[kvp.Key] = kvp.Value;
                        }
                        Console.WriteLine($"📁 Caché persistente cargado: {persistentCache.Count} nombres de items");
                    }
                }
                persistentCacheLoaded = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Error cargando caché persistente: {ex.Message}");
                persistentCacheLoaded = true; // Marcamos como cargado para evitar reintentos
            }
        }
        
        /// <summary>
        /// Guarda la caché de nombres de items en disco
        /// </summary>
        private async Task SavePersistentCacheAsync()
        {
            try
            {
                // Serializes the live concurrent dictionary. Background saves from several lookups
                // can overlap, and a write that fails is only logged, since any later save
                // rewrites the whole cache.
                var cacheJson = Newtonsoft.Json.JsonConvert.SerializeObject(itemNameCache, Newtonsoft.Json.Formatting.None);
                await System.IO.File.WriteAllTextAsync(itemNameCacheFilePath, cacheJson);
                Console.WriteLine($"💾 Caché persistente guardado: {itemNameCache.Count} nombres de items");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Error guardando caché persistente: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Blocks for at most five seconds. If the save is still running then, Wait returns
            // false without throwing and the client is disposed anyway.
            try
            {
                // Guardar caché antes de cerrar
                SavePersistentCacheAsync().Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Error guardando caché al cerrar: {ex.Message}");
            }
            
            httpClient?.Dispose();
        }

        /// <summary>
        /// Carga el cache CSV de items como fallback cuando XIVAPI falla
        /// </summary>
        private async Task LoadCsvItemCacheAsync()
        {
            // The flag check is not synchronized, so fallbacks that run before the first load
            // finishes may each download and parse the file; repeat parses only rewrite the same
            // entries.
            if (csvCacheLoaded) return;

            try
            {
                Console.WriteLine("📥 Cargando cache CSV de items como fallback...");
                
                // URL del CSV de items desde XIVAPI GitHub
                var csvUrl = "https://raw.githubusercontent.com/xivapi/ffxiv-datamining/master/csv/Item.csv";
                var csvData = await httpClient.GetStringAsync(csvUrl);
                
                // Splitting on newline and then trimming each line also removes the trailing
                // carriage return of CRLF rows.
                var lines = csvData.Split('\n');
                for (int i = 1; i < lines.Length; i++) // Skip header
                {
                    var line = lines[i].Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    
                    var columns = line.Split(',');
                    // Takes the first field as the ID and the second as the name, so a row like
                    // 42,"Sample",x gives ID 42 and name Sample. Rows whose first field is not a
                    // uint are skipped.
                    if (columns.Length >= 2 && uint.TryParse(columns[0], out uint itemId))
                    {
                        var name = columns[1].Trim('"').Trim();
                        // Empty names and the literal "0" are not stored, so those IDs fall
                        // through to the placeholder.
                        if (!string.IsNullOrEmpty(name) && name != "0")
                        {
                            csvItemCache[itemId] = name;
                        }
                    }
                }
                
                csvCacheLoaded = true;
                Console.WriteLine($"✅ Cache CSV cargado: {csvItemCache.Count} items disponibles");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ No se pudo cargar el cache CSV: {ex.Message}");
            }
        }
    }
}
