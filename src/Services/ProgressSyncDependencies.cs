/*
 * Bundles what a progress-sync routine uses as replaceable members: gateway fetch and push
 * delegates that take a session snapshot, a session tracker, a work scheduler, an in-memory
 * settings map, and build, merge and notify callbacks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace AFOQTTBASPrep.Services;

internal sealed class ProgressSyncDependencies
{
    /// <summary>
    /// Starts as null! and must be assigned before use, unlike the callbacks below, which default
    /// to no-ops.
    /// </summary>
    internal Func<AccountSessionTracker.Snapshot, bool, Task<WindowsFunctionsGatewayService.GatewayResponse>> Fetch { get; set; } = null!;
    internal Func<AccountSessionTracker.Snapshot, Dictionary<string, object?>, Task<WindowsFunctionsGatewayService.GatewayResponse>> Push { get; set; } = null!;
    internal AccountSessionTracker Sessions { get; } = new();
    internal SessionWorkScheduler Scheduler { get; set; } = new();
    internal Dictionary<string, string> Settings { get; } = [];
    /// <summary>
    /// The default returns an empty list for any key.
    /// </summary>
    internal Func<string, Task<List<Dictionary<string, object?>>>> Build { get; set; } = _ => Task.FromResult(new List<Dictionary<string, object?>>());
    internal Func<JsonElement, Task> Merge { get; set; } = _ => Task.CompletedTask;
    internal Action Notify { get; set; } = () => { };
}
