/*
 * Contract for running PowerShell scripts by name with optional named parameters, or raw commands.
 * Both calls can be cancelled and report through ScriptResult.
 */
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.Core.Interfaces;

public interface IPowerShellRunner
{
    Task<ScriptResult> ExecuteScriptAsync(string scriptName, Dictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<ScriptResult> ExecuteCommandAsync(string command, CancellationToken cancellationToken = default);
}
