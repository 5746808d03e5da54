/*
 * Entry point the host builds with its log: the constructor keeps the log in a static property,
 * creates one HttpClient that only UniversalisService receives, and builds four services; Dispose
 * releases them, then the client.
 */
using System.Net.Http;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using DraraVik.Services;
using DraraVik.Services.Interfaces;

namespace DraraVik;

/// <summary>
/// Punto de entrada del plugin: el host lo construye con su log y lo descarga con Dispose
/// </summary>
public sealed class Plugin : IDalamudPlugin
{
    /// <summary>
    /// Static so code without a Plugin reference can log; null until a Plugin is built.
    /// </summary>
    public static IPluginLog PluginLog { get; private set; } = null!;

    private readonly HttpClient httpClient;

    public IUniversalisService UniversalisService { get; }
    public UniversalisAPIService UniversalisAPIService { get; }
    public QueuedAPIService QueuedAPIService { get; }
    public XIVAPIService XIVAPIService { get; }

    public Plugin(IPluginLog pluginLog)
    {
        PluginLog = pluginLog;

        httpClient = new HttpClient();
        UniversalisService = new UniversalisService(httpClient, pluginLog);
        UniversalisAPIService = new UniversalisAPIService();
        QueuedAPIService = new QueuedAPIService(pluginLog);
        XIVAPIService = new XIVAPIService();

        PluginLog.Information("Plugin cargado");
    }

    public void Dispose()
    {
        UniversalisService.Dispose();
        UniversalisAPIService.Dispose();
        QueuedAPIService.Dispose();
        XIVAPIService.Dispose();
        // Freed after the service that uses it.
        httpClient.Dispose();

        PluginLog.Information("Plugin descargado");
    }
}
