/*
 * Runs the built GDUploadExec program end to end against a local Python server script that answers
 * the Google endpoints, then checks the files it received, the program's log and its output.
 * Workspace creates a fresh temp folder holding a copy of the program, a drive folder where the
 * server stores uploads, and the server process; its constructor rewrites the copied .config to
 * point at that server. Each test starts the program, either directly or through scanner_host.py
 * for sign-in, waits with Finish, and then reads Log or End. Dispose kills the server and deletes
 * the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace GDUploadExec.Tests
{
    /// <summary>
    /// A copy of the built program whose settings point at the Google server stand-in, which runs
    /// on 127.0.0.1 for the test with the one account it knows.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        public const string KnownToken = "refresh-token-of-the-test-account";
        public const string Title = "Scan to Google Drive";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "GDUploadExec.Tests." + Guid.NewGuid());
        public readonly string Drive;
        public readonly string Exe;
        private readonly Process server;

        public static string Setting(string name)
        {
            // ProgramDir and Repo come from AssemblyMetadata attributes on the test assembly;
            // First throws if the key is missing.
            return typeof(Workspace).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value;
        }

        public Workspace()
        {
            Drive = Directory.CreateDirectory(Path.Combine(Dir, "drive")).FullName;
            string app = Directory.CreateDirectory(Path.Combine(Dir, "app")).FullName;
            foreach (string file in Directory.GetFiles(Setting("ProgramDir")))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            Exe = Path.Combine(app, "GDUploadExec.exe");

            // Port argument 0 lets the server choose its port; it also gets the program's client
            // id and secret, the one refresh token it accepts, and the folder to save uploads in.
            server = Start("python3", Path.Combine(Setting("Repo"), "stubs", "google_server.py"), "0",
                           GDOAuth.CLIENT_ID, GDOAuth.CLIENT_SECRET, KnownToken, Drive);
            // The server's first output line must end with its port, as the last space-separated
            // word.
            string port = server.StandardOutput.ReadLine().Split(' ').Last();

            string config = File.ReadAllText(Exe + ".config");
            // Every googleapis.com address in the config now points at the local server over plain
            // HTTP.
            config = config.Replace("https://www.googleapis.com", "http://127.0.0.1:" + port);
            // Only the first digit of the LogLevel value is swapped for 3, while the whole
            // ChunkSize number becomes 256.
            config = Regex.Replace(config, "(key=\"LogLevel\" value=\")\\d", "${1}3");
            config = Regex.Replace(config, "(key=\"ChunkSize\" value=\")\\d+", "${1}256");
            File.WriteAllText(Exe + ".config", config);
        }

        public Process Start(string program, params string[] args)
        {
            // Each argument is wrapped in double quotes so paths with spaces, such as "first
            // scan.pdf", stay one argument; standard output is redirected so the constructor and
            // Finish can read it.
            var info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Pointing TMPDIR at Dir keeps the program's temp files inside the workspace,
            // including the GDUploadExec.log that Log reads.
            info.EnvironmentVariables["TMPDIR"] = Dir;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Dir;
            return Process.Start(info);
        }

        public static string Finish(Process process)
        {
            // After 60 seconds a process that is still running is killed before the assertion
            // fails, so a hung run does not outlive the test.
            bool ended = process.WaitForExit(60000);
            if (!ended)
            {
                process.Kill();
            }
            Assert.True(ended, "the program did not end");
            // Output is read only after the process has ended.
            return process.StandardOutput.ReadToEnd();
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Dir, "GDUploadExec.log")); }
        }

        // The result code that the program logged last, e.g. "END   GDUploadExec 0x00000000".
        public string End
        {
            // Three spaces follow END; Last throws if no END line has been logged.
            get { return Regex.Matches(Log, "END   \\w+ 0x[0-9A-F]{8}").Cast<Match>().Last().Value; }
        }

        public void Dispose()
        {
            // Waiting for the server to exit comes before deleting Dir, which holds the drive
            // folder the server writes into.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    public class UploadTests
    {
        private static string ListFile(Workspace ws, params string[] paths)
        {
            // The list holds one path per line; the failure tests expect the program to append an
            // [OUTPUTINFO] section with ErrorFile to this same file.
            string list = Path.Combine(ws.Dir, "list.txt");
            File.WriteAllLines(list, paths);
            return list;
        }

        private static string Pdf(Workspace ws, string name, int size)
        {
            var bytes = new byte[size];
            // Seeding Random with the size makes the content repeatable; the bytes are random, not
            // a real PDF.
            new Random(size).NextBytes(bytes);
            string path = Path.Combine(ws.Dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void UploadsTheListedPdfsInOrder()
        {
            using (var ws = new Workspace())
            {
                string first = Pdf(ws, "first scan.pdf", 700 * 1024);
                string second = Pdf(ws, "second.pdf", 5000);
                Process run = ws.Start("mono", ws.Exe, Workspace.KnownToken, ListFile(ws, first, second), "0409", "0");
                // Ticks "Close this window when saving is done" so that the run ends by itself.
                string window = ws.Start("xdotool", "search", "--sync", "--onlyvisible", "--name", Workspace.Title).StandardOutput.ReadLine();
                // The window id comes from xdotool search with --sync, which waits until a visible
                // window with that title exists; the click lands at 100,179 inside that window.
                ws.Start("xdotool", "mousemove", "--window", window, "100", "179", "click", "1").WaitForExit();
                Workspace.Finish(run);

                Assert.Equal("END   GDUploadExec 0x00000000", ws.End);
                // Byte equality shows the server got each file whole and under its own name,
                // spaces included.
                Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Path.Combine(ws.Drive, "first scan.pdf")));
                Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(ws.Drive, "second.pdf")));
                // A write time for the first file that is no later than the second's shows the
                // files were stored in list order.
                Assert.True(File.GetLastWriteTimeUtc(Path.Combine(ws.Drive, "first scan.pdf")) <= File.GetLastWriteTimeUtc(Path.Combine(ws.Drive, "second.pdf")));
            }
        }

        [Fact]
        public void AMissingFileEndsTheRunAndIsReported()
        {
            using (var ws = new Workspace())
            {
                string missing = Path.Combine(ws.Dir, "missing.pdf");
                string list = ListFile(ws, Pdf(ws, "scan.pdf", 1000), missing);
                Workspace.Finish(ws.Start("mono", ws.Exe, Workspace.KnownToken, list, "0409", "0"));

                // The first listed file exists, yet the drive folder stays empty and the missing
                // path is the one written back as ErrorFile.
                Assert.Equal("END   GDUploadExec 0x01030000", ws.End);
                Assert.EndsWith("[OUTPUTINFO]\nErrorFile=" + missing + "\n", File.ReadAllText(list).Replace("\r", ""));
                Assert.Empty(Directory.GetFiles(ws.Drive));
            }
        }

        [Fact]
        public void ARefreshTokenTheServerDoesNotKnowFailsTheUpload()
        {
            using (var ws = new Workspace())
            {
                string pdf = Pdf(ws, "scan.pdf", 1000);
                string list = ListFile(ws, pdf);
                Workspace.Finish(ws.Start("mono", ws.Exe, "unknown-token", list, "0409", "0"));

                // An unknown refresh token gives the same code that the handling tests expect for
                // a TokenResponseException with invalid_grant.
                Assert.Equal("END   GDUploadExec 0x02000191", ws.End);
                Assert.EndsWith("[OUTPUTINFO]\nErrorFile=" + pdf + "\n", File.ReadAllText(list).Replace("\r", ""));
                Assert.Empty(Directory.GetFiles(ws.Drive));
            }
        }
    }

    public class SignInTests
    {
        private static Process Host(Workspace ws, string storedToken)
        {
            string host = Path.Combine(Workspace.Setting("Repo"), "stubs", "scanner_host.py");
            // The program path, stored token and remaining arguments go to scanner_host.py; the
            // tests expect its output to report the finish flag and the token the run ends with.
            return ws.Start("python3", host, ws.Exe, storedToken, "0409", "0");
        }

        [Fact]
        public void AStoredTokenThatStillWorksSkipsTheDialog()
        {
            using (var ws = new Workspace())
            {
                Process host = Host(ws, Workspace.KnownToken);
                string output = Workspace.Finish(host);

                // A working token ends sign-in with START GDOAuth logged but no END GDOAuth line.
                Assert.Equal(0, host.ExitCode);
                Assert.Contains("finish flag: TRUE", output);
                Assert.Contains("token: " + Workspace.KnownToken, output);
                Assert.Contains("START GDOAuth", ws.Log);
                Assert.DoesNotContain("END   GDOAuth", ws.Log);
            }
        }

        [Fact]
        public void ClosingTheDialogCancelsAndSetsTheFinishFlag()
        {
            using (var ws = new Workspace())
            {
                Process host = Host(ws, "");
                string helper = Path.Combine(Workspace.Setting("Repo"), "tests", "close_window.py");
                // close_window.py is given the dialog's title and closes that window while the
                // host waits.
                Process close = ws.Start("/usr/bin/python3", helper, Workspace.Title);
                string output = Workspace.Finish(host);
                close.WaitForExit();

                Assert.Equal("END   GDOAuth 0x00010000", ws.End);
                Assert.Contains("finish flag: TRUE", output);
                // After the cancel the token line is empty; carriage returns are stripped first.
                Assert.Contains("token: \n", output.Replace("\r", ""));
            }
        }
    }
}
