/*
 * Counts failed PIN attempts and holds a lockout end time in a small "fails=N;until=TICKS" text
 * file. Every public call takes the instance lock and reloads state from disk, so the file, not
 * memory, is the source of truth. Failures below the threshold only raise the count; from the
 * threshold on, each failure can push the ban end later. Success resets both values. If the
 * machine-wide file cannot be written, Save moves this instance to a per-user file, and all later
 * loads and saves use it.
 */
using System.Globalization;

namespace PriraLia.Core.Security;

/// <summary>
/// Brute-force throttle for the access PIN.
///
/// After <see cref="_threshold"/> consecutive failures the gate reports a
/// lockout. The window doubles per further failure (30 s, 60 s, ... capped at
/// 15 min).
///
/// The state lives in one tiny file and survives agent restarts, so an
/// attacker cannot reset it by reconnecting.
/// </summary>
public sealed class PinGate
{
    private readonly int _threshold;
    /// <summary>
    /// Not readonly because Save may redirect it to the per-user file; after that, Load reads from
    /// the new path.
    /// </summary>
    private string _path;
    private readonly object _lock = new();

    // Both flags latch per process so a misconfigured host writes one line,
    // not one per handshake that reaches IsLocked().
    private bool _loggedReadFailure;
    private bool _loggedFallback;

    public PinGate(int threshold = 5, string? path = null)
    {
        _threshold = threshold;
        _path = path ?? Path.Combine(MachinePaths.Dir, "pin-gate.txt");
    }

    /// <summary>True while lockout is in effect; `remaining` is the wall-clock time left.</summary>
    public bool IsLocked(out TimeSpan remaining)
    {
        // The lock serializes calls on this instance only; other instances or processes sharing
        // the file are not coordinated by it.
        lock (_lock)
        {
            var (_, until) = Load();
            var now = DateTime.UtcNow;
            // With no recorded ban, until is DateTime.MinValue, so this comparison is false and
            // the gate reports unlocked.
            if (now < until)
            {
                remaining = until - now;
                return true;
            }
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
            // Worked example with threshold 5: the 5th failure gives step 0 and 30 s, the 6th 60
            // s, then 120, 240 and 480; the 10th gives 960, which is clamped to 900 s.
            if (fails >= _threshold)
            {
                // 30 s, 60 s, 120 s, ... capped at 15 min.
                int step = Math.Min(fails - _threshold, 30);
                double seconds = Math.Min(
                    900d,
                    30d * Math.Pow(2, step));
                var candidate = DateTime.UtcNow.AddSeconds(seconds);
                // A new window never shortens an existing one, so a failure recorded during a
                // lockout can only extend it.
                if (candidate > until) until = candidate;
            }
            Save(fails, until);
        }
    }

    public void RecordSuccess()
    {
        // DateTime.MinValue is saved as 0 ticks, which Load maps back to MinValue, meaning no ban.
        lock (_lock) Save(0, DateTime.MinValue);
    }

    /// <summary>
    /// Reads the persisted failure count and ban end. Unreadable state
    /// fails open (no enforced ban) rather than locking out a legitimate
    /// operator, but it writes one diagnostics line.
    /// </summary>
    private (int Fails, DateTime Until) Load()
    {
        try
        {
            // A missing file counts as a clean history: zero failures and no ban.
            if (!File.Exists(_path)) return (0, DateTime.MinValue);
            int fails = 0;
            long ticksUntil = 0;
            foreach (var part in File.ReadAllText(_path).Split(';'))
            {
                int i = part.IndexOf('=');
                // Segments with no '=' or an empty key are skipped and unknown keys are ignored; a
                // value that fails TryParse leaves that field at 0.
                if (i <= 0) continue;
                string key = part[..i].Trim();
                string val = part[(i + 1)..].Trim();
                if (key == "fails")
                    int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out fails);
                else if (key == "until")
                    long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticksUntil);
            }
            // Zero or out-of-range tick values become MinValue, so a corrupt until field yields no
            // ban instead of an exception.
            var until = ticksUntil > 0 && ticksUntil <= DateTime.MaxValue.Ticks
                ? new DateTime(ticksUntil, DateTimeKind.Utc)
                : DateTime.MinValue;
            // Negative counts are clamped to zero.
            return (fails < 0 ? 0 : fails, until);
        }
        catch (Exception ex)
        {
            if (!_loggedReadFailure)
            {
                _loggedReadFailure = true;
                DiagLog.Write("pin-gate: cannot read lockout state, failing open — " + ex.Message);
            }
            return (0, DateTime.MinValue);
        }
    }

    private void Save(int fails, DateTime until)
    {
        string text = "fails=" + fails.ToString(CultureInfo.InvariantCulture)
            + ";until=" + until.Ticks.ToString(CultureInfo.InvariantCulture);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Each save rewrites the whole file, replacing both fields.
            File.WriteAllText(_path, text);
        }
        catch (Exception ex)
        {
            // If the machine-wide write is refused, fall back to a per-user
            // path so brute-force lockout is not silently lost. A failed save must not throw into
            // the pairing path: an unwritable path is exactly what lets an attacker wind this back
            // to zero between guesses.
            if (!_loggedFallback)
            {
                _loggedFallback = true;
                DiagLog.Write("pin-gate: machine-wide state not writable ("
                    + ex.Message + ") — falling back to per-user state");
            }
            try
            {
                string userDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriraLia");
                Directory.CreateDirectory(userDir);
                // The redirect lasts for the life of this instance, so the machine-wide file is no
                // longer read either.
                _path = Path.Combine(userDir, "pin-gate.txt");
                File.WriteAllText(_path, text);
            }
            catch (Exception ex2)
            {
                // Unlike the two earlier messages, this one is not latched and is logged on every
                // failed save.
                DiagLog.Write("pin-gate: could not persist lockout state at all — " + ex2.Message);
            }
        }
    }
}
