/*
 * Serializes the plan with full paths and version 1, the only version UpdateApply accepts, writing
 * a temporary file first and moving it over plan.json so a failed write never leaves a truncated
 * plan.
 */
using System.IO;
using System.Text.Json;

namespace Countdown.Native;

internal static class UpdatePlanWriter
{
    public static string Write(string updatesRoot, int pid, string targetExe, string payloadDir)
    {
        Directory.CreateDirectory(updatesRoot);
        var plan = new UpdatePlanFile
        {
            PlanVersion = 1,
            Pid = pid,
            TargetExe = Path.GetFullPath(targetExe),
            PayloadDir = Path.GetFullPath(payloadDir)
        };

        var path = Path.Combine(updatesRoot, "plan.json");
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(plan, NativeJsonContext.Default.UpdatePlanFile));
        File.Move(temp, path, overwrite: true);
        return path;
    }
}
