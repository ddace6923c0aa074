/*
 * Maps an end-animation style and elapsed milliseconds to one EndAnimSample of scale, opacity,
 * rise and alert. Sample picks the style. Breathe, blink and alert each drive one property from
 * the shared Wave curve over their own period, and bounce builds its own arc. Each sample also
 * carries Bucket, the phase counted in 80 ms steps.
 */
using System;

namespace Countdown.Core;

public static class EndAnimClock
{
    public static EndAnimSample Sample(string? style, long elapsedMs)
    {
        if (EndAnim.Is(style, "blink")) return Blink(elapsedMs);
        if (EndAnim.Is(style, "bounce")) return Bounce(elapsedMs);
        if (EndAnim.Is(style, "alert")) return Alert(elapsedMs);
        // Any style not matched above, null included, falls back to breathing.
        return Breathe(elapsedMs);
    }

    private static EndAnimSample Breathe(long elapsedMs)
    {
        // Scale swings between 1 and 1.08 over 2.4 s.
        float wave = Wave(elapsedMs, 2400, out int bucket);
        return new EndAnimSample
        {
            Scale = 1f + 0.08f * wave,
            Opacity = 1f,
            Rise = 0f,
            Alert = 0f,
            Bucket = bucket
        };
    }

    private static EndAnimSample Blink(long elapsedMs)
    {
        float wave = Wave(elapsedMs, 1100, out int bucket);
        return new EndAnimSample
        {
            Scale = 1f,
            Opacity = 1f - 0.62f * wave,
            Rise = 0f,
            Alert = 0f,
            Bucket = bucket
        };
    }

    private static EndAnimSample Bounce(long elapsedMs)
    {
        int phase = PositiveMod(elapsedMs, 1400);
        double progress = phase / 1400.0;
        float rise = 0f;
        // The arc fills the first 62% of the 1400 ms loop, about 868 ms, and rise stays 0 for the
        // rest.
        if (progress < 0.62)
        {
            rise = (float)Math.Sin(Math.PI * (progress / 0.62));
        }
        return new EndAnimSample
        {
            Scale = 1f,
            Opacity = 1f,
            Rise = rise,
            Alert = 0f,
            Bucket = phase / 80
        };
    }

    private static EndAnimSample Alert(long elapsedMs)
    {
        float wave = Wave(elapsedMs, 1600, out int bucket);
        return new EndAnimSample
        {
            Scale = 1f,
            Opacity = 1f,
            Rise = 0f,
            Alert = wave,
            Bucket = bucket
        };
    }

    private static float Wave(long elapsedMs, int periodMs, out int bucket)
    {
        int phase = PositiveMod(elapsedMs, periodMs);
        bucket = phase / 80;
        double progress = phase / (double)periodMs;
        // This is a raised cosine from 0 to 1 and back. With a 2400 ms period, phase 600 gives
        // progress 0.25 and wave 0.5, and phase 1200 gives 1.
        return (float)(0.5 - 0.5 * Math.Cos(progress * Math.PI * 2.0));
    }

    private static int PositiveMod(long value, int modulus)
    {
        int remainder = (int)(value % modulus);
        // Negative times wrap forward, so -100 with modulus 1100 yields 1000.
        return remainder >= 0 ? remainder : remainder + modulus;
    }
}
