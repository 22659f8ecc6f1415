/*
 * Runs PowerShell in a child powershell.exe process and reports the outcome as a ScriptResult.
 * ExecuteScriptAsync finds a named script in the configured scripts folder, builds a call-operator
 * invocation with its parameters, and passes that text to ExecuteCommandAsync. ExecuteCommandAsync
 * starts the process, collects stdout and stderr asynchronously, and waits for it to exit. Each
 * failure (a missing script, a non-zero exit, any stderr text, or an exception) is returned as
 * Fail with code 1 rather than thrown.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.Core.Services;

/// <summary>
/// Service for executing PowerShell scripts for configuration tasks.
/// </summary>
public class PowerShellRunner : IPowerShellRunner
{
    private readonly ILogger<PowerShellRunner> _logger;
    private readonly IConfigurationService _configService;

    public PowerShellRunner(
        ILogger<PowerShellRunner> logger,
        IConfigurationService configService)
    {
        _logger = logger;
        _configService = configService;
    }

    /// <summary>
    /// Executes a PowerShell script by name.
    /// </summary>
    public async Task<ScriptResult> ExecuteScriptAsync(
        string scriptName,
        Dictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default)
    {
        var scriptsPath = _configService.GetScriptsPath();
        var scriptPath = Path.Combine(scriptsPath, scriptName);

        if (!File.Exists(scriptPath))
        {
            _logger.LogError("Script not found: {ScriptPath}", scriptPath);
            // A missing script gives a failure result before any process starts.
            return ScriptResult.Fail($"Script not found: {scriptName}", 1);
        }

        _logger.LogInformation("Executing script: {ScriptName}", scriptName);

        var commandBuilder = new StringBuilder();
        // The call operator & is needed to run a quoted path. Single quotes inside the path are
        // doubled to fit the single-quoted literal.
        commandBuilder.Append($"& '{scriptPath.Replace("'", "''")}'");

        if (parameters is not null)
        {
            foreach (var param in parameters)
            {
                // A bool becomes a switch: true adds "-Name" and false leaves it out. Example:
                // Force=true, Mode="a'b", Skip=false gives "& '<path>' -Force -Mode 'a''b'".
                if (param.Value is bool flag)
                {
                    if (flag)
                    {
                        commandBuilder.Append($" -{param.Key}");
                    }
                }
                else
                {
                    // A null value becomes the empty literal ''. Keys are inserted without
                    // quoting.
                    commandBuilder.Append($" -{param.Key} '{param.Value?.ToString()?.Replace("'", "''")}'");
                }
            }
        }

        return await ExecuteCommandAsync(commandBuilder.ToString(), cancellationToken);
    }

    /// <summary>
    /// Executes a raw PowerShell command or script block.
    /// </summary>
    public async Task<ScriptResult> ExecuteCommandAsync(
        string command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{command.Replace("\"", "\"\"")}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.CurrentDirectory
            };

            _logger.LogDebug("Executing PowerShell: {Command}", command);

            using var process = new Process { StartInfo = startInfo };

            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();

            // These handlers run on threads outside the caller's flow; empty lines are skipped.
            process.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    outputBuilder.AppendLine(e.Data);
                }
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    errorBuilder.AppendLine(e.Data);
                }
            };

            process.Start();
            // Both redirected streams are read as they arrive, so the child cannot stall on a full
            // pipe while this code waits for it to exit.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // On cancellation this throws, the catch below returns Fail, and the child process is
            // not terminated here.
            await process.WaitForExitAsync(cancellationToken);

            var output = outputBuilder.ToString().Trim();
            var error = errorBuilder.ToString().Trim();

            // Any stderr text counts as failure, even when the exit code is 0.
            if (process.ExitCode != 0 || !string.IsNullOrEmpty(error))
            {
                _logger.LogWarning(
                    "PowerShell command failed with exit code {ExitCode}. Errors: {Errors}",
                    process.ExitCode,
                    error);

                // The result always carries code 1, not the process's own exit code.
                return ScriptResult.Fail(
                    string.IsNullOrEmpty(error) ? $"Process exited with code {process.ExitCode}" : error,
                    1);
            }

            _logger.LogInformation("PowerShell command completed successfully");
            return ScriptResult.Ok(output);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute PowerShell command");
            return ScriptResult.Fail(ex.Message, 1);
        }
    }
}
