using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>The MTS profile channel. Fetches the profile and caches it; whatever arrives while a round
/// is up is kept out of both memory and the disk cache.</summary>
public sealed class MTSProfileStore
{
    public const string FunctionName = "windowsGetMtsProfile";

    private static readonly Lazy<MTSProfileStore> Singleton = new(() => new MTSProfileStore());

    public static MTSProfileStore Instance => Singleton.Value;

    private readonly MTSProfileChannelStore live;

    private MTSProfileStore()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AFOQTTBASPrep", "MTS");
        Func<IDictionary<string, object?>, string, CancellationToken, Task<WindowsFunctionsGatewayService.GatewayResponse>> post = DefaultPost;
        live = new MTSProfileChannelStore(Path.Combine(folder, "mts_profile_cache.json"), "live", null, post,
            () => AuthService.Instance.CurrentUid, NowSeconds);
    }

    private MTSProfileChannelStore Selected => live;

    /// <summary>The settings a round starts from.</summary>
    public MTSEffectiveProfile Snapshot()
        => Selected.Snapshot();

    /// <summary>Starts a silent fetch when one is due; never while a round is up.</summary>
    public void RefreshIfNeeded()
        => _ = Selected.RefreshIfNeededAsync();

    /// <summary>Pins the values a round will use and raises the round flag before anything asynchronous
    /// can complete: the fetch checks the flag and discards its reply if a round began around it.</summary>
    public MTSEffectiveProfile BeginRound()
    {
        MTSEffectiveProfile values = Snapshot();
        live.IsRoundActive = true;
        return values;
    }

    public void EndRound()
    {
        bool wasActive = live.IsRoundActive;
        live.IsRoundActive = false;
        MTSProfileLog.Log(wasActive ? "round ended" : "round ended (none was active)");
    }

    /// <summary>The per-user draw of the percentage rollout, in [0, 1).</summary>
    public static double Bucket(string profileId, string user)
    {
        // The first six hash bytes form a 48-bit big-endian integer divided by 2^48. Bytes 80 00
        // 00 00 00 00 give 0.5. The same profile id and user always draw the same bucket.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(profileId + ":" + user));
        ulong value = 0;
        for (int i = 0; i < 6; i++) value = (value << 8) | hash[i];
        return value / 281_474_976_710_656.0;
    }

    /// <summary>
    /// Unix seconds with a millisecond fraction: 1_700_000_000_123 ms gives 1_700_000_000.123.
    /// </summary>
    internal static double NowSeconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    private static Task<WindowsFunctionsGatewayService.GatewayResponse> DefaultPost(
        IDictionary<string, object?> payload, string expectedUid, CancellationToken cancellationToken)
        => WindowsFunctionsGatewayService.Instance.PostAsync(FunctionName, payload, includeAuthToken: true,
            cancellationToken: cancellationToken, expectedUid: expectedUid,
            refreshTokenOn401: false);
}

/// <summary>One profile channel's own cache, its own round flag and its own last-read decision.</summary>
internal sealed class MTSProfileChannelStore
{
    internal enum FetchOutcome { Updated, Nothing, Rejected, Failed, Interrupted, NotStarted }

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

    private readonly string path;
    private readonly MTSProfileSource? sourceOverride;
    private readonly Func<IDictionary<string, object?>, string, CancellationToken, Task<WindowsFunctionsGatewayService.GatewayResponse>> post;
    private readonly Func<string> currentUid;
    private readonly Func<double> now;

    private MTSProfileCache cache = new();
    private bool fetchedThisSession;
    private bool isFetching;
    private double? lastFetch;
    private volatile bool isRoundActive;
    private readonly object gate = new();

    internal MTSProfileChannelStore(string path, string channel, MTSProfileSource? sourceOverride,
        Func<IDictionary<string, object?>, string, CancellationToken, Task<WindowsFunctionsGatewayService.GatewayResponse>> post,
        Func<string> currentUid, Func<double> now)
    {
        this.path = path;
        Channel = channel;
        this.sourceOverride = sourceOverride;
        this.post = post;
        this.currentUid = currentUid;
        this.now = now;
        // An unreadable or undecodable file leaves the empty cache, so construction never fails
        // over the cache file.
        try
        {
            if (File.Exists(path))
            {
                MTSProfileCache? decoded = JsonSerializer.Deserialize<MTSProfileCache>(File.ReadAllText(path), MTSProfileJson.Options);
                // A cache whose values no longer validate is dropped rather than trusted.
                if (decoded is not null && CacheValuesStillValid(decoded)) cache = decoded;
            }
        }
        catch (Exception)
        {
        }
    }

    public string Channel { get; }

    /// <summary>True while a round is up. Read from other threads as well, hence volatile.</summary>
    public bool IsRoundActive
    {
        get => isRoundActive;
        set => isRoundActive = value;
    }

    /// <summary>The decoded cache, for tests.</summary>
    internal MTSProfileCache CacheForTests
    {
        get { lock (gate) return cache.Copy(); }
    }

    public MTSEffectiveProfile Snapshot()
    {
        MTSProfileCache decoded;
        bool sessionUsed;
        // The cache copy and the session flag are read under one lock so they describe the same
        // state.
        lock (gate) { decoded = cache.Copy(); sessionUsed = fetchedThisSession; }
        string user = currentUid();
        // Every signed-out user shares the bucket drawn for "unknown".
        if (string.IsNullOrEmpty(user)) user = "unknown";
        double bucket = MTSProfileStore.Bucket(decoded.Revision?.ProfileId ?? "", user);
        var values = decoded.Effective(clientLevel: MTSProfileRevision.ClientLevel, now: now(), fetchedThisSession: sessionUsed,
            rolloutBucket: bucket);
        return sourceOverride.HasValue ? values.WithSource(sourceOverride.Value) : values;
    }

    public string DebugSummary()
    {
        MTSEffectiveProfile values = Snapshot();
        string expiry;
        lock (gate)
            expiry = cache.Revision is null ? "none"
                : DateTimeOffset.FromUnixTimeMilliseconds((long)(cache.Revision.ExpiresAt * 1000)).ToString("o");
        return $"revision {values.Revision}, generation {values.Generation}, source {values.Source}, " +
               $"passThreshold {values.Values.PassThreshold}, expiresAt {expiry}";
    }

    /// <summary>Best-effort and silent: a failure, an inapplicable profile and a change withheld
    /// because a round came up all leave the cache as it was.</summary>
    internal async Task<FetchOutcome> RefreshIfNeededAsync()
    {
        string user = currentUid();
        lock (gate)
        {
            // The first reason that applies is the one logged. The 15-minute wait is checked only
            // when none of these apply.
            string? skip = isRoundActive ? "round on screen"
                : isFetching ? "already fetching"
                : string.IsNullOrEmpty(user) ? "signed out"
                : null;
            // With the last fetch at 1000 s, a call at 1600 s is skipped because 600 < 900. A call
            // at 1900 s goes ahead.
            if (skip is null && lastFetch is double recent && now() - recent < RefreshInterval.TotalSeconds)
                skip = $"15-minute wait, last fetch {(int)(now() - recent)} s ago";
            if (skip is not null)
            {
                MTSProfileLog.Log($"{Channel}: fetch not started ({skip}); cache generation {cache.Generation}");
                return FetchOutcome.NotStarted;
            }
            // The flag is raised inside the same lock as the checks, so two callers cannot both
            // start a fetch.
            isFetching = true;
            MTSProfileLog.Log($"{Channel}: fetching, cache generation {cache.Generation}");
        }

        FetchOutcome outcome = FetchOutcome.Failed;
        try
        {
            // The user is non-empty here, since a signed-out call returned above. After this
            // await, work may continue on another thread, which is why the flag is volatile and
            // the cache is locked.
            outcome = await FetchAsync(user!).ConfigureAwait(false);
            return outcome;
        }
        catch (Exception)
        {
            // Nothing is shown, and the cache is left exactly as it was.
            outcome = FetchOutcome.Failed;
            return outcome;
        }
        finally
        {
            lock (gate)
            {
                isFetching = false;
                // Only a finished exchange starts the 15-minute wait. A fetch that failed and one
                // that was withheld because a round came up leave the wait untouched.
                if (outcome is FetchOutcome.Updated or FetchOutcome.Nothing or FetchOutcome.Rejected)
                    lastFetch = now();
            }
            MTSProfileLog.Log($"{Channel}: fetch {outcome}, cache generation {cache.Generation}");
        }
    }

    private async Task<FetchOutcome> FetchAsync(string uid)
    {
        var payload = new Dictionary<string, object?> { ["channel"] = Channel };
        WindowsFunctionsGatewayService.GatewayResponse response;
        // The request is not cancelled when a round begins. Its reply is discarded instead, below
        // and again in Accept.
        response = await post(payload, uid, CancellationToken.None).ConfigureAwait(false);
        // A reply that arrived while a round is on screen is ignored.
        if (isRoundActive) return FetchOutcome.Interrupted;
        if (!response.IsSuccess || response.Payload is not { ValueKind: JsonValueKind.Object } body)
            return FetchOutcome.Failed;
        return HandleReply(body);
    }

    /// <summary>Reads a reply and applies the acceptance rule, with no network.</summary>
    internal FetchOutcome HandleReply(JsonElement reply)
    {
        // Failed and Nothing differ in effect. Failed leaves the 15-minute wait unset, so the next
        // call retries. Nothing and Rejected start the wait.
        if (MTSValue.Get(reply, "status") is not { ValueKind: JsonValueKind.String } status || status.GetString() != "ok")
            return FetchOutcome.Failed;

        if (MTSValue.Get(reply, "unusable") is { ValueKind: JsonValueKind.String })
            return FetchOutcome.Nothing;

        if (MTSValue.Get(reply, "pointer") is not { ValueKind: JsonValueKind.Object } pointer
            || MTSValue.Get(reply, "revision") is not { ValueKind: JsonValueKind.Object } document)
            return FetchOutcome.Nothing;

        if (MTSValue.Get(pointer, "activeRevision") is not { ValueKind: JsonValueKind.String } idElement
            || idElement.GetString() is not string revisionId
            || !MTSProfileRevision.ValidIdentifier(revisionId)
            || MTSValue.Int(MTSValue.Get(pointer, "generation")) is not int generation || generation <= 0)
            return FetchOutcome.Nothing;

        // A document that does not match the pointer's revision counts as Failed, so it is retried
        // rather than waited out.
        if (MTSValue.Get(document, "id") is not { ValueKind: JsonValueKind.String } documentId
            || documentId.GetString() != revisionId)
            return FetchOutcome.Failed;

        if (MTSValue.Get(document, "profile") is not { ValueKind: JsonValueKind.Object } profileObject)
            return FetchOutcome.Nothing;

        double at = now();
        MTSProfileRevision? revision = MTSProfileRevision.Parse(revisionId, profileObject, clientLevel: MTSProfileRevision.ClientLevel, now: at);
        if (revision is null) return FetchOutcome.Rejected;   // rejected as a whole, last read revision stays

        return Accept(revision, generation, at);
    }

    /// <summary>A refused revision writes nothing; an accepted one replaces the cache on disk and in
    /// memory.</summary>
    private FetchOutcome Accept(MTSProfileRevision revision, int generation, double at)
    {
        lock (gate)
        {
            // Defence in depth against a round that began between the reply and here.
            if (isRoundActive) return FetchOutcome.Interrupted;
            // The change is worked on a copy, so a refused revision or a failed write leaves the
            // live cache untouched.
            MTSProfileCache candidate = cache.Copy();
            bool changed = candidate.Accept(revision, generation, clientLevel: MTSProfileRevision.ClientLevel, now: at);
            if (!changed)
            {
                MTSProfileLog.Log($"{Channel}: {revision.Revision} not applied (older or equal generation); cache generation {cache.Generation}");
                return FetchOutcome.Nothing;
            }
            try
            {
                string? folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // Writing to a temp file and moving it over the cache means an interrupted write
                // never leaves a half-written cache file.
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(candidate, MTSProfileJson.Options));
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception)
            {
                // Memory keeps the old cache as well, so memory and disk stay matched. Failed
                // leaves the 15-minute wait unset.
                return FetchOutcome.Failed;
            }
            // Memory and the session flag change only once the file is written.
            cache = candidate;
            fetchedThisSession = true;
            MTSProfileLog.Log($"{Channel}: accepted {(revision.Values.PlatformValid ? "the new revision" : "a cleared revision")}, generation {generation}, {revision.RolloutFraction * 100}%, expires {DateTimeOffset.FromUnixTimeMilliseconds((long)(revision.ExpiresAt * 1000)):o}; cached, cache generation {cache.Generation}");
            return FetchOutcome.Updated;
        }
    }

    /// <summary>A cached revision whose own values no longer validate (a corrupt or hand-edited file)
    /// is refused on load.</summary>
    private static bool CacheValuesStillValid(MTSProfileCache decoded)
    {
        // An empty cache has nothing to check and is kept.
        if (decoded.Revision is null) return true;
        try
        {
            using JsonDocument document = JsonDocument.Parse(decoded.Revision.Values.ToJson());
            // The stored values are run back through JSON and the same validation a fresh profile
            // must pass.
            return MTSProfile.Validated(document.RootElement) is not null
                && MTSProfileRevision.ValidIdentifier(decoded.Revision.Revision)
                && (decoded.Revision.Full is null || decoded.Revision.Full.IsValid);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

/// <summary>The round's clock: a pausable stopwatch, with an injectable time source for tests.</summary>
public sealed class MTSRoundClock
{
    private readonly Func<double> nowSource;
    private readonly System.Diagnostics.Stopwatch stopwatch = new();

    public MTSRoundClock(Func<double>? nowSource = null)
        => this.nowSource = nowSource ?? (() => stopwatch.Elapsed.TotalSeconds);

    /// <summary>Seconds from the round's start to now.</summary>
    public double Now => nowSource();

    /// <summary>
    /// Start resets to zero. Resume continues from the paused total, so paused time is never
    /// counted.
    /// </summary>
    public void Start() => stopwatch.Restart();
    public void Stop() => stopwatch.Stop();
    public void Resume() => stopwatch.Start();
}
