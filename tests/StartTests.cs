/*
 * End-to-end tests that run the updater inside a Sandbox with a local web server, then check its
 * exit code, its log, the server's request list and which Demo builds were started. The assembly
 * attribute makes every test in it run one at a time, and one test drives the GUI by clicking
 * fixed screen coordinates.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalreVik.Tests
{
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Xunit;

    public class StartTests
    {
        [Fact]
        public void ExtraSettingsReplaceAChannelAndRemoveAProgram()
        {
            using var box = new Sandbox();
            box.PublishDemo(Path.Combine(box.Www, "Demo", "mirror"), "1.0.0.1");
            var settings = Path.Combine(box.App, "RalreVik.xml");
            // The main settings gain a program with prefix 'Old'. The extra file then lists 'Old'
            // again with an empty name and points Demo's stable channel at the mirror folder.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("</RalreVik>", "<Software name='Old' prefix='Old'><Channel name='stable' url='" + box.Url + "Old/Old.application'/></Software></RalreVik>"));
            File.WriteAllText(Path.Combine(box.App, "RalreVik_mirror.xml"),
                "<RalreVik><Software prefix='Old' name=''/><Software prefix='Demo' name='Demo'><Channel name='stable' url='" + box.Url + "Demo/mirror/Demo.application'/></Software></RalreVik>");

            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }));

            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.1").Length == 1, "Demo from the mirror");
            // Only a publish under Demo/mirror exists, so this request shows that the extra file's
            // channel URL replaced the one from the main settings.
            Assert.Contains("GET /Demo/mirror/Application%20Files/Demo_1_0_0_1/Demo.exe.deploy", string.Join("\n", box.Server.Requests));
        }

        [Fact]
        public void UnreachableUpdateServerIsLoggedAndThePreselectedUpdateStillRuns()
        {
            using var box = new Sandbox();
            // Binding to port 0 lets the OS choose a free port. Stopping the listener right away
            // leaves a port with nothing listening, so the self-update manifest request fails to
            // connect.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var settings = Path.Combine(box.App, "RalreVik.xml");
            File.WriteAllText(settings, File.ReadAllText(settings).Replace(box.Url + "RalreVik.application", "http://127.0.0.1:" + port + "/RalreVik.application"));
            box.PublishDemo(Path.Combine(box.Www, "Demo", "stable"), "1.0.0.1");

            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }));

            // The failed download must be logged as an error, but the run still logs that the
            // update process started and returns 0.
            Assert.Contains("Error: Ошибка при загрузке: ", box.Log);
            Assert.Contains("Info: Запущен процесс обновления", box.Log);
            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.1").Length == 1, "Demo started");
        }

        [Fact]
        public void SelfUpdateSwapsInTheNewVersionAndRestartsWithTheSameArguments()
        {
            using var box = new Sandbox();
            var v2 = Path.Combine(box.Folder, "v2");
            var build = System.Diagnostics.Process.Start("dotnet", new[] { "build", Path.Combine(Sandbox.Root, "RalreVik.csproj"), "--no-restore", "-p:Version=1.0.0.1", "-p:IntermediateOutputPath=" + box.Folder + "/obj/", "-o", v2 });
            build.WaitForExit();
            Assert.Equal(0, build.ExitCode);
            // The extra file in the staging folder is expected to reach the app folder as
            // ru/readme.txt, which the test checks later.
            var satellite = Path.Combine(box.Folder, "stage", "RalreVik1.0.0.1", "ru", "readme.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(satellite));
            File.WriteAllText(satellite, "ru");
            box.PublishRalreVik(v2, "1.0.0.1");
            box.PublishDemo(Path.Combine(box.Www, "Demo", "stable"), "1.0.0.1");

            // This run returns 1, while the other runs return 0. Demo is then started by the
            // restarted instance, not by this run.
            Assert.Equal(1, box.Run(new[] { "Demo", "stable" }));

            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.1").Length == 1, "Demo started by the restarted RalreVik");
            Assert.Contains("Переименование файла RalreVik.exe в RalreVik.exe.deleteme", box.Log);
            Assert.Contains("Найден файл для удаления: " + Path.Combine(box.App, "RalreVik.exe.deleteme"), box.Log);
            Assert.Contains("Текущая версия программы обновления: 1.0.0.1", box.Log);
            Assert.Contains("Обновление программы обновления не требуется", box.Log);
            Assert.Equal(File.ReadAllBytes(Path.Combine(v2, "RalreVik.exe")), File.ReadAllBytes(Path.Combine(box.App, "RalreVik.exe")));
            Assert.Equal("ru", File.ReadAllText(Path.Combine(box.App, "ru", "readme.txt")));
            Assert.Single(box.Server.Requests, r => r.Contains("RalreVik.exe.deploy"));
            Assert.False(Directory.Exists(Path.Combine(box.App, "RalreVik.1.0.0.1")));
            Assert.False(File.Exists(Path.Combine(box.App, "RalreVik.exe.deleteme")));
        }

        [Fact]
        public void ChosenProgramAndChannelAreInstalledAndStarted()
        {
            using var box = new Sandbox();
            box.PublishDemo(Path.Combine(box.Www, "Demo", "beta"), "1.0.0.1");

            // The one-second sleep after the self-update log line gives the window time to show
            // before the clicks at fixed pixel positions. Down then Return picks the list entry
            // after the default one.
            var process = box.Start();
            Sandbox.WaitFor(() => box.Log.Contains("Обновление программы обновления не требуется"), "the self-update check");
            Thread.Sleep(1000);
            Sandbox.Click(765, 332);
            Sandbox.Xdotool("key", "--delay", "200", "Down", "Return");
            Sandbox.Click(765, 391);

            // The process must exit within 60 000 ms, and the log must name the beta channel.
            Assert.True(process.WaitForExit(60000));
            Assert.Contains("Канал: beta", box.Log);
            Sandbox.WaitFor(() => box.Started("beta", "1.0.0.1").Length == 1, "Demo beta started");
        }

        [Fact]
        public void NewsRequestReachesTheNewsHandlerThroughTheProxy()
        {
            using var box = new Sandbox();

            box.Start();

            // The server records this request with an absolute URL and a 200 OK status, which
            // shows the updater's news call went through the local proxy.
            Sandbox.WaitFor(() => box.Server.Requests.Contains("POST http://www.eltevo.ru/AjaxRequestHandler.ashx?Action=GetJsonDataForTopNews 200 OK"), "the news request");
        }
    }
}
