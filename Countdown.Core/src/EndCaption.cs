/*
 * Checks an end-of-countdown caption and measures its length in user-visible characters.
 * TryNormalize trims the text. It rejects the text and falls back to a fixed default when the text
 * is over 64 UTF-16 units, holds control, format or surrogate characters, or counts more than six
 * by CountGraphemes.
 */
using System.Globalization;
using System.Text;

namespace Countdown.Core;

public static class EndCaption
{
    public static bool TryNormalize(string? caption, out string normalized)
    {
        // Blank input is not an error, and it returns true with the default caption.
        if (string.IsNullOrWhiteSpace(caption))
        {
            normalized = "时间到";
            return true;
        }
        string trimmed = caption.Trim();
        if (trimmed.Length > 64 || ContainsRejected(trimmed) || CountGraphemes(trimmed) > 6)
        {
            normalized = "时间到";
            // normalized still holds the default when validation fails.
            return false;
        }
        normalized = trimmed;
        return true;
    }

    public static int CountGraphemes(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        int count = 0;
        bool seenBase = false;
        StringRuneEnumerator enumerator = text.EnumerateRunes().GetEnumerator();
        while (enumerator.MoveNext())
        {
            // A combining mark joins the character before it, so "e" plus an acute mark counts
            // once. Marks at the very start count together as one.
            if (IsCombining(enumerator.Current))
            {
                if (!seenBase)
                {
                    count++;
                    seenBase = true;
                }
                continue;
            }
            count++;
            seenBase = true;
        }
        return count;
    }

    private static bool ContainsRejected(string text)
    {
        using StringRuneEnumerator enumerator = text.EnumerateRunes().GetEnumerator();
        while (enumerator.MoveNext())
        {
            UnicodeCategory category = Rune.GetUnicodeCategory(enumerator.Current);
            if (category == UnicodeCategory.Control || category == UnicodeCategory.Format || category == UnicodeCategory.Surrogate)
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsCombining(Rune rune)
    {
        UnicodeCategory category = Rune.GetUnicodeCategory(rune);
        return category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark || category == UnicodeCategory.EnclosingMark;
    }
}
