using System;
using System.Globalization;
using System.IO;

namespace PriraLia.Core.Security;

/// <summary>
/// Counts wrong PIN attempts and enforces a cool-down. Once the threshold is reached each further failure
/// locks the PIN check for 30 seconds, doubling per failure up to 15 minutes.
///
/// State is machine-wide (MachinePaths.Dir\pin-gate.txt), falling back to per-user state under
/// LocalApplicationData when that isn't writable.
/// </summary>
public sealed class PinGate
{
    private readonly int _threshold;
    private string _path;
    private bool _loggedReadFailure;
    private bool _loggedFallback;
    private readonly object _lock = new();

    public PinGate(int threshold = 5, string? path = null)
    {
        _threshold = threshold;
        _path = path ?? Path.Combine(MachinePaths.Dir, "pin-gate.txt");
    }

    /// <summary>True while the PIN check is locked; <paramref name="remaining"/> is how long until it isn't.</summary>
    public bool IsLocked(out TimeSpan remaining)
    {
        lock (_lock)
        {
            var until = Load().until;
            var now = DateTime.UtcNow;
            if (now < until) { remaining = until - now; return true; }
            remaining = TimeSpan.Zero;
            return false;
        }
    }

    public void RecordFailure()
    {
        lock (_lock)
        {
            var (fails, until) = Load();
            fails++;
            if (fails >= _threshold)
            {
                int over = fails - _threshold;
                // over is capped at 30 before Pow, so the exponent stays bounded; the delay then
                // saturates at 900 s (30·2^5=960 > 900).
                double seconds = Math.Min(900, 30 * Math.Pow(2, Math.Min(over, 30))); // 30,60,…,900s
                var lockUntil = DateTime.UtcNow.AddSeconds(seconds);
                // A new lock never shortens one that is already further in the future.
                if (lockUntil > until) until = lockUntil;
            }
            // The failure count keeps growing past the threshold, so each failure after it
            // lengthens the lock until the 900 s cap.
            Save(fails, until);
        }
    }

    public void RecordSuccess()
    {
        // Success clears both the count and any remaining lock.
        lock (_lock) Save(0, DateTime.MinValue);
    }

    private (int fails, DateTime until) Load()
    {
        // A read failure must not crash the accept path, so it resets to zero but is logged so that the
        // lockout silently disabling is at least visible.
        try
        {
            if (!File.Exists(_path)) return (0, DateTime.MinValue);
            int fails = 0; long ticks = 0;
            // Format is "fails=N;until=TICKS". Unknown or malformed pairs are ignored and leave
            // the defaults.
            foreach (var kv in File.ReadAllText(_path).Split(';'))
            {
                int i = kv.IndexOf('=');
                if (i <= 0) continue;
                if (kv[..i].Trim() == "fails") int.TryParse(kv[(i + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out fails);
                else if (kv[..i].Trim() == "until") long.TryParse(kv[(i + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks);
            }
            // Out-of-range or non-positive ticks read as no lock, which avoids a DateTime
            // constructor throw.
            var until = ticks > 0 && ticks <= DateTime.MaxValue.Ticks ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
            return (fails < 0 ? 0 : fails, until);
        }
        catch (Exception ex)
        {
            if (!_loggedReadFailure) { _loggedReadFailure = true;
                DiagLog.Write($"pin-gate: cannot read lockout state, failing open — {ex.Message}"); }
            return (0, DateTime.MinValue);
        }
    }

    private void Save(int fails, DateTime until)
    {
        var text = "fails=" + fails.ToString(CultureInfo.InvariantCulture) + ";until=" + until.Ticks.ToString(CultureInfo.InvariantCulture);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, text);
        }
        catch (Exception ex)
        {
            // A failed save must not throw into the pairing path, but it must not be silent either: an unwritable
            // path is exactly what lets an attacker wind this back to zero between guesses. Fall back to per-user
            // state (still persists across this user's sessions) and say so.
            if (!_loggedFallback)
            {
                _loggedFallback = true;
                DiagLog.Write($"pin-gate: machine-wide state not writable ({ex.Message}) — falling back to per-user state");
            }
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriraLia");
                Directory.CreateDirectory(dir);
                // Once switched, later loads read the per-user file too, so state stays consistent
                // for the rest of this instance.
                _path = Path.Combine(dir, "pin-gate.txt");
                File.WriteAllText(_path, text);
            }
            catch (Exception ex2) { DiagLog.Write($"pin-gate: could not persist lockout state at all — {ex2.Message}"); }
        }
    }
}
