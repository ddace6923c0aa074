namespace Countdown.Native;

/// <summary>
/// plan.json, written by the running copy and read by the helper.
/// </summary>
internal sealed class UpdatePlanFile
{
    public int PlanVersion { get; set; }
    public int Pid { get; set; }
    public string TargetExe { get; set; } = string.Empty;
    public string PayloadDir { get; set; } = string.Empty;
}
