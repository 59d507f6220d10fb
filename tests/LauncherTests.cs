/*
 * Drives the launcher end to end through the base class helpers: Run for starts that exit on their
 * own, ErrorBox for starts that fail into an error box, AnswerMessageBox for confirmations and
 * StartAgent for the print agent. Each test gets a fresh install from the base constructor, so
 * deleting or adding files here never carries over to the next test. The checks read launcher.log,
 * desktop.log, the collected stderr, the install tree and the per-user registry that the launcher
 * writes to.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace PvzAutoPrint.Launcher.Tests
{
    public class LauncherTests : LauncherTest
    {
        [Fact]
        public void HealthcheckPassesOnWholeInstall()
        {
            Assert.Equal(0, Run("/healthcheck"));
        }

        /// <summary>
        /// Rows with a file name delete that file from the fresh install, and rows with null keep
        /// the install whole and pass an argument the launcher refuses; the expected text is the
        /// exception type name followed by its message, as it appears in the ERROR line.
        /// </summary>
        [Theory]
        [InlineData("VERSION", "/healthcheck", "FileNotFoundException: Установка повреждена: отсутствует VERSION.")]
        [InlineData("scripts/agent-windows.ps1", "/agent", "FileNotFoundException: Не найден рабочий модуль печати.")]
        [InlineData(null, "/bogus", "InvalidOperationException: Неизвестный параметр запуска: /bogus")]
        [InlineData(null, "/applyUpdate", "InvalidOperationException: Не указана папка обновляемого приложения.")]
        public void FailureIsLoggedThenShownInErrorBox(string missingFile, string argument, string error)
        {
            if (missingFile != null)
            {
                File.Delete(Path.Combine(Install, missingFile));
            }
            Assert.Contains(error, ErrorBox(argument));
        }

        [Fact]
        public void DesktopStartRemovesLegacyLaunchersAndStartsDesktopScript()
        {
            // Written before the start with throwaway content, so the assert after the run shows
            // that the launcher itself deleted all three files.
            string[] legacyFiles = { "start-pvz.bat", "start-pvz-desktop.vbs", Path.Combine("scripts", "start-agent.ps1") };
            foreach (string file in legacyFiles)
            {
                File.WriteAllText(Path.Combine(Install, file), "old");
            }

            Assert.Equal(0, Run());

            Assert.All(legacyFiles, file => Assert.False(File.Exists(Path.Combine(Install, file)), file));
            Assert.Contains("Desktop started with native launcher.", LauncherLog);
            string script = Path.Combine(Install, "scripts", "pvz-desktop-wpf.ps1");
            // The desktop script writes its line on its own after the launcher exits, so this is
            // polled rather than asserted; the line names the script path and the Install folder
            // as its working directory.
            WaitFor(() => DesktopLog.Contains("desktop started: " + script + " in " + Install), "the desktop script");
        }

        [Fact]
        public void AgentStartsListening()
        {
            int agent = StartAgent();
            // The agent listens on the fixed port 17373, so it is killed right away to keep that
            // port free for later tests.
            StopProcess(agent);
            Assert.Contains("Print agent started with native launcher.", LauncherLog);
        }

        [Fact]
        public void CreateShortcutsWritesDesktopShortcutThenFailsOnStartMenuOfThisHost()
        {
            // Mono answers "" for the Start-menu folder, and Directory.CreateDirectory("") throws.
            Assert.Contains("ArgumentException", ErrorBox("/createShortcuts"));

            // The desktop shortcut is written before the Start-menu step throws, so it exists even
            // though the run ends in the error box; its content is read as Key=Value lines.
            string shortcut = File.ReadAllText(Path.Combine(Home, "Desktop", "PVZ AutoPrint.lnk"));
            Assert.Contains("Target=" + Path.Combine(Install, "PVZLauncher.exe") + "\n", shortcut);
            // The working directory is expected with a trailing slash, unlike the Target path.
            Assert.Contains("WorkingDirectory=" + Install + "/\n", shortcut);
            Assert.Contains("Description=Запуск PVZ AutoPrint\n", shortcut);
        }

        [Fact]
        public void UninstallAsksFirstAndKeepsEverythingOnDefaultNo()
        {
            string[] files = Directory.GetFiles(Install, "*", SearchOption.AllDirectories);

            // Enter takes the box's default button, which is No here; exit code 0 together with
            // the unchanged file list shows that nothing was removed.
            Assert.Equal(0, AnswerMessageBox(Start("/uninstall")));

            Assert.Equal(files, Directory.GetFiles(Install, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void SilentUninstallStopsAgentAndRemovesRegistrationShortcutsAndFiles()
        {
            const string Windows = "Software\\Microsoft\\Windows\\CurrentVersion\\";
            string[] uninstallKeys =
            {
                Windows + "Uninstall\\PVZAutoPrint",
                Windows + "Uninstall\\{8D5A0D8A-A8E7-4D92-9D51-2C49F70B6F5E}_is1"
            };
            // Mono keeps the registry under $HOME/.mono/registry and reads HOME once per process;
            // the launcher runs with HOME set to Home, so this process is pointed at the same store.
            typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler")
                .GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.Combine(Home, ".mono", "registry"));
            // Seeds each kind of item the silent uninstall must clear: the Run entry, both
            // uninstall keys, the desktop shortcut, and config files including an empty backups
            // folder.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Windows + "Run"))
            {
                run.SetValue("PVZ AutoPrint", "PVZLauncher.exe");
            }
            foreach (string key in uninstallKeys)
            {
                using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(key))
                {
                    uninstall.SetValue("DisplayName", "PVZ AutoPrint");
                }
            }
            string shortcut = Path.Combine(Home, "Desktop", "PVZ AutoPrint.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            File.WriteAllText(shortcut, string.Empty);
            Directory.CreateDirectory(Path.Combine(Install, "config", "backups"));
            File.WriteAllText(Path.Combine(Install, "config", "desktop-settings.json"), "{}");
            // The agent runs so that the uninstall has to stop it; the finally block kills it in
            // any case if an assert fails first.
            int agent = StartAgent();
            try
            {
                Assert.Equal(0, Run("/uninstall", "/silent"));

                Assert.False(AgentListens(), "the agent still listens");
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Windows + "Run"))
                {
                    Assert.Null(run.GetValue("PVZ AutoPrint"));
                }
                Assert.All(uninstallKeys, key => Assert.Null(Registry.CurrentUser.OpenSubKey(key)));
                Assert.False(File.Exists(shortcut));
                // Only the running launcher and its log are left; paths are made relative to
                // Install and sorted ordinally so the order is fixed.
                Assert.Equal(
                    new[] { "PVZLauncher.exe", Path.Combine("logs", "launcher.log") },
                    Directory.GetFiles(Install, "*", SearchOption.AllDirectories).Select(file => file.Substring(Install.Length + 1)).OrderBy(file => file, StringComparer.Ordinal));
                Assert.Equal(new[] { "logs" }, Directory.GetDirectories(Install).Select(Path.GetFileName));
                Assert.Contains("Uninstall completed; launcher removal scheduled.", LauncherLog);
                // The trailing newline makes the second check match only the folder itself, since
                // Install followed by newline cannot match the line that ends in /PVZLauncher.exe;
                // the check is polled because stderr is read asynchronously.
                WaitFor(() => Stderr.Contains("queued for removal at reboot: " + Path.Combine(Install, "PVZLauncher.exe") + "\n") &&
                    Stderr.Contains("queued for removal at reboot: " + Install + "\n"), "the launcher and its folder queued for removal");
            }
            finally
            {
                StopProcess(agent);
            }
        }
    }
}
