using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Starts the built launcher as its users do, under Mono, with a QA profile in a temporary folder.
internal static class Launcher
{
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELTAVAN-Launcher.exe");
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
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

    private static Process Start(Dictionary<string, string> env, string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
        if (env != null) foreach (var pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
        var p = Process.Start(info);
        p.ErrorDataReceived += delegate { };
        p.BeginErrorReadLine();
        return p;
    }

    internal static Result Run(Dictionary<string, string> env, params string[] args)
    {
        using (var p = Start(env, args))
        {
            var read = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(90000)) { p.Kill(); throw new TimeoutException("the launcher did not exit"); }
            var result = new Result { Out = read.Result, Code = p.ExitCode };
            foreach (string line in result.Out.Split('\n')) if (line.Trim().Length > 0) result.Lines.Add(line.Trim());
            return result;
        }
    }

    internal static Result Run(params string[] args) { return Run(null, args); }

    // The window: what it posts to the page comes back one JSON line at a time.
    internal sealed class Window : IDisposable
    {
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly List<Dictionary<string, object>> seen = new List<Dictionary<string, object>>();
        private int nextId = 1;

        internal Window(Dictionary<string, string> env, params string[] args)
        {
            process = Start(env, args);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        internal void Send(Dictionary<string, object> message) { process.StandardInput.WriteLine(Js.Serializer.Serialize(message)); process.StandardInput.Flush(); }

        internal void Send(string action) { Send(new Dictionary<string, object> { { "action", action } }); }

        // The next message of this type (and id) the program posts to the page; others wait their turn.
        internal Dictionary<string, object> Next(string type, object id = null, int timeout = 30000)
        {
            Predicate<Dictionary<string, object>> match = m => Js.Str(m, "type") == type && (id == null || Equals(m["id"], id));
            var found = seen.Find(match);
            if (found != null) { seen.Remove(found); return found; }
            string line;
            while (lines.TryTake(out line, timeout))
            {
                var message = Js.Serializer.Deserialize<Dictionary<string, object>>(line);
                if (match(message)) return message;
                seen.Add(message);
            }
            throw new TimeoutException("no " + type + " message");
        }

        internal Dictionary<string, object> Api(string call, Dictionary<string, object> args = null)
        {
            int id = nextId++;
            Send(new Dictionary<string, object> { { "action", "api" }, { "id", id }, { "call", call }, { "args", args ?? new Dictionary<string, object>() } });
            return Next("api", id);
        }

        internal int Close()
        {
            Send("close");
            if (!process.WaitForExit(30000)) process.Kill();
            return process.ExitCode;
        }

        public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
    }

    internal static Dictionary<string, object> Data(Dictionary<string, object> reply) { return Js.Dict(reply, "data"); }
    internal static string Error(Dictionary<string, object> reply) { return Js.Str(Js.Dict(reply, "error"), "code"); }
}
