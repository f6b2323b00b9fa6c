using System.Diagnostics;
using System.Text.Json;

namespace WelsaTo.Cli.Tests;

public sealed record CliRun(int ExitCode, string Stdout, string Stderr);

/// <summary>
/// Runs the built welsato program in a child process, as a user does.
/// </summary>
public static class CliRunner
{
    public static string ProgramPath { get; } = Path.Combine(AppContext.BaseDirectory, "welsato.dll");

    /// <summary>
    /// Runs the program with the given environment on top of a clean one.
    /// </summary>
    public static CliRun Run(IReadOnlyDictionary<string, string?>? environment, string? workingDirectory, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? Path.GetTempPath()
        };
        start.ArgumentList.Add(ProgramPath);
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        foreach (var key in start.Environment.Keys.Where(k => k.StartsWith("WELSATO__", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            start.Environment.Remove(key);
        }

        start.Environment["HOME"] = Path.Combine(Path.GetTempPath(), "welsato-tests-home");
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        foreach (var (key, value) in environment ?? new Dictionary<string, string?>())
        {
            start.Environment[key] = value;
        }

        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            process.Kill(true);
            throw new TimeoutException($"welsato {string.Join(' ', args)} did not finish.");
        }

        return new CliRun(process.ExitCode, stdout.Result, stderr.Result);
    }

    public static CliRun Run(params string[] args) => Run(null, null, args);

    /// <summary>Asserts that the run succeeded and parses its stdout as JSON.</summary>
    public static JsonElement Json(CliRun run)
    {
        Assert.True(run.ExitCode == 0, run.Stderr);
        return JsonDocument.Parse(run.Stdout).RootElement;
    }

    /// <summary>A path in the temp folder, not yet created, named by the prefix and a new GUID.</summary>
    public static string TempPath(string prefix) => Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
}
