/*
 * Starts, updates and uninstalls a desktop app built from PowerShell scripts, choosing the action
 * from the first command-line argument. A plain start checks the install and then runs the desktop
 * script in a hidden Windows PowerShell. If config\pending-update.json exists, the launcher
 * instead copies itself to a temp folder and runs that copy with /applyUpdate. The copy has
 * NativeUpdater unpack the archive over the install, restarts the installed launcher, and queues
 * its own temp folder for deletion at reboot. Uninstall stops the listener, clears registry
 * entries and shortcuts, deletes files, and leaves the running exe and the folder to be deleted at
 * reboot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PvzAutoPrint.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// Used as the message-box caption and as the value name under the per-user Run key that
        /// uninstall removes.
        /// </summary>
        private const string ProductName = "PVZ AutoPrint";
        /// <summary>
        /// Win32 MOVEFILE_DELAY_UNTIL_REBOOT. With a null new name, MoveFileEx queues the path for
        /// deletion at the next restart, and a directory is removed then only if it is empty.
        /// </summary>
        private const int MoveFileDelayUntilReboot = 0x00000004;

        /// <summary>
        /// The return value is not checked at any call site, so a failed scheduling request goes
        /// unnoticed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // A null or empty argument list gives an empty command, which falls through to the
                // normal desktop start.
                string command = args != null && args.Length > 0 ? args[0] : string.Empty;
                if (string.Equals(command, "/agent", StringComparison.OrdinalIgnoreCase))
                {
                    // The agent runs from the folder this exe lives in; no files are validated
                    // beyond the agent script itself.
                    return LaunchPowerShellAgent(AppDomain.CurrentDomain.BaseDirectory);
                }
                if (string.Equals(command, "/applyUpdate", StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 2)
                    {
                        throw new InvalidOperationException("Не указана папка обновляемого приложения.");
                    }
                    // The folder argument is the install being updated, not this exe's folder,
                    // because this process is the temporary copy.
                    return ApplyUpdate(Path.GetFullPath(args[1]), true);
                }
                if (string.Equals(command, "/applyUpdateNoRestart", StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 2)
                    {
                        throw new InvalidOperationException("Не указана папка обновляемого приложения.");
                    }
                    return ApplyUpdate(Path.GetFullPath(args[1]), false);
                }
                if (string.Equals(command, "/uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    // /silent may appear at any position after /uninstall and is matched
                    // case-insensitively.
                    bool silent = args.Any(value => string.Equals(value, "/silent", StringComparison.OrdinalIgnoreCase));
                    return Uninstall(AppDomain.CurrentDomain.BaseDirectory, silent);
                }
                if (string.Equals(command, "/healthcheck", StringComparison.OrdinalIgnoreCase))
                {
                    ValidateApplicationFiles(AppDomain.CurrentDomain.BaseDirectory);
                    return 0;
                }
                if (string.Equals(command, "/createShortcuts", StringComparison.OrdinalIgnoreCase))
                {
                    string installDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                    ValidateApplicationFiles(installDirectory);
                    NativeIntegration.CreateShortcuts(installDirectory);
                    return 0;
                }
                // Any other non-blank first argument is rejected rather than ignored, so a typo
                // never silently starts the desktop.
                if (!string.IsNullOrWhiteSpace(command))
                {
                    throw new InvalidOperationException("Неизвестный параметр запуска: " + command);
                }

                return LaunchDesktop(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch (Exception ex)
            {
                // Every failure in any mode ends here: it is logged, shown to the user with its
                // message, and the exit code becomes 1.
                LauncherLog.Write("ERROR " + ex);
                MessageBox.Show(
                    "Не удалось запустить PVZ AutoPrint.\r\n\r\n" + ex.Message,
                    ProductName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }

        private static int LaunchDesktop(string installDirectory)
        {
            // Trimming trailing separators matters because this path is later wrapped in quotes on
            // a command line, where a trailing backslash right before the closing quote would be
            // read as an escaped quote.
            installDirectory = NormalizeDirectoryPath(installDirectory);
            ValidateApplicationFiles(installDirectory);
            // Runs on every desktop start; files that are already gone are skipped silently.
            RemoveLegacyLaunchers(installDirectory);

            string pendingUpdatePath = Path.Combine(installDirectory, "config", "pending-update.json");
            // While metadata is pending, the desktop is not started here; the updater copy
            // restarts the launcher after applying it, and that second start finds no metadata.
            if (File.Exists(pendingUpdatePath))
            {
                // A unique temp folder per run, so the installed PVZLauncher.exe is not in use and
                // can be overwritten while the copy runs.
                string copyDirectory = Path.Combine(Path.GetTempPath(), "PVZAutoPrintUpdater", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(copyDirectory);
                string updaterPath = Path.Combine(copyDirectory, "PVZLauncher.exe");
                File.Copy(Application.ExecutablePath, updaterPath, true);

                var updateInfo = new ProcessStartInfo();
                updateInfo.FileName = updaterPath;
                // Only the exact value "1" selects the no-restart mode; any other value, or none,
                // restarts after the update.
                bool noRestart = string.Equals(
                    Environment.GetEnvironmentVariable("PVZ_LAUNCHER_UPDATE_NO_RESTART"),
                    "1",
                    StringComparison.Ordinal);
                updateInfo.Arguments = (noRestart ? "/applyUpdateNoRestart \"" : "/applyUpdate \"") + installDirectory + "\"";
                updateInfo.WorkingDirectory = copyDirectory;
                updateInfo.UseShellExecute = false;
                updateInfo.CreateNoWindow = true;
                Process.Start(updateInfo);
                // Returns at once, so this process exits and releases the installed exe while the
                // copy waits in ApplyUpdate.
                return 0;
            }

            string appScript = Path.Combine(installDirectory, "scripts", "pvz-desktop-wpf.ps1");
            // -STA runs the script in a single-threaded apartment, which WPF windows require; the
            // script path is appended in quotes.
            const string appArguments = "-NoLogo -NoProfile -STA -ExecutionPolicy RemoteSigned -File";

            ProcessStartInfo startInfo = CreatePowerShellStartInfo(
                installDirectory,
                appArguments + " \"" + appScript + "\"");
            Process.Start(startInfo);
            LauncherLog.Write("Desktop started with native launcher.");
            return 0;
        }

        /// <summary>
        /// Example: "C:\App\\" becomes "C:\App". A root such as "C:\" is left as is, because the
        /// loop stops once the length equals the root length.
        /// </summary>
        private static string NormalizeDirectoryPath(string path)
        {
            string normalized = Path.GetFullPath(path);
            string root = Path.GetPathRoot(normalized);
            while (normalized.Length > root.Length &&
                (normalized.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                 normalized.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)))
            {
                normalized = normalized.Substring(0, normalized.Length - 1);
            }
            return normalized;
        }

        private static int LaunchPowerShellAgent(string installDirectory)
        {
            installDirectory = Path.GetFullPath(installDirectory);
            string agentScript = Path.Combine(installDirectory, "scripts", "agent-windows.ps1");
            // Unlike the desktop start, the agent mode does not call ValidateApplicationFiles and
            // only requires its own script.
            if (!File.Exists(agentScript))
            {
                throw new FileNotFoundException("Не найден рабочий модуль печати.", agentScript);
            }

            var startInfo = CreatePowerShellStartInfo(
                installDirectory,
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File \"" + agentScript + "\"");
            Process.Start(startInfo);
            LauncherLog.Write("Print agent started with native launcher.");
            return 0;
        }

        /// <summary>
        /// Builds a hidden, non-shell start for the Windows PowerShell under the system folder;
        /// both launch modes share it and only their arguments differ.
        /// </summary>
        private static ProcessStartInfo CreatePowerShellStartInfo(string workingDirectory, string arguments)
        {
            string powerShellExe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe");
            // Throws before anything starts, so Main reports a missing PowerShell instead of a
            // failed Process.Start.
            if (!File.Exists(powerShellExe))
            {
                throw new FileNotFoundException("Windows PowerShell не найден.", powerShellExe);
            }

            return new ProcessStartInfo
            {
                FileName = powerShellExe,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        /// <summary>
        /// Throws on the first missing file, naming it by its relative path. The same four files
        /// are required by the healthcheck, shortcut creation, the desktop start and uninstall.
        /// </summary>
        private static void ValidateApplicationFiles(string installDirectory)
        {
            string[] relativeFiles = new[]
            {
                "PVZLauncher.exe",
                "VERSION",
                Path.Combine("scripts", "pvz-desktop-wpf.ps1"),
                Path.Combine("scripts", "agent-windows.ps1")
            };
            foreach (string relativeFile in relativeFiles)
            {
                string fullPath = Path.Combine(installDirectory, relativeFile);
                if (!File.Exists(fullPath))
                {
                    throw new FileNotFoundException("Установка повреждена: отсутствует " + relativeFile + ".", fullPath);
                }
            }
        }

        /// <summary>
        /// Runs inside the temporary copy. The 500 ms pause gives the launcher that started it,
        /// which returns right after Process.Start, time to exit before its exe is replaced.
        /// </summary>
        private static int ApplyUpdate(string installDirectory, bool restart)
        {
            Thread.Sleep(500);
            try
            {
                // Exceptions from Apply propagate to Main, which logs them and shows an error box;
                // the restart is then skipped.
                NativeUpdater.Apply(installDirectory);
                if (restart)
                {
                    // Shell execute starts the freshly copied installed launcher as a separate
                    // process, which then goes through LaunchDesktop again.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(installDirectory, "PVZLauncher.exe"),
                        WorkingDirectory = installDirectory,
                        UseShellExecute = true
                    });
                    LauncherLog.Write("Pending update applied and application restarted.");
                }
                else
                {
                    LauncherLog.Write("Pending update applied without restart.");
                }
                return 0;
            }
            finally
            {
                // The temp copy schedules its own cleanup whether the update succeeded or threw.
                ScheduleTemporarySelfRemoval();
            }
        }

        /// <summary>
        /// Queues this temp copy's exe, its log, its logs folder and then its folder for deletion
        /// at reboot. The order matters because a directory is only removed at restart if it is
        /// empty. All errors are swallowed, since cleanup must not mask the update result.
        /// </summary>
        private static void ScheduleTemporarySelfRemoval()
        {
            try
            {
                string currentExe = Application.ExecutablePath;
                string currentDirectory = Path.GetDirectoryName(currentExe);
                MoveFileEx(currentExe, null, MoveFileDelayUntilReboot);
                // LauncherLog writes under the exe's base directory, so the temp copy has its own
                // logs folder that must go before the folder itself.
                if (!string.IsNullOrWhiteSpace(currentDirectory))
                {
                    // This copy's own log goes first, so the folder is empty when its turn comes.
                    MoveFileEx(Path.Combine(currentDirectory, "logs", "launcher.log"), null, MoveFileDelayUntilReboot);
                    MoveFileEx(Path.Combine(currentDirectory, "logs"), null, MoveFileDelayUntilReboot);
                    MoveFileEx(currentDirectory, null, MoveFileDelayUntilReboot);
                }
            }
            catch
            {
            }
        }

        private static int Uninstall(string installDirectory, bool silent)
        {
            // Only the primary separator is trimmed here, so the path handed to MoveFileEx below
            // has no trailing backslash.
            installDirectory = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
            // Refuses to uninstall from a folder that does not look like an install, so a stray
            // copy of the exe cannot wipe an unrelated directory.
            ValidateApplicationFiles(installDirectory);

            if (!silent)
            {
                // The default button is the second one, No, so pressing Enter cancels the
                // uninstall.
                DialogResult result = MessageBox.Show(
                    "Удалить PVZ AutoPrint с этого компьютера?\r\n\r\n" +
                    "Будут удалены настройки и локальные журналы программы.",
                    "Удаление PVZ AutoPrint",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (result != DialogResult.Yes)
                {
                    return 0;
                }
            }

            // The listener is stopped before files are deleted, so the files it holds open can be
            // removed.
            StopListenerProcesses(17373);
            RemoveRegistrationAndShortcuts();

            string currentExe = Path.GetFullPath(Application.ExecutablePath);
            // Every file except the running exe is deleted; files that fail to delete are skipped
            // and keep their folders from being removed.
            foreach (string file in Directory.GetFiles(installDirectory, "*", SearchOption.AllDirectories))
            {
                if (!string.Equals(Path.GetFullPath(file), currentExe, StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteFile(file);
                }
            }
            // Sorting by path length puts deeper folders first. For example "C:\App\scripts\lib"
            // is tried before "C:\App\scripts", so parents are empty when their turn comes.
            foreach (string directory in Directory.GetDirectories(installDirectory, "*", SearchOption.AllDirectories)
                .OrderByDescending(value => value.Length))
            {
                TryDeleteEmptyDirectory(directory);
            }

            // The running launcher and the install folder are queued for removal at reboot, since
            // neither can be deleted while the launcher runs. The log is written first and queued
            // before the folder, which is then empty at reboot.
            LauncherLog.Write("Uninstall completed; launcher removal scheduled.");
            MoveFileEx(Path.Combine(installDirectory, "logs", "launcher.log"), null, MoveFileDelayUntilReboot);
            MoveFileEx(Path.Combine(installDirectory, "logs"), null, MoveFileDelayUntilReboot);
            MoveFileEx(currentExe, null, MoveFileDelayUntilReboot);
            MoveFileEx(installDirectory, null, MoveFileDelayUntilReboot);

            if (!silent)
            {
                MessageBox.Show(
                    "PVZ AutoPrint удалён. Оставшийся launcher будет окончательно удалён после перезагрузки Windows.",
                    ProductName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            return 0;
        }

        /// <summary>
        /// Each step ignores missing items: DeleteValue and DeleteSubKeyTree are called with
        /// throwOnMissing false. Registry errors are logged as warnings and do not stop the
        /// shortcut removal.
        /// </summary>
        private static void RemoveRegistrationAndShortcuts()
        {
            try
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Run",
                    true))
                {
                    if (run != null)
                    {
                        run.DeleteValue(ProductName, false);
                    }
                }
                Registry.CurrentUser.DeleteSubKeyTree(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PVZAutoPrint",
                    false);
                Registry.CurrentUser.DeleteSubKeyTree(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{8D5A0D8A-A8E7-4D92-9D51-2C49F70B6F5E}_is1",
                    false);
            }
            catch (Exception ex)
            {
                LauncherLog.Write("Registry cleanup warning: " + ex.Message);
            }

            // These names match the shortcuts made by NativeIntegration.CreateShortcuts.
            TryDeleteFile(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "PVZ AutoPrint.lnk"));
            TryDeleteFile(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "PVZ AutoPrint.lnk"));
        }

        /// <summary>
        /// Kills every process that netstat reports as listening on the given TCP port, except this
        /// one. Any failure is logged as a warning, so uninstall continues.
        /// </summary>
        private static void StopListenerProcesses(int port)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netstat.exe"),
                    Arguments = "-ano -p tcp",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    // The output is read to the end before waiting, so a full stdout pipe cannot
                    // block netstat. The wait is capped at 5 seconds.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(5000);
                    foreach (string line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        // Header lines fail the "TCP" test, and remote-side matches are ignored
                        // because only the local address in fields[1] is checked.
                        if (fields.Length < 5 ||
                            !fields[0].Equals("TCP", StringComparison.OrdinalIgnoreCase) ||
                            !fields[1].EndsWith(":" + port.ToString(CultureInfo.InvariantCulture),
                                StringComparison.OrdinalIgnoreCase) ||
                            !fields[3].Equals("LISTENING", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        int pid;
                        // PID 0 and this process's own id are skipped. A failed kill, for instance
                        // when the process already exited, is ignored.
                        if (int.TryParse(fields[4], out pid) && pid > 0 && pid != Process.GetCurrentProcess().Id)
                        {
                            try { Process.GetProcessById(pid).Kill(); }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherLog.Write("Agent stop warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes scripts from the old batch and PowerShell launch style, relative to the install
        /// folder. Each deletion is best effort.
        /// </summary>
        private static void RemoveLegacyLaunchers(string installDirectory)
        {
            string[] legacyFiles =
            {
                "install-pvz.bat",
                "uninstall-pvz.bat",
                "start-pvz.bat",
                "start-pvz-upside-down.bat",
                "start-pvz-desktop.bat",
                "start-pvz-desktop-wpf.bat",
                "start-pvz-desktop.vbs",
                Path.Combine("scripts", "install-pvz.ps1"),
                Path.Combine("scripts", "uninstall-pvz.ps1"),
                Path.Combine("scripts", "apply-pending-update.ps1"),
                Path.Combine("scripts", "pvz-desktop.ps1"),
                Path.Combine("scripts", "list-printers.ps1"),
                Path.Combine("scripts", "start-agent.ps1")
            };
            foreach (string relativePath in legacyFiles)
            {
                TryDeleteFile(Path.Combine(installDirectory, relativePath));
            }
        }

        /// <summary>
        /// Missing files and any delete error are both ignored; callers depend on this to make
        /// best-effort cleanup passes.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only empty directories are removed, so folders still holding undeletable files stay in
        /// place without raising an error.
        /// </summary>
        private static void TryDeleteEmptyDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                {
                    Directory.Delete(path);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Applies a pending update described by config\pending-update.json. It checks that the archive
    /// lives under updates and matches the optional hash, backs up settings, extracts to a temp
    /// folder, finds the payload and copies it over the install. The three top-level folders in the
    /// set below are never written to.
    /// </summary>
    internal static class NativeUpdater
    {
        /// <summary>
        /// Matched case-insensitively against the first segment of each payload path, so user
        /// settings, logs and downloaded archives survive an update.
        /// </summary>
        private static readonly HashSet<string> PreservedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "config",
            "logs",
            "updates"
        };

        public static void Apply(string installDirectory)
        {
            string configDirectory = Path.Combine(installDirectory, "config");
            string pendingUpdatePath = Path.Combine(configDirectory, "pending-update.json");
            // With no metadata there is nothing to do, and the method returns without touching the
            // install.
            if (!File.Exists(pendingUpdatePath))
            {
                return;
            }

            var serializer = new JavaScriptSerializer();
            var metadata = serializer.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(pendingUpdatePath, Encoding.UTF8));
            string zipPath = ReadString(metadata, "zipPath");
            string version = SanitizeVersion(ReadString(metadata, "version"));
            // An absent or null hash gives an empty string, which turns off the hash check below.
            string expectedSha256 = ReadOptionalString(metadata, "sha256").ToLowerInvariant();

            string trustedRoot = Path.GetFullPath(Path.Combine(installDirectory, "updates"))
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            zipPath = Path.GetFullPath(zipPath);
            if (!zipPath.StartsWith(trustedRoot, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(zipPath))
            {
                // An archive refused here is refused on every start, so its metadata is dropped
                // and the next start goes on to the desktop.
                File.Delete(pendingUpdatePath);
                throw new InvalidOperationException("Файл ожидающего обновления находится вне защищённой папки updates.");
            }

            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                string actualSha256 = ComputeSha256(zipPath);
                // The computed hash is lowercase hex and the comparison ignores case, so an
                // uppercase hash in the metadata still matches.
                if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(pendingUpdatePath);
                    throw new InvalidOperationException("SHA-256 ожидающего обновления не совпадает.");
                }
            }

            // Settings are backed up before any file changes, even though the config folder itself
            // is never overwritten.
            BackupSettings(configDirectory, version);

            // A unique temp folder per run; the finally block removes it whether the update
            // succeeded or failed.
            string tempRoot = Path.Combine(Path.GetTempPath(), "PVZAutoPrintNativeUpdate", Guid.NewGuid().ToString("N"));
            string extractRoot = Path.Combine(tempRoot, "extract");
            Directory.CreateDirectory(extractRoot);
            try
            {
                ExtractSafely(zipPath, extractRoot);
                string payloadRoot = FindPayloadRoot(extractRoot);
                CopyPayload(payloadRoot, installDirectory);
                // The metadata and archive are deleted only after every file copied, so a failed
                // extraction or copy leaves pending-update.json, and the next start tries again.
                File.Delete(pendingUpdatePath);
                File.Delete(zipPath);
            }
            catch (Exception ex)
            {
                WriteUpdateError(installDirectory, ex);
                throw;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Makes two copies of desktop-settings.json: a timestamped one named with the sanitized
        /// version, and desktop-settings.last-good.json, which is overwritten every time. Nothing
        /// happens if the settings file does not exist.
        /// </summary>
        private static void BackupSettings(string configDirectory, string version)
        {
            string settingsPath = Path.Combine(configDirectory, "desktop-settings.json");
            if (!File.Exists(settingsPath))
            {
                return;
            }
            string backupDirectory = Path.Combine(configDirectory, "backups");
            Directory.CreateDirectory(backupDirectory);
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            File.Copy(settingsPath,
                Path.Combine(backupDirectory, "desktop-settings-before-update-" + version + "-" + timestamp + ".json"),
                true);
            File.Copy(settingsPath,
                Path.Combine(backupDirectory, "desktop-settings.last-good.json"),
                true);
        }

        /// <summary>
        /// Every entry's resolved path must stay under the destination root. Example: an entry
        /// "../x.txt" resolves outside "...\extract\" and aborts the whole extraction.
        /// </summary>
        private static void ExtractSafely(string zipPath, string destinationRoot)
        {
            string normalizedRoot = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("В обновлении обнаружен небезопасный путь.");
                    }
                    // An entry with an empty Name is a directory entry, so only the folder is
                    // created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // The parent folder is created first because file entries may come without
                        // separate directory entries.
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }

        /// <summary>
        /// Lookup order: the extract root itself, then its only top-level folder if there is
        /// exactly one, then the first descendant in enumeration order that has all three marker
        /// files.
        /// </summary>
        private static string FindPayloadRoot(string extractRoot)
        {
            if (HasPayloadMarkers(extractRoot))
            {
                return extractRoot;
            }
            string[] firstLevel = Directory.GetDirectories(extractRoot);
            if (firstLevel.Length == 1 && HasPayloadMarkers(firstLevel[0]))
            {
                return firstLevel[0];
            }
            foreach (string directory in Directory.GetDirectories(extractRoot, "*", SearchOption.AllDirectories))
            {
                if (HasPayloadMarkers(directory))
                {
                    return directory;
                }
            }
            throw new InvalidOperationException("Обновление не содержит обязательные файлы PVZ AutoPrint.");
        }

        private static bool HasPayloadMarkers(string directory)
        {
            return File.Exists(Path.Combine(directory, "PVZLauncher.exe")) &&
                File.Exists(Path.Combine(directory, "scripts", "agent-windows.ps1")) &&
                File.Exists(Path.Combine(directory, "scripts", "pvz-desktop-wpf.ps1"));
        }

        /// <summary>
        /// Directories are created first, then files are copied over them. Files that exist in the
        /// install but not in the payload are left in place.
        /// </summary>
        private static void CopyPayload(string sourceRoot, string installDirectory)
        {
            foreach (string directory in Directory.GetDirectories(sourceRoot, "*", SearchOption.AllDirectories))
            {
                string relativePath = GetRelativePath(sourceRoot, directory);
                if (!IsPreserved(relativePath))
                {
                    Directory.CreateDirectory(Path.Combine(installDirectory, relativePath));
                }
            }
            foreach (string source in Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                string relativePath = GetRelativePath(sourceRoot, source);
                if (!IsPreserved(relativePath))
                {
                    // The installed PVZLauncher.exe can be replaced here because the running
                    // process is the temp copy.
                    CopyWithRetry(source, Path.Combine(installDirectory, relativePath));
                }
            }
        }

        /// <summary>
        /// Up to 25 tries, 200 ms apart (about 5 seconds in all), for files still locked by exiting
        /// processes. Only IO and access errors are retried; any other exception propagates at
        /// once.
        /// </summary>
        private static void CopyWithRetry(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            Exception lastError = null;
            for (int attempt = 0; attempt < 25; attempt++)
            {
                try
                {
                    File.Copy(source, destination, true);
                    return;
                }
                catch (IOException ex)
                {
                    lastError = ex;
                    Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException ex)
                {
                    lastError = ex;
                    Thread.Sleep(200);
                }
            }
            throw new IOException("Не удалось заменить файл обновления: " + destination, lastError);
        }

        /// <summary>
        /// Assumes path starts with root. Example: root "T\pkg" and path "T\pkg\scripts\a.ps1" give
        /// "scripts\a.ps1".
        /// </summary>
        private static string GetRelativePath(string root, string path)
        {
            return path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Example: "config\x.json" has first segment "config" and is skipped; "scripts\a.ps1" is
        /// copied. An empty path has no segment and is never preserved.
        /// </summary>
        private static bool IsPreserved(string relativePath)
        {
            string firstSegment = relativePath.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return firstSegment != null && PreservedDirectories.Contains(firstSegment);
        }

        private static string ComputeSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                // Produces 64 lowercase hex characters with the dashes from BitConverter removed.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Keeps only letters, digits, '.', '-' and '_' so the version can be part of a backup file
        /// name. Example: "v1.2 (rc)" becomes "v1.2rc"; an empty result becomes "unknown".
        /// </summary>
        private static string SanitizeVersion(string value)
        {
            var builder = new StringBuilder();
            foreach (char character in value ?? string.Empty)
            {
                if (char.IsLetterOrDigit(character) || character == '.' || character == '-' || character == '_')
                {
                    builder.Append(character);
                }
            }
            return builder.Length == 0 ? "unknown" : builder.ToString();
        }

        private static string ReadString(Dictionary<string, object> values, string name)
        {
            object value;
            // Missing, null and whitespace-only values all throw. Non-string JSON values such as
            // numbers are converted with the invariant culture.
            if (!values.TryGetValue(name, out value) || value == null || string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)))
            {
                throw new InvalidOperationException("В описании обновления отсутствует поле " + name + ".");
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        private static string ReadOptionalString(Dictionary<string, object> values, string name)
        {
            object value;
            if (!values.TryGetValue(name, out value) || value == null)
            {
                return string.Empty;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Best effort: any failure while writing the error log is swallowed so the original
        /// exception is the one rethrown.
        /// </summary>
        private static void WriteUpdateError(string installDirectory, Exception ex)
        {
            try
            {
                string logsDirectory = Path.Combine(installDirectory, "logs");
                Directory.CreateDirectory(logsDirectory);
                File.AppendAllText(Path.Combine(logsDirectory, "update-error.log"),
                    "[" + DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + "] native update failed: " + ex.Message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    internal static class NativeIntegration
    {
        /// <summary>
        /// Writes the same shortcut to the desktop and to the Start menu Programs folder, both
        /// pointing at the installed launcher with no arguments; uninstall deletes these names.
        /// </summary>
        public static void CreateShortcuts(string installDirectory)
        {
            string target = Path.Combine(installDirectory, "PVZLauncher.exe");
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            CreateShortcut(Path.Combine(desktopPath, "PVZ AutoPrint.lnk"), target, installDirectory);
            CreateShortcut(Path.Combine(startMenuPath, "PVZ AutoPrint.lnk"), target, installDirectory);
        }

        private static void CreateShortcut(string shortcutPath, string target, string workingDirectory)
        {
            // The target folder is created first because saving a shortcut into a missing folder
            // fails.
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));
            IShellLinkW link = null;
            try
            {
                link = (IShellLinkW)new ShellLink();
                link.SetPath(target);
                link.SetArguments(string.Empty);
                link.SetWorkingDirectory(workingDirectory);
                link.SetDescription("Запуск PVZ AutoPrint");
                link.SetIconLocation(target, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, true);
            }
            finally
            {
                // The COM object is released in all cases, including when a setter or the save
                // throws.
                if (link != null && Marshal.IsComObject(link))
                {
                    Marshal.FinalReleaseComObject(link);
                }
            }
        }
    }

    /// <summary>
    /// Appends timestamped lines to logs\launcher.log under the running exe's base directory, which
    /// for the update copy is its temp folder. The lock serializes writers within one process, and
    /// any error is swallowed so logging never breaks a launch.
    /// </summary>
    internal static class LauncherLog
    {
        private static readonly object Sync = new object();

        public static void Write(string message)
        {
            try
            {
                string logsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(logsDirectory);
                string line = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture)
                    + " " + message + Environment.NewLine;
                lock (Sync)
                {
                    File.AppendAllText(Path.Combine(logsDirectory, "launcher.log"), line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Creating it with new instantiates the COM class whose CLSID is in the Guid attribute; it is
    /// used only through casts to IShellLinkW and IPersistFile.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class ShellLink
    {
    }

    /// <summary>
    /// COM calls go through the interface vtable in declaration order, so these methods must keep
    /// this order and count even though most are never called here.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    internal interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
        void GetIDList(out IntPtr itemIdList);
        void SetIDList(IntPtr itemIdList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int iconPathLength, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr windowHandle, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
