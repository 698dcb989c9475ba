using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Starts the built launcher as its users do, under Mono, with a QA profile in a temporary folder.
internal static class Launcher
{
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELTAVAN-Launcher.exe");
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
    internal static readonly string Registry = MachineRegistry();

    private static string MachineRegistry()
    {
        string dir = Temp();
        var info = new ProcessStartInfo("sh", "\"" + Path.Combine(Stubs, "registry/machine-guid.sh") + "\"") { UseShellExecute = false };
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = dir;
        using (var p = Process.Start(info)) p.WaitForExit();
        return dir;
    }

    internal static string Temp()
    {
        string dir = Path.Combine(Path.GetTempPath(), "peltavan-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal sealed class Result { internal int Code; internal string Out; internal List<string> Lines = new List<string>(); }

    // Runs the launcher with these arguments; each input line is sent to it as a message from the page.
    internal static Result Run(IEnumerable<string> input, Dictionary<string, string> env, params string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
        if (env != null) foreach (var pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
        using (var p = Process.Start(info))
        {
            var result = new Result();
            p.ErrorDataReceived += delegate { };
            p.BeginErrorReadLine();
            if (input != null) foreach (string line in input) p.StandardInput.WriteLine(line);
            p.StandardInput.Flush();
            var read = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(90000)) { p.Kill(); throw new TimeoutException("the launcher did not exit"); }
            result.Out = read.Result;
            result.Code = p.ExitCode;
            foreach (string line in result.Out.Split('\n')) if (line.Trim().Length > 0) result.Lines.Add(line.Trim());
            return result;
        }
    }

    internal static Result Run(params string[] args) { return Run(null, null, args); }
}
