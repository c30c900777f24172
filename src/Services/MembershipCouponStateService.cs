/*
 * Remembers, per coupon id, when the purchase window's coupon countdown ends, and whether the
 * lifetime coupon was unlocked; kept in the user's app-data folder (CyteVel/coupon.json).
 */
using System.IO;
using System.Text.Json;

namespace CyteVel.Services;

public static class MembershipCouponStateService
{
    private sealed class CouponState
    {
        /// <summary>
        /// Keyed by coupon id. A null id is stored under the empty key, so all null ids share one
        /// countdown.
        /// </summary>
        public Dictionary<string, DateTimeOffset> CountdownEndTimes { get; set; } = new();
        public bool LifetimeCouponUnlocked { get; set; }
    }

    private static string StateFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyteVel", "coupon.json");

    /// <summary>
    /// An end time that is already stored is returned even if it has passed, so an expired
    /// countdown stays expired. Only a coupon id never seen before starts a new one.
    /// </summary>
    public static DateTimeOffset GetOrCreateCouponCountdownEndTime(string couponId, TimeSpan duration)
    {
        var state = Load();
        if (state.CountdownEndTimes.TryGetValue(couponId ?? string.Empty, out var endTime))
        {
            return endTime;
        }

        return RestartCouponCountdown(couponId ?? string.Empty, duration);
    }

    public static DateTimeOffset RestartCouponCountdown(string couponId, TimeSpan duration)
    {
        var state = Load();
        // Counts from local now: a 24-hour duration started at 10:00 ends at 10:00 the next day.
        // The new time replaces any earlier one for that id.
        var endTime = DateTimeOffset.Now.Add(duration);
        state.CountdownEndTimes[couponId ?? string.Empty] = endTime;
        Save(state);
        return endTime;
    }

    public static bool HasLifetimeCouponUnlocked() => Load().LifetimeCouponUnlocked;

    /// <summary>
    /// Nothing in this class sets the flag back to false, so the unlock lasts as long as
    /// coupon.json does.
    /// </summary>
    public static void UnlockLifetimeCoupon()
    {
        var state = Load();
        state.LifetimeCouponUnlocked = true;
        Save(state);
    }

    /// <summary>
    /// The file is read again on every call, with no cache. A missing, empty or corrupt file gives
    /// fresh state, and the next Save replaces it, dropping every stored countdown and the unlock
    /// flag.
    /// </summary>
    private static CouponState Load()
    {
        try
        {
            return File.Exists(StateFilePath) ? JsonSerializer.Deserialize<CouponState>(File.ReadAllText(StateFilePath)) ?? new() : new();
        }
        catch (Exception ex)
        {
            AppLogger.Error("MembershipCouponStateService load failed.", ex);
            return new();
        }
    }

    /// <summary>
    /// Unlike Load, write errors are not caught and reach the caller.
    /// </summary>
    private static void Save(CouponState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath)!);
        File.WriteAllText(StateFilePath, JsonSerializer.Serialize(state));
    }
}
