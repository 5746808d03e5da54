/*
 * Contract of a disposable Universalis client: market data for one or many items on a datacenter,
 * recently updated items, an availability probe and a connection test, with counters for queued
 * requests, the last error time and a rate-limit flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraraVik.Models;

namespace DraraVik.Services.Interfaces;

/// <summary>
/// Cliente de la API v2 de Universalis
/// </summary>
public interface IUniversalisService : IDisposable
{
    int QueuedRequestsCount { get; }
    DateTime? LastError { get; }
    bool TooManyRequests { get; }

    Task<UniversalisItemData?> GetMarketDataAsync(uint itemId, string datacenter, CancellationToken cancellationToken = default);
    Task<Dictionary<uint, UniversalisItemData>> GetMultipleMarketDataAsync(IEnumerable<uint> itemIds, string datacenter, CancellationToken cancellationToken = default);
    Task<List<UniversalisStatsItem>?> GetMostRecentlyUpdatedAsync(string datacenter, CancellationToken cancellationToken = default);
    Task<bool> IsServiceAvailableAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no cancellation token, unlike the rest.
    /// </summary>
    Task<List<UniversalisStatsItem>> TestApiConnectionAsync(string datacenter = "Ragnarok");
}
