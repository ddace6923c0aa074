/*
 * Decides what to show at launch, and validates and stores a pairing code; a code is accepted,
 * prefilled or saved only if it normalises to a mainland mobile number.
 */
using Countdown.Core;

namespace Countdown.Native;

/// <summary>Launch and binding rules, kept apart for focused tests.</summary>
internal static class BindLaunch
{
    /// <summary>Smoke runs bypass bind and overlay UI.</summary>
    public static PlanResult Plan(bool smoke, string pairingCode)
    {
        if (smoke) return new PlanResult(false, false, string.Empty);
        // Outside smoke mode both windows are shown; a saved code that fails validation gives an
        // empty prefill.
        return new PlanResult(true, true, Prefill(pairingCode));
    }

    public static string Prefill(string pairingCode)
    {
        return TryAccept(pairingCode, out var code) ? code : string.Empty;
    }

    /// <summary>Mainland mobile only.</summary>
    public static bool TryAccept(string? raw, out string code)
    {
        return PairingCodes.TryNormalize(raw, out code) && PairingCodes.IsMainlandMobile(code);
    }

    public static bool TryApply(RelayFile file, string raw)
    {
        if (!TryAccept(raw, out var code))
        {
            return false;
        }

        // A different code invalidates the host key issued for the old one; rebinding the same
        // code keeps it.
        if (!string.Equals(file.PairingCode, code, StringComparison.Ordinal))
        {
            file.HostKey = string.Empty;
        }

        file.PairingCode = code;
        file.Enabled = true;
        // A blank relay URL gets the default endpoint; an existing one is kept.
        if (string.IsNullOrWhiteSpace(file.Url))
        {
            file.Url = "wss://countdown.example/relay";
        }

        return true;
    }

    public readonly record struct PlanResult(
        bool ShowOverlay,
        bool ShowBind,
        string Prefill) : System.IEquatable<PlanResult>;
}
