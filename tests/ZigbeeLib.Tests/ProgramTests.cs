/*
 * Runs the built program as its own process. The build output is copied to a temporary folder with
 * its own settings (web port 50506, a new panel link), and the program is started under script so
 * it has a terminal. The test then drives it with web commands, checks that a second copy refuses
 * to start, and stops it by command. The folder is always removed, and the process is killed if
 * still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZigbeeLib.Tests
{
    /// <summary>
    /// ia_hubconsole run as a program in a terminal, from a copy of its files with settings of its own.
    /// </summary>
    public class ProgramTests
    {
        private static Process Start(string dir, string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            return Process.Start(info);
        }

        /// <summary>
        /// HttpClient failures surface through .Result as AggregateException. It retries up to 40
        /// times 500 ms apart, about 20 s, and after that the next failure is thrown.
        /// </summary>
        private static JObject Command(string query)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return HubFixture.Command(50506, query);
                }
                catch (AggregateException) when (i < 40)
                {
                    Thread.Sleep(500);
                }
            }
        }

        [Fact]
        public void TheProgramServesWithoutItsServersRefusesASecondCopyAndStopsOnCommand()
        {
            string dir = Directory.CreateTempSubdirectory("ia_hubconsole").FullName;
            // The logs folder is left out, so the copy starts without the fixture's logs.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/logs/")))
            {
                string target = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var panel = new Panel(Path.Combine(dir, "cdg"));
            // The test expects uploading logs to fail with a network error under these Node and
            // Smtp settings.
            File.WriteAllText(Path.Combine(dir, "ia_hubconsole.ini"),
                "[Hub]\nPort = " + dir + "/cdg\nWebPort = 50506\nCDG = CDG009\nNode = http://127.0.0.1:3999\nSmtp = 127.0.0.2\n");
            // script gives the program a terminal; -e makes script exit with the program's code,
            // which is what the ExitCode check below relies on. Its typescript goes to /dev/null.
            var hub = Start(dir, "script", "-qfec ./ia_hubconsole /dev/null");
            // Reading output asynchronously keeps the pipe drained, so the program never blocks on
            // a write.
            hub.BeginOutputReadLine();
            try
            {
                Assert.Equal("True", (string)Command("command=service_status")["data"]["isopen"]);
                panel.Send("PCC401", ";IN;1;");
                Assert.Equal("PCC401", (string)Command("command=service_status")["data"]["pcc_list"]);

                // A second copy in the same folder must report that the program is already running
                // and exit with code 1.
                var second = Start(dir, Path.Combine(dir, "ia_hubconsole"), "");
                Assert.Contains("La aplicacion ya esta corriendo", second.StandardOutput.ReadToEnd());
                second.WaitForExit();
                Assert.Equal(1, second.ExitCode);

                var upload = Command("command=upload_logs");
                Assert.Equal("Error de red al env?ar las bit?coras. Examinar bit?coras", (string)upload["message"]);
                Assert.True((bool)upload["error"]);

                Assert.Equal("Puerto COM deshabilitado", (string)Command("command=port_command&status=disable")["message"]);
                Assert.Equal("False", (string)Command("command=service_status")["data"]["isopen"]);
                Assert.Equal("Puerto COM habilitado", (string)Command("command=port_command&status=enable")["message"]);

                try
                {
                    HubFixture.Command(50506, "command=stop_iaconcentrador");
                }
                catch (AggregateException)
                {
                    // The hub ends while the command runs, before its answer is sent
                }
                Assert.True(hub.WaitForExit(10000));
                Assert.Equal(0, hub.ExitCode);
            }
            finally
            {
                // Kill(true) ends the whole tree, both script and the program under it.
                if (!hub.HasExited)
                    hub.Kill(true);
                Directory.Delete(dir, true);
            }
        }
    }
}
