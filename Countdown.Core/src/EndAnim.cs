/*
 * Validates and merges end-animation settings. TryNormalize accepts four template names after
 * trimming and lowercasing, and TryApply overlays an optional switch and template onto the current
 * pair. EndAnimSample holds one frame's animation values.
 */
namespace Countdown.Core;

/// <summary>
/// 结束动画开关 + 模板判别式。
/// 模板名：breathe / blink / bounce / alert；
/// 非法模板回退 breathe（最小惊扰），开关语义 enabled==false 时仍保留模板供恢复。
/// </summary>
public static class EndAnim
{
    /// <summary>规范化模板名；未知或为空回退 breathe。</summary>
    public static bool TryNormalize(string? template, out string normalized)
    {
        // " Blink " normalizes to blink. A null template yields null here and falls through to
        // breathe with false.
        var trimmed = template?.Trim().ToLowerInvariant();
        if (trimmed is "breathe" or "blink" or "bounce" or "alert")
        {
            normalized = trimmed;
            return true;
        }
        normalized = "breathe";
        return false;
    }

    public static bool Is(string? actual, string expected) =>
        string.Equals(actual?.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 逐项合并：给值 → 覆盖；null → 保留。
    /// 返回 false 表示给了非法模板，或两项都未给。
    /// </summary>
    public static bool TryApply(
        bool? enabled,
        string? template,
        bool currentEnabled,
        string? currentTemplate,
        out bool nextEnabled,
        out string nextTemplate)
    {
        // A null or empty current template is treated as breathe.
        var current = string.IsNullOrEmpty(currentTemplate) ? "breathe" : currentTemplate;
        nextEnabled = currentEnabled;
        nextTemplate = current;
        var changed = false;

        if (enabled.HasValue)
        {
            nextEnabled = enabled.GetValueOrDefault();
            changed = true;
        }

        if (template is not null)
        {
            // A bad template fails the whole merge even when enabled was also given. For example,
            // enabled=false with template "spin" returns false and leaves both outputs at the
            // current values.
            if (!TryNormalize(template, out var normalized))
            {
                // 失败不动当前真相
                nextEnabled = currentEnabled;
                nextTemplate = current;
                return false;
            }
            nextTemplate = normalized;
            changed = true;
        }

        // For example, enabled=false with no template returns true and keeps the template, so it
        // can be restored later.
        return changed;
    }
}

/// <summary>
/// 结束动画帧采样。
/// </summary>
public readonly struct EndAnimSample
{
    public float Scale { get; init; }
    public float Opacity { get; init; }
    public float Rise { get; init; }
    public float Alert { get; init; }
    public int Bucket { get; init; }
}
