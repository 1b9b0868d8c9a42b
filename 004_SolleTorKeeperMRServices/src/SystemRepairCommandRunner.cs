/*
 * Runs the System File Checker with /scannow as a child process without a console window and turns
 * its outcome into a policy application result. Exit code 0 maps to Applied; a non-zero exit code
 * or a failed start maps to Failed. The details dictionary carries the command id and exit code.
 * Cancellation reaches the caller unchanged; any other exception is logged as a warning and
 * reported as Failed with its message.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
namespace SolleTor.Keeper.MR.Services;

/// <summary>Runs SFC with hidden process IO so command messages remain the only user-facing transcript.</summary>
public sealed class SystemRepairCommandRunner : ISystemRepairCommandRunner {
    private readonly ILogger<SystemRepairCommandRunner> _logger;
    public SystemRepairCommandRunner(ILogger<SystemRepairCommandRunner> logger) { _logger = logger; }
    public async Task<RemoteCommandPolicyApplicationResult> RunSfcRepairAsync(Guid commandId, CancellationToken cancellationToken) {
        // CreateNoWindow only takes effect when UseShellExecute is false.
        var startInfo = new ProcessStartInfo { FileName = "sfc.exe", Arguments = "/scannow", UseShellExecute = false, CreateNoWindow = true };
        try {
            using var process = Process.Start(startInfo);
            if (process is null) return RemoteCommandPolicyApplicationResult.Failed("System File Checker could not be started.", BuildDetails(commandId, null));
            // Cancelling ends only this wait, not the sfc process itself; the resulting
            // OperationCanceledException is rethrown below instead of becoming a Failed result.
            await process.WaitForExitAsync(cancellationToken);
            var details = BuildDetails(commandId, process.ExitCode);
            return process.ExitCode == 0
                ? RemoteCommandPolicyApplicationResult.Applied("System File Checker completed successfully.", details, false)
                : RemoteCommandPolicyApplicationResult.Failed("System File Checker completed with a non-zero exit code.", details);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _logger.LogWarning(ex, "SFC repair command {CommandId} failed.", commandId); return RemoteCommandPolicyApplicationResult.Failed("System File Checker failed while running.", new Dictionary<string, object?> { ["command_type"] = "sfc_repair", ["command_id"] = commandId, ["error"] = ex.Message }); }
    }
    /// <summary>
    /// The exit_code entry is null when the process could not be started.
    /// </summary>
    private static Dictionary<string, object?> BuildDetails(Guid commandId, int? exitCode) => new() { ["command_type"] = "sfc_repair", ["command_id"] = commandId, ["repair"] = "sfc_scannow", ["exit_code"] = exitCode };
}
