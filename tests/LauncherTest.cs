using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PvzAutoPrint.Launcher.Tests
{
    /// <summary>
    /// Each test gets an install laid out by stubs/install.sh in a temp folder of its own, and runs
    /// the built PVZLauncher.exe there under Mono as the README's start command does, with HOME and
    /// TMPDIR in that folder too. The tests run under xvfb-run, so the launcher has a display.
    /// </summary>
    public abstract class LauncherTest : IDisposable
    {
        private static readonly string Stubs = FindStubs();

        protected readonly string Root = Path.Combine(Path.GetTempPath(), "pvz-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        private readonly StringBuilder stderr = new StringBuilder();
        // Kept to the end of the test: their pipes stay open for the processes they started.
        private readonly List<Process> started = new List<Process>();

        protected LauncherTest()
        {
            Directory.CreateDirectory(Home);
            using (Process installer = Process.Start(new ProcessStartInfo("sh",
                Quote(Path.Combine(Stubs, "install.sh")) + " " + Quote(Install) + " " +
                Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PVZLauncher.exe"))) { UseShellExecute = false }))
            {
                installer.WaitForExit();
                Assert.Equal(0, installer.ExitCode);
            }
        }

        protected string Install => Path.Combine(Root, "install");

        protected string Home => Path.Combine(Root, "home");

        protected string LauncherLog => ReadOrEmpty(Path.Combine(Install, "logs", "launcher.log"));

        protected string DesktopLog => ReadOrEmpty(Path.Combine(Install, "logs", "desktop.log"));

        /// <summary>What the launcher and the processes it started wrote to standard error.</summary>
        protected string Stderr
        {
            get { lock (stderr) { return stderr.ToString(); } }
        }

        protected Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "PVZLauncher.exe " + string.Join(" ", args.Select(Quote)))
            {
                WorkingDirectory = Install,
                UseShellExecute = false,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Stubs, "bin", "kernel32.so");
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "bin");
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["TMPDIR"] = Root;
            foreach (KeyValuePair<string, string> variable in Variables)
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            Process process = Process.Start(info);
            started.Add(process);
            // Read as it comes: processes the launcher starts keep the pipe open after it ends.
            process.ErrorDataReceived += (sender, e) => { lock (stderr) { stderr.AppendLine(e.Data); } };
            process.BeginErrorReadLine();
            return process;
        }

        protected int Run(params string[] args)
        {
            Process process = Start(args);
            Assert.True(process.WaitForExit(60000), "the launcher did not end");
            return process.ExitCode;
        }

        /// <summary>
        /// Runs a start that fails: its ERROR line is in the log and it waits in its error box,
        /// which is answered; returns the line.
        /// </summary>
        protected string ErrorBox(params string[] args)
        {
            Assert.Equal(1, AnswerMessageBox(Start(args)));
            return LauncherLog.Split('\n').First(line => line.Contains(" ERROR "));
        }

        /// <summary>
        /// Waits, through xdotool on the display, until the launcher shows a message box (titled
        /// "... PVZ AutoPrint"), then answers it as a user does with Enter, which takes its default
        /// button; returns the exit code.
        /// </summary>
        protected static int AnswerMessageBox(Process process)
        {
            Assert.Equal(0, Xdotool("search --sync --onlyvisible --name \"PVZ AutoPrint$\""));
            Assert.False(process.HasExited, "the launcher ended without waiting in its message box");
            for (var clock = Stopwatch.StartNew(); !process.WaitForExit(500);)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "the message box was not answered");
                Xdotool("key Return");
            }
            return process.ExitCode;
        }

        private static int Xdotool(string arguments)
        {
            using (Process xdotool = Process.Start(new ProcessStartInfo("timeout", "60 xdotool " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            }))
            {
                xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return xdotool.ExitCode;
            }
        }

        /// <summary>Starts the agent stand-in through /agent and returns its process id.</summary>
        protected int StartAgent()
        {
            Assert.Equal(0, Run("/agent"));
            WaitFor(AgentListens, "the agent listening on 127.0.0.1:17373");
            return int.Parse(File.ReadAllText(Path.Combine(Install, "logs", "agent.pid")).Trim());
        }

        protected static bool AgentListens()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 17373))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        protected static void StopProcess(int id)
        {
            try { Process.GetProcessById(id).Kill(); }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }

        protected static void WaitFor(Func<bool> condition, string what)
        {
            for (var clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "timed out waiting for " + what);
            }
        }

        protected static string ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllText(path) : string.Empty;

        public void Dispose()
        {
            started.ForEach(process => process.Dispose());
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }

        private static string Quote(string value) => "\"" + value + "\"";

        private static string FindStubs()
        {
            for (var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
            {
                string stubs = Path.Combine(directory.FullName, "stubs");
                if (File.Exists(Path.Combine(stubs, "install.sh")))
                {
                    return stubs;
                }
            }
            throw new DirectoryNotFoundException("stubs/install.sh is not above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
