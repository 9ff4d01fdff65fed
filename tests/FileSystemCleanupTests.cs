/*
 * Tests FileSystemCleanup end to end. Each test writes config.xml with the upload path set to a
 * fresh temporary folder and the cleanup time set to the current minute. It then creates files
 * with backdated write times, constructs the cleanup and checks which files remain. The enabled
 * test expects files older than two days deleted, folders left empty removed and
 * Filesystemcleanup.log gone afterwards; the disabled test expects nothing touched.
 */
using Milerel.DataServices.Core.Utils;
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Milerel.DataServices.Tests
{
    public class FileSystemCleanupTests
    {
        private readonly string uploads = Path.Combine(Path.GetTempPath(), "milerel-cleanup-" + Guid.NewGuid().ToString("N"));

        // config.xml beside the test assembly, where Utils.GetMilerelConfigValue reads it; cleanup time is the current minute
        private string WriteConfig(bool enabled)
        {
            // Near the end of a minute, waits into the next one so the configured minute is still
            // current when the cleanup reads it: at second 55 it sleeps 6 s and resumes at second
            // 1.
            if (DateTime.Now.Second > 50)
                Thread.Sleep(TimeSpan.FromSeconds(61 - DateTime.Now.Second));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml"), string.Format(
                "<Milerel><DataServices><FileSystemCleanupEnabled Value=\"{0}\" /><FileUploadSharedPath Value=\"{1}\" />" +
                "<TimeOfDayToCleanUpAttachments Value=\"{2:H:mm}\" /><AgeofFileToDeleteInDays Value=\"2\" /></DataServices></Milerel>",
                enabled, uploads, DateTime.Now));
            return Path.Combine(uploads, "Filesystemcleanup.log");
        }

        private string CreateFile(string name, int ageInDays)
        {
            string path = Path.Combine(uploads, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name);
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-ageInDays));
            return path;
        }

        [Fact]
        public void CleanupDeletesFilesOlderThanTheConfiguredAge()
        {
            string semaphore = WriteConfig(true);
            string old = CreateFile("old.txt", 3), recent = CreateFile("recent.txt", 1);
            string oldInFolder = CreateFile("emptied/old.txt", 5), recentInFolder = CreateFile("kept/recent.txt", 0), oldBesideRecent = CreateFile("kept/old.txt", 3);

            new FileSystemCleanup();
            // Polls up to 100 times at 100 ms, about 10 s in all, and ends early once the old file
            // and the log file are both gone.
            for (int i = 0; i < 100 && (File.Exists(old) || File.Exists(semaphore)); i++)
                Thread.Sleep(100);

            Assert.False(File.Exists(old));
            Assert.False(File.Exists(oldBesideRecent));
            Assert.False(Directory.Exists(Path.GetDirectoryName(oldInFolder)));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(recentInFolder));
            Assert.False(File.Exists(semaphore));
        }

        [Fact]
        public void DisabledCleanupLeavesTheFiles()
        {
            WriteConfig(false);
            string old = CreateFile("old.txt", 3);

            new FileSystemCleanup();
            Thread.Sleep(2000);

            Assert.True(File.Exists(old));
        }
    }
}
