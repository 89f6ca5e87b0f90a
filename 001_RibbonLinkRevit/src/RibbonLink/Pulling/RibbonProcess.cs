using System.Diagnostics;
using System.Text;
using RibbonLink.Core.Batch;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Publishing;

namespace RibbonLink.Pulling;

/// <summary>
/// Finds Red Ribbon where its installer says it is (ribbon.json in the user's Ribbon folder) and
/// runs its batch commands, each as a process of its own.
/// </summary>
internal static class RibbonProcess
{
    private const int DefaultTimeoutMs = 300000;

    /// <summary>Where the installer writes ribbon.json.</summary>
    public static string InstallFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ribbon", "ribbon.json");

    /// <summary>The ribbon.exe a script names (its "ribbon"), used instead of the one ribbon.json names.</summary>
    public static string? ScriptExe { get; set; }

    /// <summary>The install, or null with why in <paramref name="problem"/>.</summary>
    public static RibbonInstall? Find(out string problem)
    {
        problem = string.Empty;
        var install = ScriptExe != null ? new RibbonInstall(ScriptExe, string.Empty)
            : File.Exists(InstallFile) ? RibbonInstall.Parse(File.ReadAllText(InstallFile)) : null;
        if (install == null)
            problem = L.F("Red Ribbon is not installed: {file} is missing or unreadable.", ("file", InstallFile));
        else if (!File.Exists(install.Exe))
            problem = L.F("Red Ribbon is not where {file} says: {exe}", ("file", InstallFile), ("exe", install.Exe));
        else
            return install;
        return null;
    }

    /// <summary>Runs one batch command to its end, or until the timeout, when it is stopped.</summary>
    public static BatchRun Run(RibbonInstall install, BatchCall call, int timeoutMs = DefaultTimeoutMs)
    {
        var run = new BatchRun();
        var start = new ProcessStartInfo(install.Exe, call.CommandLine)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        try
        {
            using var process = Process.Start(start)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs))
            {
                process.Kill(true);
                run.Problem = L.F("ribbon.exe did not finish within {seconds} s", ("seconds", timeoutMs / 1000));
                return run;
            }
            run.Stdout = stdout.Result;
            run.Stderr = stderr.Result;
            run.ExitCode = process.ExitCode;
        }
        catch (Exception e)
        {
            Log.Write("ribbon.exe " + call.Op + " not run: " + e);
            run.Problem = L.F("ribbon.exe could not be started: {problem}", ("problem", e.Message));
        }
        return run;
    }
}
