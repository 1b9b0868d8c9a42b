using System.Diagnostics;
using System.IO;
using System.Text;

namespace SolleTor.Keeper.Windows;

public sealed class StartupRestoreSafetyManager
{
    private const string TaskName = "ftmsfsrs";
    private const string ScriptFileName = "ftmsfsrs.cmd";

    private readonly KeeperWindowsOptions _options;
    private bool _isTaskRegistered;
    private string[] _lastKnownAccounts = Array.Empty<string>();

    public StartupRestoreSafetyManager(KeeperWindowsOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Updates the script and task only if the child accounts list has changed or it is the first run.
    /// Throws an exception on failure, which should be logged by the caller.
    /// </summary>
    public void UpdateIfChanged(IReadOnlyList<string> currentChildAccounts)
    {
        // The list is copied, not sorted. The same accounts in a different order still count as a
        // change and rewrite the task.
        var accounts = currentChildAccounts.ToArray();
        // The first call always writes the script, even for an empty list, because the registered
        // flag starts false.
        if (!_isTaskRegistered || !accounts.SequenceEqual(_lastKnownAccounts))
        {
            UpdateScriptAndTask(accounts);
            // State is updated only after the write and registration return without throwing, so a
            // failed attempt retries on the next call.
            _lastKnownAccounts = accounts;
            _isTaskRegistered = true;
        }
    }

    /// <summary>
    /// Writes the restore script and registers the task.
    /// Throws an exception on failure.
    /// </summary>
    public void UpdateScriptAndTask(IReadOnlyList<string> childAccounts)
    {
        try
        {
            var dataRoot = _options.ResolveDataRootPath();
            if (!Directory.Exists(dataRoot))
            {
                Directory.CreateDirectory(dataRoot);
            }

            var scriptPath = Path.Combine(dataRoot, ScriptFileName);
            WriteScript(scriptPath, childAccounts);
            RegisterStartupTask(scriptPath);
        }
        catch (Exception ex)
        {
            // Every failure, including a missing data root or an I/O error, surfaces as one
            // exception type with the cause kept inside it.
            throw new InvalidOperationException("Failed to update ftmsfsrs startup script and task.", ex);
        }
    }

    /// <summary>
    /// Removes the restore script and unregisters the task. Called during uninstall or for testing.
    /// </summary>
    public void RemoveScriptAndTask()
    {
        try
        {
            var scriptPath = Path.Combine(_options.ResolveDataRootPath(), ScriptFileName);
            if (File.Exists(scriptPath))
            {
                File.Delete(scriptPath);
            }

            UnregisterStartupTask();
            // Cleared so the next UpdateIfChanged rewrites the script and task even when the
            // account list is unchanged.
            _isTaskRegistered = false;
        }
        catch
        {
            // Best effort
        }
    }

    private void WriteScript(string scriptPath, IReadOnlyList<string> childAccounts)
    {
        var builder = new StringBuilder();
        builder.AppendLine("@echo off");
        builder.AppendLine("REM SolleTor MS Family Safe Restore Safety Script");
        builder.AppendLine("REM Automatically generated. Do not modify.");
        builder.AppendLine("setlocal EnableExtensions");
        builder.AppendLine(@"set ""SYSTEM_PATH=%SystemRoot%\System32""");

        // Restore and scan known accessibility tool binaries via System File Checker (SFC)
        var accessibilityBinaries = new[]
        {
            "sethc.exe",
            "utilman.exe",
            "osk.exe",
            "narrator.exe",
            "magnify.exe"
        };

        foreach (var binary in accessibilityBinaries)
        {
            builder.AppendLine($@"sfc /scanfile=""%SYSTEM_PATH%\{binary}""");
        }

        // Remove tracked supervised children from the Administrators group if they have been temporarily elevated
        foreach (var child in childAccounts)
        {
            if (!string.IsNullOrWhiteSpace(child))
            {
                // Blank names are skipped so no command runs against an empty member name.
                builder.AppendLine($@"net localgroup Administrators ""{EscapeCmdArgument(child)}"" /delete");
            }
        }

        builder.AppendLine("endlocal");

        // Regenerated in full each time, so a child dropped from the list no longer gets removed
        // at startup.
        File.WriteAllText(scriptPath, builder.ToString(), Encoding.UTF8);
    }

    private void RegisterStartupTask(string scriptPath)
    {
        var quotedScriptPath = $"\"{scriptPath}\"";
        var psi = new ProcessStartInfo
        {
            FileName = "schtasks.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "/create", "/tn", TaskName, "/tr", quotedScriptPath, "/sc", "onstart", "/ru", "SYSTEM", "/rl", "HIGHEST", "/f" }
        };

        using var process = Process.Start(psi);
        // A non-zero schtasks exit code throws, so a failed registration is not counted as registered.
        process?.WaitForExit();
        if (process != null && process.ExitCode != 0)
        {
            throw new InvalidOperationException($"schtasks exited with code {process.ExitCode}.");
        }
    }

    private void UnregisterStartupTask()
    {
        var psi = new ProcessStartInfo
        {
            FileName = "schtasks.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "/delete", "/tn", TaskName, "/f" }
        };

        using var process = Process.Start(psi);
        process?.WaitForExit();
    }

    private static string EscapeCmdArgument(string value)
    {
        // CMD escape for quotes and special characters in arguments
        return value
            .Replace("%", "%%")
            .Replace("^", "^^")
            .Replace("&", "^&")
            .Replace("|", "^|")
            .Replace("<", "^<")
            .Replace(">", "^>")
            .Replace("\"", "\"\"");
    }
}
