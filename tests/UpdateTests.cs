/*
 * Tests the pending-update path, where config/pending-update.json names a zip under updates with a
 * version and an optional SHA-256. One theory runs a plain desktop start, which applies the update
 * through a copy of the launcher under TMPDIR, and checks the new files, the kept and backed-up
 * settings, and that the metadata and zip are gone. The other calls NativeUpdater.Apply in this
 * process with faulty updates and checks the error message, that VERSION stays 1.0.0, whether the
 * metadata is kept and whether update-error.log records the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PvzAutoPrint.Launcher.Tests
{
    public class UpdateTests : LauncherTest
    {
        public UpdateTests()
        {
            // Both Metadata and Settings are written into config, so the folder has to exist
            // before any test writes to them.
            Directory.CreateDirectory(Path.Combine(Install, "config"));
        }

        private string Metadata => Path.Combine(Install, "config", "pending-update.json");

        private string Settings => Path.Combine(Install, "config", "desktop-settings.json");

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DesktopStartAppliesPendingUpdateThroughTempCopy(bool noRestart)
        {
            // The zip carries different settings; the asserts below require the user's old
            // settings to survive the update and to be backed up.
            File.WriteAllText(Settings, "{\"printer\":\"old\"}");
            string zip = Path.Combine(Install, "updates", "pvz-2.0.0.zip");
            // Entries sit under a top folder pvz-2.0.0/, yet docs/changes.txt is expected directly
            // under Install, so the updater takes the contents of that folder.
            MakeZip(zip, Payload("pvz-2.0.0/").Concat(new[]
            {
                Entry("pvz-2.0.0/config/desktop-settings.json", "{\"printer\":\"new\"}"),
                Entry("pvz-2.0.0/docs/changes.txt", "2.0.0")
            }));
            WritePendingUpdate(zip, "2.0.0", Sha256(zip));
            if (noRestart)
            {
                // Start copies every entry of Variables into the launcher's environment.
                Variables["PVZ_LAUNCHER_UPDATE_NO_RESTART"] = "1";
            }

            Assert.Equal(0, Run());

            // The temp copy lies under TMPDIR, which is Root, and queues itself for removal at reboot.
            string copies = Path.Combine(Root, "PVZAutoPrintUpdater");
            WaitFor(() => Stderr.Contains("queued for removal at reboot: " + copies), "the temp copy to finish");
            // Single requires exactly one launcher.log under the temp copies, so exactly one copy
            // ran.
            string copyLog = ReadOrEmpty(Directory.GetFiles(copies, "launcher.log", SearchOption.AllDirectories).Single());
            Assert.Contains(noRestart ? "Pending update applied without restart." : "Pending update applied and application restarted.", copyLog);
            if (noRestart)
            {
                // With no restart the desktop is never started, so desktop.log is never created
                // and reads as empty.
                Assert.Equal(string.Empty, DesktopLog);
            }
            else
            {
                WaitFor(() => DesktopLog.Contains("desktop started"), "the restarted launcher to start the desktop");
            }
            Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(Install, "VERSION")));
            Assert.True(File.Exists(Path.Combine(Install, "docs", "changes.txt")));
            Assert.Equal("{\"printer\":\"old\"}", File.ReadAllText(Settings));
            string backups = Path.Combine(Install, "config", "backups");
            Assert.Equal("{\"printer\":\"old\"}", File.ReadAllText(Path.Combine(backups, "desktop-settings.last-good.json")));
            Assert.Single(Directory.GetFiles(backups, "desktop-settings-before-update-2.0.0-*.json"));
            Assert.False(File.Exists(Metadata));
            Assert.False(File.Exists(zip));
        }

        /// <summary>
        /// Arguments per row are the fault, the expected message, whether update-error.log records
        /// it, and whether pending-update.json is still there afterwards; the path and hash faults
        /// leave neither a log entry nor metadata, and a missing version keeps the metadata without
        /// logging.
        /// </summary>
        [Theory]
        [InlineData("zip in a sibling of updates", "Файл ожидающего обновления находится вне защищённой папки updates.", false, false)]
        [InlineData("zip out of updates through ..", "Файл ожидающего обновления находится вне защищённой папки updates.", false, false)]
        [InlineData("sha256 differs", "SHA-256 ожидающего обновления не совпадает.", false, false)]
        [InlineData("entry outside the extraction folder", "В обновлении обнаружен небезопасный путь.", true, true)]
        [InlineData("payload without markers", "Обновление не содержит обязательные файлы PVZ AutoPrint.", true, true)]
        [InlineData("version missing", "В описании обновления отсутствует поле version.", false, true)]
        public void ApplyRefusesFaultyUpdate(string fault, string message, bool logged, bool pending)
        {
            string zip = Path.Combine(Install, "updates", "update.zip");
            // zip is where the file is written and zipPath is what the metadata names; they differ
            // only for the .. row, where updates/../update.zip resolves to Install/update.zip.
            string zipPath = zip;
            if (fault == "zip in a sibling of updates")
            {
                // The folder name begins with updates, so the row is refused only if the check
                // compares whole folders rather than a string prefix.
                zip = zipPath = Path.Combine(Install, "updates-other", "update.zip");
            }
            else if (fault == "zip out of updates through ..")
            {
                zip = Path.Combine(Install, "update.zip");
                zipPath = Path.Combine(Install, "updates", "..", "update.zip");
            }
            MakeZip(zip, fault == "payload without markers"
                ? new[] { Entry("pvz/VERSION", "2.0.0") }
                : Payload(string.Empty).Concat(fault == "entry outside the extraction folder"
                    ? new[] { Entry("../escaped.txt", "x") }
                    : new Tuple<string, byte[]>[0]));
            // Passing null leaves the field out of the JSON, so sha256 appears only in the
            // mismatch row, as 64 zeros.
            WritePendingUpdate(zipPath, fault == "version missing" ? null : "2.0.0", fault == "sha256 differs" ? new string('0', 64) : null);

            var error = Assert.Throws<InvalidOperationException>(() => NativeUpdater.Apply(Install));

            Assert.Equal(message, error.Message);
            Assert.Equal(pending, File.Exists(Metadata));
            // VERSION still holds the installed 1.0.0 with its newline, so no refused update
            // touched the install.
            Assert.Equal("1.0.0\n", File.ReadAllText(Path.Combine(Install, "VERSION")));
            string updateErrors = ReadOrEmpty(Path.Combine(Install, "logs", "update-error.log"));
            Assert.Equal(logged, updateErrors.Contains("native update failed: " + message));
        }

        /// <summary>
        /// Copies the launcher and both scripts from the current install and adds VERSION 2.0.0
        /// with no newline; these files are what the marker-less row leaves out.
        /// </summary>
        private Tuple<string, byte[]>[] Payload(string folder)
        {
            return new[] { "PVZLauncher.exe", "scripts/pvz-desktop-wpf.ps1", "scripts/agent-windows.ps1" }
                .Select(file => Tuple.Create(folder + file, File.ReadAllBytes(Path.Combine(Install, file))))
                .Concat(new[] { Entry(folder + "VERSION", "2.0.0") })
                .ToArray();
        }

        private static Tuple<string, byte[]> Entry(string name, string content)
        {
            return Tuple.Create(name, Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// Creates the parent folder first, which is updates, or updates-other for the sibling row.
        /// </summary>
        private static void MakeZip(string path, IEnumerable<Tuple<string, byte[]>> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (Tuple<string, byte[]> entry in entries)
                {
                    using (Stream stream = archive.CreateEntry(entry.Item1).Open())
                    {
                        stream.Write(entry.Item2, 0, entry.Item2.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the JSON by concatenation and leaves out any field whose value is null.
        /// </summary>
        private void WritePendingUpdate(string zipPath, string version, string sha256)
        {
            File.WriteAllText(Metadata, "{\"zipPath\":\"" + zipPath + "\"" +
                (version == null ? string.Empty : ",\"version\":\"" + version + "\"") +
                (sha256 == null ? string.Empty : ",\"sha256\":\"" + sha256 + "\"") + "}");
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Gives 64 uppercase hex digits, since BitConverter separates the bytes with
                // dashes, which are then removed.
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
            }
        }
    }
}
