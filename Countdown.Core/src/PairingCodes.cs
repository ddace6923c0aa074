/*
 * Normalizes a typed phone number into the bare 11-digit mainland mobile form. Separators are
 * removed first, then one leading plus sign, then an optional 86 prefix. The rest must be 11
 * digits starting with 1 and then 3 to 9.
 */
using System;

namespace Countdown.Core;

public static class PairingCodes
{
    public static bool TryNormalize(string? input, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        // Separators go before the plus, so "+86 139-1234-5678" becomes "8613912345678" and then
        // "13912345678".
        string digits = StripCallingCode(StripSeparators(input));
        if (IsMainlandMobile(digits))
        {
            normalized = digits;
            return true;
        }
        if (digits.StartsWith("86", StringComparison.Ordinal) && IsMainlandMobile(digits[2..]))
        {
            normalized = digits[2..];
            return true;
        }
        return false;
    }

    public static bool IsMainlandMobile(string number)
    {
        // The length check runs first, which keeps the reads of the first two characters in range.
        if (number.Length != 11 || number[0] != '1' || number[1] < '3' || number[1] > '9')
        {
            return false;
        }
        foreach (char value in number)
        {
            if (!char.IsAsciiDigit(value))
            {
                return false;
            }
        }
        return true;
    }

    private static string StripCallingCode(string text)
    {
        // Only a leading ASCII or full-width plus is removed.
        return text.Length > 0 && (text[0] == '+' || text[0] == '＋') ? text[1..] : text;
    }

    private static string StripSeparators(string text)
    {
        char[] buffer = new char[text.Length];
        int length = 0;
        string trimmed = text.Trim();
        foreach (char value in trimmed)
        {
            if (!IsSeparator(value))
            {
                buffer[length++] = value;
            }
        }
        return new string(buffer, 0, length);
    }

    private static bool IsSeparator(char c)
    {
        return c switch
        {
            ' ' or '\t' or '\r' or '\n' or '\u3000' or '-' or '‐' or '‑' or '‒' or '–' or '—' or '−' or '－' or '\u00A0' => true,
            _ => false
        };
    }
}
