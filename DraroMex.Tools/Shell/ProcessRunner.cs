using System.Diagnostics;
using System.Text;

namespace DraroMex.Tools.Shell;

/// <summary>
/// Runs a process with captured output and, when a timeout is given, kills its whole process
/// tree once the timeout passes.
/// </summary>
internal static class ProcessRunner
{
    /// <summary>
    /// Runs <paramref name="fileName"/> with <paramref name="arguments"/>; ExitCode is -1 when timed out.
    /// </summary>
    public static async Task<(int ExitCode, string Output, string Error, bool TimedOut)> RunAsync(
        string fileName, IEnumerable<string> arguments, string workingDirectory, TimeSpan? timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            psi.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = psi };
        var output = new StringBuilder();
        var error = new StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } limit)
            cts.CancelAfter(limit);

        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The tree is killed on both timeout and caller cancellation, so no child outlives the tool.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            timedOut = true;
            process.WaitForExit(2000);
        }

        lock (output) lock (error)
            return (timedOut ? -1 : process.ExitCode, output.ToString(), error.ToString(), timedOut);
    }
}
