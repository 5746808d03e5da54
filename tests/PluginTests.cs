/*
 * Builds a Plugin with a console log, checks the static log, the services and an empty queue, then
 * disposes it and checks what unloading leaves.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;
using DraraVik;
using Xunit;

namespace DraraVik.Tests;

public class PluginTests
{
    [Fact]
    public async Task LoadsItsServicesAndUnloadsThem()
    {
        var log = new ConsolePluginLog();
        var plugin = new Plugin(log);

        Assert.Same(log, Plugin.PluginLog);
        Assert.NotNull(plugin.UniversalisService);
        Assert.NotNull(plugin.UniversalisAPIService);
        Assert.Equal(0, plugin.QueuedAPIService.QueuedCount);
        Assert.NotNull(plugin.XIVAPIService);

        var cacheFile = Path.Combine(AppContext.BaseDirectory, "item_names_cache.json");
        // Deleted first, so its presence afterwards shows Dispose wrote it.
        File.Delete(cacheFile);
        plugin.Dispose();

        Assert.True(File.Exists(cacheFile));
        // After Dispose, one service throws ObjectDisposedException while the other just returns
        // null.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => plugin.UniversalisService.GetMarketDataAsync(17, "Chaos"));
        Assert.Null(await plugin.UniversalisAPIService.GetMarketDataAsync(17, "Chaos"));
    }
}
