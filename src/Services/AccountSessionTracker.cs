using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Guards account identity with a generation counter: every sign-in, switch or sign-out bumps it,
/// so a snapshot taken earlier stops being current.
/// </summary>
internal sealed class AccountSessionTracker
{
    private readonly object _lock = new();
    private readonly Queue<Action> _notifications = new();
    private string? _uid;
    private long _generation;

    /// <summary>
    /// Notifications queued while the lock is held run after it is released, in the finally, so
    /// they run even when apply throws and never run under the lock.
    /// </summary>
    internal void Run(Action apply)
    {
        try
        {
            lock (_lock)
            {
                apply();
            }
        }
        finally
        {
            DrainNotifications();
        }
    }

    internal void BeginUser(string uid, Action apply)
    {
        Run(() =>
        {
            _uid = uid;
            _generation++;
            apply();
        });
    }

    internal void End(Action clear)
    {
        Run(() =>
        {
            _uid = null;
            _generation++;
            clear();
        });
    }

    internal void Notify(Action notification)
    {
        // Monitor.IsEntered is true only for the current thread, so only notifications raised
        // inside Run are deferred; others run at once.
        if (System.Threading.Monitor.IsEntered(_lock))
        {
            _notifications.Enqueue(notification);
            return;
        }
        notification();
    }

    private void DrainNotifications()
    {
        // A nested Run still holding the lock leaves the queue for the outermost call to drain.
        if (System.Threading.Monitor.IsEntered(_lock))
        {
            return;
        }
        Action[] queued;
        lock (_lock)
        {
            // Copy and clear under the lock, then invoke outside it, so a notification may call
            // back into this tracker without deadlocking.
            queued = _notifications.ToArray();
            _notifications.Clear();
        }
        foreach (var notification in queued)
        {
            notification();
        }
    }

    internal Snapshot Capture()
    {
        lock (_lock)
        {
            return new Snapshot(_uid, _generation);
        }
    }

    internal void SetUser(string uid)
    {
        lock (_lock)
        {
            // Ordinal compare; a matching uid leaves the generation untouched.
            if (string.Equals(_uid, uid, StringComparison.Ordinal))
            {
                // Token refresh keeps the same Firebase user; synchronizing again must
                // not cancel that user's fresh startup ownership or loaded local state.
                return;
            }

            // A changed, signed-in uid is a new account boundary. Any owner whose
            // synchronization began before this point is stale and must be rejected.
            _uid = uid;
            _generation++;
        }
    }

    internal void Clear()
    {
        lock (_lock)
        {
            _uid = null;
            _generation++;
        }
    }

    internal bool IsCurrent(Snapshot snapshot)
    {
        lock (_lock)
        {
            return snapshot.Generation == _generation &&
                   string.Equals(snapshot.Uid, _uid, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Acquires the same lock used to publish account identity, checks the owner
    /// snapshot, and applies the supplied local mutation without yielding. Returns
    /// false when the user signed out or switched after this owner captured its
    /// snapshot, so settings loaded for an older account cannot be emitted.
    /// </summary>
    internal bool ApplyIfCurrent(Snapshot snapshot, Action apply)
    {
        var applied = false;
        Run(() =>
        {
            // IsCurrent takes the same lock again; Monitor is reentrant, so this does not
            // deadlock.
            if (!IsCurrent(snapshot))
            {
                return;
            }

            apply();
            applied = true;
        });
        return applied;
    }

    /// <summary>
    /// Validates that the Firebase ID token's subject equals the expected
    /// uid. Fails closed on any malformed shape. Used to defend against an
    /// early-fire AuthStateChanged callback that carries the new uid while
    /// ID-token identity is still stale from a prior session.
    /// </summary>
    internal static bool TokenMatchesAccount(string? token, string expectedUid)
    {
        try
        {
            var parts = token?.Split('.');
            // Null, empty or wrongly shaped tokens all fail here without throwing.
            if (parts?.Length != 3)
            {
                return false;
            }

            // JWT segments use URL-safe base64 without padding; map to standard base64 and pad to
            // a multiple of 4, e.g. length 10 gets 2 '='.
            var encoded = parts[1].Replace('-', '+').Replace('_', '/');
            encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(encoded));
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("sub", out var subject) ||
                subject.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            return string.Equals(subject.GetString(), expectedUid, StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return false;
        }
    }

    internal readonly record struct Snapshot(string? Uid, long Generation);
}
