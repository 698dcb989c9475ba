/*
 * Runs PELTAVAN-Launcher.exe under mono as a child process, the way its users start it. Every
 * start shares one Mono registry folder, prepared once by a stub script, and one TMPDIR, and
 * copies the launcher's stderr lines into the shared Errors list. Run waits for a command to exit
 * and splits its standard output into trimmed lines. Window keeps the process running, writes JSON
 * lines to its standard input, and matches the JSON lines it prints by type and id. The remaining
 * helpers pick free ports and build argument dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Starts the built launcher as its users do, under Mono, with a QA profile in a temporary folder.
internal static class Launcher
{
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELTAVAN-Launcher.exe");
    /// <summary>
    /// The stubs folder, five levels above the test output folder.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
    /// <summary>
    /// Static fields initialise in text order, so Stubs is already set when MachineRegistry runs
    /// the script.
    /// </summary>
    internal static readonly string Registry = MachineRegistry();

    private static string MachineRegistry()
    {
        string dir = Temp();
        // Runs the machine-guid script with MONO_REGISTRY_PATH set to a new folder, and Start
        // gives every launcher that same folder.
        var info = new ProcessStartInfo("sh", "\"" + Path.Combine(Stubs, "registry/machine-guid.sh") + "\"") { UseShellExecute = false };
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = dir;
        using (var p = Process.Start(info)) p.WaitForExit();
        return dir;
    }

    // The launcher's own temporary folder: it never runs from there, wherever the build lies.
    private static readonly string TempRoot = Temp();
    internal static readonly List<string> Errors = new List<string>();

    internal static string Temp()
    {
        // Eight hex characters of a new Guid keep the folders of different tests apart.
        string dir = Path.Combine(Path.GetTempPath(), "peltavan-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal sealed class Result { internal int Code; internal string Out; internal List<string> Lines = new List<string>(); }

    private static Process Start(Dictionary<string, string> env, string[] args)
    {
        // Each argument is wrapped in double quotes so values with spaces survive.
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
        info.EnvironmentVariables["TMPDIR"] = TempRoot;
        if (env != null) foreach (var pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
        var p = Process.Start(info);
        // Stderr is read asynchronously into Errors, so a chatty launcher cannot fill the pipe,
        // and Window timeouts can print these lines.
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Errors) Errors.Add(e.Data); };
        p.BeginErrorReadLine();
        return p;
    }

    internal static Result Run(Dictionary<string, string> env, params string[] args)
    {
        using (var p = Start(env, args))
        {
            // Stdout is read on its own task before the wait, so a full pipe cannot stall the
            // exit; after 90 seconds the process is killed and the test fails with
            // TimeoutException.
            var read = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(90000)) { p.Kill(); throw new TimeoutException("the launcher did not exit"); }
            var result = new Result { Out = read.Result, Code = p.ExitCode };
            // Blank lines are dropped and the rest trimmed, so Lines[0] is the first line printed.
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

        private readonly string[] args;

        internal Window(Dictionary<string, string> env, params string[] args)
        {
            this.args = args;
            process = Start(env, args);
            // A background thread moves every stdout line into the blocking queue and ends when
            // the process closes its output.
            new Thread(() => { string line; while ((line = process.StandardOutput.ReadLine()) != null) lines.Add(line); }) { IsBackground = true }.Start();
        }

        internal void Send(Dictionary<string, object> message) { process.StandardInput.WriteLine(Js.Serializer.Serialize(message)); process.StandardInput.Flush(); }

        internal void Send(string action) { Send(new Dictionary<string, object> { { "action", action } }); }

        // The next message of this type (and id) the program posts to the page; others wait their turn.
        internal Dictionary<string, object> Next(string type, object id = null, int timeout = 30000)
        {
            // Messages read while looking for another type or id are kept in seen, and later calls
            // take them from there first, so answers may arrive in any order.
            Predicate<Dictionary<string, object>> match = m => Js.Str(m, "type") == type && (id == null || Equals(m["id"], id));
            var found = seen.Find(match);
            if (found != null) { seen.Remove(found); return found; }
            string line;
            // Each wait for a line may use the whole timeout, so the total can run longer while
            // unrelated lines keep arriving.
            while (lines.TryTake(out line, timeout))
            {
                var message = Js.Serializer.Deserialize<Dictionary<string, object>>(line);
                if (match(message)) return message;
                seen.Add(message);
            }
            // On timeout the error gathers whether the process exited, the number of set-aside
            // messages, the stderr lines and, when --profile was given, the profile's
            // shell-trace.log.
            int at = Array.IndexOf(args, "--profile");
            string trace = at < 0 ? "" : Path.Combine(args[at + 1], "shell-trace.log");
            lock (Errors) throw new TimeoutException("no " + type + " message; exited=" + process.HasExited + " seen=" + seen.Count + " " + string.Join("\n", Errors)
                + (File.Exists(trace) ? File.ReadAllText(trace) : ""));
        }

        internal Dictionary<string, object> Api(string call, Dictionary<string, object> args = null)
        {
            // Ids start at 1 and rise within each window, so replies to separate calls are not
            // confused.
            int id = nextId++;
            Send(new Dictionary<string, object> { { "action", "api" }, { "id", id }, { "call", call }, { "args", args ?? new Dictionary<string, object>() } });
            return Next("api", id);
        }

        internal int Close()
        {
            Send("close");
            // Asks the page to close and allows 30 seconds before killing the process.
            if (!process.WaitForExit(30000)) process.Kill();
            return process.ExitCode;
        }

        public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
    }

    internal static int FreePort()
    {
        // Port 0 lets the system choose a free port; the listener stops at once, so the port is
        // only likely to be free when the caller binds it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    internal static Dictionary<string, object> Args(params object[] pairs)
    {
        var d = new Dictionary<string, object>();
        // Pairs of key and value; a lone last element is ignored.
        for (int i = 0; i + 1 < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
        return d;
    }

    /// <summary>
    /// Data and Error read a reply's data object and its error code.
    /// </summary>
    internal static Dictionary<string, object> Data(Dictionary<string, object> reply) { return Js.Dict(reply, "data"); }
    internal static string Error(Dictionary<string, object> reply) { return Js.Str(Js.Dict(reply, "error"), "code"); }
}
