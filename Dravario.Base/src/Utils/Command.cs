/*
 * Runs an external program, captures its standard output and error as text, and returns them with
 * the exit code. The synchronous Run overloads block on RunAsync. The overloads without an
 * environment use a snapshot of this process's variables, taken once when the type is initialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;


namespace Dravario.Base.Utils
{
    public static class Command
    {
        static readonly Dictionary<string,string> _environment;

        /// <summary>
        /// Copies only string keys with non-null string values; variables changed later in this
        /// process are not seen by the default overloads.
        /// </summary>
        static Command()
        {
            var env = Environment.GetEnvironmentVariables();
            var dict = new Dictionary<string, string>();
            foreach (var k in env.Keys)
            {
                if (k is null) continue;
                var val = env[k];
                if (val is null) continue;
                if (k is not string sk || val is not string sv) continue;
                dict[sk] = sv;
            }
            _environment = dict;
        }

        public static CommandResult Run(string command, params string[] arguments)
        {
            return Run(_environment, command, arguments);
        }

        /// <summary>
        /// Blocks the calling thread until the child exits; Task.Wait rethrows a failure wrapped in
        /// AggregateException.
        /// </summary>
        public static CommandResult Run(IReadOnlyDictionary<string,string> environment, string command, params string[] arguments)
        {
            using var task = RunAsync(environment, command, arguments);
            task.Wait();
            return task.Result;
        }

        public static async Task<CommandResult> RunAsync(string command, params string[] arguments)
        {
            return await RunAsync(_environment, command, arguments);
        }

        public static async Task<CommandResult> RunAsync(IReadOnlyDictionary<string,string> environment, string command, params string[] arguments)
        {
            var si = new ProcessStartInfo() {
                FileName = command,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            
            // ArgumentList passes each argument as its own item, so spaces or quotes in an
            // argument need no escaping.
            foreach (var arg in arguments) 
                si.ArgumentList.Add(arg);

            {
                // ProcessStartInfo.Environment starts as a copy of the current process
                // environment. Entries here add to or overwrite it, and nothing is removed.
                var env = si.Environment;
                foreach (var kv in environment)
                    env[kv.Key] = kv.Value;
            }

            using var process = new Process() { StartInfo = si };
            
            var sbOut = new StringBuilder();
            // Each received line is appended with a line terminator, so StdOut ends with a newline
            // whenever any output arrived.
            process.OutputDataReceived += (object o, DataReceivedEventArgs e) => { if (e.Data != null) sbOut.AppendLine(e.Data); };

            var sbErr = new StringBuilder();
            process.ErrorDataReceived += (object o, DataReceivedEventArgs e) => { if (e.Data != null) sbErr.AppendLine(e.Data); };

            if (process.Start())
            {
                // Nothing is written to the child, so its input ends at once.
                process.StandardInput.Close();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waits for the exit and for the end of both redirected streams.
                await process.WaitForExitAsync();
            }

            return new CommandResult(process.ExitCode, sbOut.ToString(), sbErr.ToString());
        }
    }

    public readonly struct CommandResult
    {
        public readonly int ExitCode;
        public readonly string StdOut;
        public readonly string StdErr;

        public CommandResult(int exitCode, string stdout, string stderr)
        {
            ExitCode = exitCode;
            StdOut = stdout;
            StdErr = stderr;
        }
    }
}
