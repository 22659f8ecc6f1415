/*
 * Outcome of a script or command run.
 */
namespace TorleRia.Client.Core.Models;

public class ScriptResult
{
    public bool Success { get; set; }
    public string Output { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public int ExitCode { get; set; }

    /// <summary>
    /// Ok sets exit code 0 and leaves ErrorMessage null.
    /// </summary>
    public static ScriptResult Ok(string output = "") => new()
    {
        Success = true,
        Output = output,
        ExitCode = 0
    };

    /// <summary>
    /// Fail defaults the exit code to 1 and leaves Output empty, so failure details are in
    /// ErrorMessage only.
    /// </summary>
    public static ScriptResult Fail(string errorMessage, int exitCode = 1) => new()
    {
        Success = false,
        ErrorMessage = errorMessage,
        ExitCode = exitCode
    };
}
