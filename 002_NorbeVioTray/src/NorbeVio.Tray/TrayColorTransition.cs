/*
 * Animates a tray color toward a target over a fixed duration, sampled on demand from
 * caller-supplied millisecond timestamps rather than a timer. Retarget starts a new leg from
 * whatever color is showing at that moment, so an interrupted transition never jumps, while SnapTo
 * ends any animation at once. GetValue and IsComplete read the shared start, target and start-time
 * fields, so every call must pass readings from the same clock.
 */
namespace NorbeVio.Tray;

internal sealed class TrayColorTransition
{
    private readonly int _durationMilliseconds;
    private Color _start;
    private Color _target;
    /// <summary>
    /// Stays zero until the first Retarget or SnapTo, which is harmless because the constructor
    /// sets start equal to target, so nothing animates.
    /// </summary>
    private long _startedAtMilliseconds;

    public TrayColorTransition(Color initialColor, int durationMilliseconds)
    {
        if (durationMilliseconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(durationMilliseconds));
        }

        _durationMilliseconds = durationMilliseconds;
        _start = initialColor;
        _target = initialColor;
    }

    public Color Target => _target;

    public bool IsComplete(long nowMilliseconds)
    {
        return nowMilliseconds - _startedAtMilliseconds >= _durationMilliseconds || _start == _target;
    }

    /// <summary>
    /// Samples the transition with smoothstep easing and keeps the sampled color
    /// exactly at Target after the bounded duration.
    /// </summary>
    public Color GetValue(long nowMilliseconds)
    {
        if (_start == _target)
        {
            return _target;
        }

        // A timestamp earlier than the start time counts as zero elapsed, which yields the start
        // color.
        var elapsed = Math.Max(0L, nowMilliseconds - _startedAtMilliseconds);
        if (elapsed >= _durationMilliseconds)
        {
            return _target;
        }

        var linearProgress = elapsed / (double)_durationMilliseconds;
        // Smoothstep 3t² − 2t³, slow at both ends: a quarter of the way through, t = 0.25 gives
        // 0.0625 × 2.5 = 0.15625, and halfway gives exactly 0.5.
        var easedProgress = linearProgress * linearProgress * (3 - (2 * linearProgress));
        return Interpolate(_start, _target, easedProgress);
    }

    public void Retarget(Color target, long nowMilliseconds)
    {
        // Samples before overwriting _start and _startedAtMilliseconds, because GetValue reads
        // both; swapping the order would restart from the old target.
        _start = GetValue(nowMilliseconds);
        _target = target;
        _startedAtMilliseconds = nowMilliseconds;
    }

    public void SnapTo(Color target, long nowMilliseconds)
    {
        _start = target;
        _target = target;
        _startedAtMilliseconds = nowMilliseconds;
    }

    private static Color Interpolate(Color start, Color target, double progress)
    {
        var clampedProgress = Math.Clamp(progress, 0.0, 1.0);
        return Color.FromArgb(
            InterpolateChannel(start.A, target.A, clampedProgress),
            InterpolateChannel(start.R, target.R, clampedProgress),
            InterpolateChannel(start.G, target.G, clampedProgress),
            InterpolateChannel(start.B, target.B, clampedProgress));
    }

    private static int InterpolateChannel(int start, int target, double progress)
    {
        // Example: a channel going from 100 to 200 at progress 0.15625 gives 115.625, which rounds
        // to 116.
        return (int)Math.Round(start + ((target - start) * progress), MidpointRounding.AwayFromZero);
    }
}
