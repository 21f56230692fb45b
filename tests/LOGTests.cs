/*
 * Checks LOG on its own: level filtering, and moving an oversized file aside. Each test reads its
 * log from the temp folder under a fresh GUID name, so runs never share a file.
 */
using System;
using System.IO;
using Xunit;

namespace GDUploadExec.Tests
{
    public class LOGTests
    {
        private static string Read(string path)
        {
            // FileShare.ReadWrite lets the read open the file even if another handle still has it
            // open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void TheLevelFiltersWhatIsWritten()
        {
            string name = "GDUploadExec.Tests." + Guid.NewGuid() + ".log";
            var log = new LOG(name, "GDUploadExec.Tests", 0);
            // At LOG_LEVEL_WORNING the error and warning lines are kept, and the information and
            // trace lines are dropped.
            log.setLevel(LOG.LOG_LEVEL_WORNING);
            log.writeError("an error");
            log.writeWarning("a warning");
            log.writeInformation("some information");
            log.writeTrace("a trace");

            string text = Read(Path.Combine(Path.GetTempPath(), name));
            Assert.Contains("an error", text);
            Assert.Contains("a warning", text);
            Assert.DoesNotContain("some information", text);
            Assert.DoesNotContain("a trace", text);
        }

        [Fact]
        public void AFilePastItsSizeIsMovedToBakAtTheCheck()
        {
            string name = "GDUploadExec.Tests." + Guid.NewGuid() + ".log";
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, new string('x', 2048));

            // With 1 as the last argument, the 2048-byte file counts as past its size, so it is
            // renamed to .bak before the new line is written.
            var log = new LOG(name, "GDUploadExec.Tests", 1);
            log.writeError("after the move");

            Assert.Equal(new string('x', 2048), File.ReadAllText(path + ".bak"));
            string text = Read(path);
            Assert.Contains("after the move", text);
            Assert.DoesNotContain(new string('x', 2048), text);
        }
    }
}
