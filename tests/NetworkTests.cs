/*
 * Integration tests that drive the plugin's services over HTTP against fixed data, plus cases that
 * plug a scripted handler into UniversalisService. Each test builds a fresh Plugin after deleting
 * the item name cache file and disposes it afterwards; assembly-wide parallelism is off, so no two
 * tests run at once over that file. Checks span market data, cancellation, item lists, name
 * lookup, the request queue, 429 backoff, request spacing and a separate program's output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;
using DraraVik.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraraVik.Tests;

/// <summary>
/// Run under stubs/serve.sh: every request goes to the stand-in web hosts and their data in stubs/data.
/// </summary>
public class NetworkTests : IDisposable
{
    private readonly Plugin plugin;

    public NetworkTests()
    {
        // Deleted before building so no test sees names saved by an earlier one.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "item_names_cache.json"));
        plugin = new Plugin(new ConsolePluginLog());
    }

    public void Dispose() => plugin.Dispose();

    [Fact]
    public async Task MarketDataOfOneItemOnADatacenter()
    {
        var data = await plugin.UniversalisService.GetMarketDataAsync(17, "Chaos");
        // Listings arrive in ascending unit price, so index 0 is the cheapest.
        var cheapest = data!.listings![0];
        Assert.Equal(135, cheapest.pricePerUnit);
        Assert.Equal("Moogle", cheapest.worldName);
        Assert.Equal(67, cheapest.tax);
        Assert.Equal(new long[] { 135, 140, 150 }, data.listings.Select(l => l.pricePerUnit));

        // The other services read the same fixed data: three sales, one Twintania listing, a first
        // sale at 138.
        Assert.Equal(3, (await plugin.UniversalisAPIService.GetMarketDataAsync(17, "Chaos"))!.recentHistory!.Count);
        Assert.Equal(1, (await plugin.XIVAPIService.GetItemDataAsync(17, "Twintania"))!.listings!.Count);
        Assert.Equal(138, (await plugin.QueuedAPIService.QueueMarketDataRequestAsync(17, "Chaos"))!.recentHistory![0].pricePerUnit);

        // A datacenter the data lacks yields null rather than an exception.
        Assert.Null(await plugin.UniversalisAPIService.GetMarketDataAsync(17, "Atlantis"));
    }

    [Fact]
    public async Task CancellingDuringARequestGivesNull()
    {
        var cancel = new CancellationTokenSource();
        // The hook cancels once the service logs a message starting with "Fetching", so
        // cancellation lands mid-request and must give null, not throw.
        using var cancelling = new Plugin(new DebugHookLog(message =>
        {
            if (message.StartsWith("Fetching")) cancel.Cancel();
        }));
        var service = cancelling.UniversalisAPIService;
        Assert.Null(await service.GetMarketDataAsync(13, "Chaos", cancel.Token));
        // A new source, because the first is already cancelled; the lambda captures the variable,
        // so the hook cancels this one too.
        cancel = new CancellationTokenSource();
        Assert.Null(await service.GetMarketableItemsAsync(cancel.Token));
    }

    private class DebugHookLog(Action<string> onDebug) : IPluginLog
    {
        public void Debug(string message) => onDebug(message);
        public void Information(string message) { }
        public void Warning(string message) { }
        public void Warning(Exception exception, string message) { }
        public void Error(string message) { }
        public void Error(Exception exception, string message) { }
    }

    [Fact]
    public async Task MarketDataOfManyItemsLeavesOutUnknownIds()
    {
        uint[] ids = { 17, 13, 999999 };
        // 999999 is absent from the data and left out instead of mapped to null; keys keep request
        // order.
        Assert.Equal(new uint[] { 17, 13 }, (await plugin.UniversalisService.GetMultipleMarketDataAsync(ids, "Chaos")).Keys);
        Assert.Equal(new uint[] { 17, 13 }, (await plugin.UniversalisAPIService.GetMultipleMarketDataAsync(ids, "Chaos")).Keys);
        Assert.Equal(new uint[] { 19 }, (await plugin.UniversalisService.GetMultipleMarketDataAsync(new uint[] { 19 }, "Chaos")).Keys);
    }

    [Fact]
    public async Task MarketableItems()
    {
        var expected = new[] { 2, 3, 13, 17, 19, 5333, 25183 };
        // One service returns uint IDs and the other int, hence the cast on one side.
        Assert.Equal(expected.Select(id => (uint)id), await plugin.UniversalisAPIService.GetMarketableItemsAsync());
        Assert.Equal(expected, await plugin.XIVAPIService.GetMarketableItemsAsync());
    }

    [Fact]
    public async Task MostAndLeastRecentlyUpdatedItems()
    {
        // Item 17 appears twice, so repeats are kept; the least-recent list is exactly the
        // reverse.
        var newestFirst = new[] { 17, 17, 19, 5333, 13, 25183 };
        Assert.Equal(newestFirst, (await plugin.UniversalisService.GetMostRecentlyUpdatedAsync("Chaos"))!.Select(i => i.itemID));
        Assert.Equal(newestFirst, await plugin.XIVAPIService.GetMostRecentlyUpdatedItemsAsync("Chaos"));
        Assert.Equal(newestFirst.Reverse(), await plugin.XIVAPIService.GetLeastRecentlyUpdatedItemsAsync("Chaos"));
    }

    [Fact]
    public async Task ProbeAndConnectionTest()
    {
        Assert.True(await plugin.UniversalisService.IsServiceAvailableAsync());
        var items = await plugin.UniversalisService.TestApiConnectionAsync("Light");
        Assert.Equal(new[] { (2, 33), (17, 33), (3, 36) }, items.Select(i => (i.itemID, i.worldID)));
    }

    [Fact]
    public async Task ItemNamesFromXivapiThenItemCsvThenFallback()
    {
        // 17 and 5333 get real names, while 25183 has none and falls back to "Item #" plus its ID.
        Assert.Equal("Earth Cluster", await plugin.XIVAPIService.GetItemNameAsync(17));
        Assert.Equal("Stand-in Dye", await plugin.XIVAPIService.GetItemNameAsync(5333));
        Assert.Equal("Item #25183", await plugin.XIVAPIService.GetItemNameAsync(25183));

        var names = await plugin.XIVAPIService.GetMultipleItemNamesAsync(new() { 2, 4 });
        Assert.Equal(new[] { "Fire Shard", "Wind Shard" }, new[] { names[2], names[4] });
        Assert.Equal("Ice Shard", await plugin.QueuedAPIService.QueueItemNameRequestAsync(3));

        // Dispose writes the name cache, and fallback names must not be in it.
        plugin.XIVAPIService.Dispose();
        Assert.DoesNotContain("Item #", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "item_names_cache.json")));
    }

    [Fact]
    public async Task RepeatedQueueRequestIsACacheHitAndClearQueueCancelsWaitingRequests()
    {
        var queue = plugin.QueuedAPIService;
        await queue.QueueMarketDataRequestAsync(19, "Chaos");
        await queue.QueueMarketDataRequestAsync(19, "Chaos");
        // The identical second request counts as the one cache hit; the same item on Light is a
        // separate entry with one listing.
        Assert.Equal(1, queue.GetStats().CacheHits);
        await queue.QueueMarketDataRequestAsync(17, "Chaos");
        Assert.Single((await queue.QueueMarketDataRequestAsync(17, "Light"))!.listings!);

        // Forty requests are started without awaiting, so ClearQueue finds some still waiting.
        var waiting = Enumerable.Range(1000, 40).Select(id => queue.QueueItemNameRequestAsync((uint)id)).ToList();
        queue.ClearQueue();
        Assert.Equal(0, queue.GetStats().QueuedRequests);
        // Each task maps to whether it ended canceled; one is enough, since some may have run
        // before the clear.
        var cancelled = await Task.WhenAll(waiting.Select(t => t.ContinueWith(done => done.Exception?.GetBaseException() is TaskCanceledException)));
        Assert.Contains(true, cancelled);
    }

    [Fact]
    public async Task TooManyRequestsIsRetriedAfterBackoff()
    {
        // Declared before the client so the handler can read TooManyRequests at the moment each
        // request is sent.
        UniversalisService? service = null;
        var flags = new List<bool>();
        using var httpClient = new HttpClient(new ReplyHandler(() =>
        {
            flags.Add(service!.TooManyRequests);
            // The first reply is 429 and the second succeeds, so the flag reads false, then true
            // on the retry, and false again after success.
            return flags.Count == 1
                ? new HttpResponseMessage(HttpStatusCode.TooManyRequests)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"listings\": []}") };
        }));
        using (service = new UniversalisService(httpClient, new ConsolePluginLog()))
        {
            Assert.NotNull(await service.GetMarketDataAsync(17, "Chaos"));
            Assert.Equal(new[] { false, true }, flags);
            Assert.False(service.TooManyRequests);
        }
    }

    [Fact]
    public async Task WaitingForTheGapBetweenRequestsDoesNotBlockTheCaller()
    {
        using var httpClient = new HttpClient(new ReplyHandler(() =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"listings\": []}") }));
        using var service = new UniversalisService(httpClient, new ConsolePluginLog());
        await service.GetMarketDataAsync(17, "Chaos");
        var clock = Stopwatch.StartNew();
        // Both tasks must be handed back within 150 ms, so waiting out the gap doesn't block, yet
        // completing takes at least 350 ms, so the gap is kept.
        var calls = new[] { service.GetMarketDataAsync(17, "Chaos"), service.GetMarketDataAsync(17, "Chaos") };
        Assert.InRange(clock.ElapsedMilliseconds, 0, 150);
        Assert.All(await Task.WhenAll(calls), Assert.NotNull);
        Assert.InRange(clock.ElapsedMilliseconds, 350, 5000);
    }

    private class ReplyHandler(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        /// <summary>
        /// Gives the scripted reply for every request, ignoring the request and token.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(reply());
    }

    [Fact]
    public async Task ConnectionCheckProgramPrintsEachItem()
    {
        // Its own process with input redirected, where the final Console.ReadKey throws instead of waiting.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "TestUniversalis.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var program = Process.Start(start)!;
        // Output is read to the end before waiting for exit, so a full pipe can't stall the child.
        var text = await program.StandardOutput.ReadToEndAsync();
        await program.WaitForExitAsync();

        // Lines the program prints for the fixed data, including both no-listings and no-history
        // cases; any line with ❌ fails the test.
        Assert.Contains("💰 Precio promedio: 145 gil", text);
        Assert.Contains("💳 Con impuestos: 141 gil", text);
        Assert.Contains("⚠️ Sin listings disponibles", text);
        Assert.Contains("⚠️ Sin historial de ventas", text);
        Assert.Contains("✅ Prueba completada", text);
        Assert.DoesNotContain("❌", text);
    }
}
