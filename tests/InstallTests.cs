namespace RalreVik.Tests
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;

    public class InstallTests
    {
        [Fact]
        public void WebChannelInstallsRegistersAndStartsThenStartsTheInstalledVersion()
        {
            using var box = new Sandbox();
            var files = box.PublishDemo(Path.Combine(box.Www, "Demo", "stable"), "1.0.0.1");

            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }));

            // Installed versions go to a folder named Demo.<channel>.<version> under the app
            // folder.
            var installed = Path.Combine(box.App, "Demo.stable.1.0.0.1");
            var exe = Path.Combine(installed, "Demo.exe");
            // RalreVik may end before the Demo it started has written its record, so the record is
            // polled.
            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.1").Length == 1, "Demo started");
            // The Demo stub writes its path, a space and its joined arguments, so a start with no
            // arguments leaves a trailing space.
            Assert.Equal(exe + " ", box.Started("stable", "1.0.0.1")[0]);
            foreach (var f in Directory.GetFiles(files))
            {
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(installed, Path.GetFileName(f))));
            }
            Assert.True(File.Exists(Path.Combine(installed, "Demo.application")));
            // The shortcut file lines are target, working folder, arguments and icon: the shortcut
            // runs RalreVik with software and channel, while Demo's exe supplies only the icon.
            Assert.Equal(new[] { Path.Combine(box.App, "RalreVik.exe"), box.App, "Demo stable", exe }, File.ReadAllLines(Path.Combine(box.App, "ObnoNia", "Demo.lnk")));
            Assert.Equal("Demo.File", Registry(box, ".demo"));
            Assert.Equal("\"" + exe + "\" \"%1\"", Registry(box, "demo.file/shell/open/command"));

            // Counting requests first lets the second run's requests be checked alone: none of
            // them fetches a .deploy file, so the installed version starts without a new download.
            var requests = box.Server.Requests.Count;
            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }));

            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.1").Length == 2, "the installed Demo started again");
            Assert.DoesNotContain(box.Server.Requests.Skip(requests), r => r.Contains(".deploy"));
        }

        [Fact]
        public void AFileThatDoesNotMatchItsManifestInstallsNothingAndOffersTheInstalledVersion()
        {
            using var box = UpdatePublished(out var channel);
            // Appending one byte to the web copy of about.txt leaves its manifest size and digest
            // as they were, so the download no longer matches.
            File.AppendAllText(Path.Combine(channel, "Application Files", "Demo_1_0_0_2", "about.txt.deploy"), "!");
            // ForceUpdate true skips the update prompt, so the only window to answer is the error.
            File.WriteAllText(Path.Combine(box.App, "RalreVikSettings.xml"), "<RalreVikSettings><Settings name='ForceUpdate'>true</Settings></RalreVikSettings>");

            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }, "Ошибка", "Return"));

            Assert.Contains("Ошибка при загрузке файла about.txt: данные не совпадают с описанием!", box.Log);
            Assert.False(Directory.Exists(Path.Combine(box.App, "Demo.stable.1.0.0.2")));
            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.1").Length == 1, "the installed Demo started");
        }

        [Fact]
        public void ForceUpdateRulesInstallWithoutAskingReusingFilesOnDisk()
        {
            using var box = UpdatePublished(out _);
            Directory.CreateDirectory(Path.Combine(box.App, "Demo.stable.1.0.0.0"));
            Directory.CreateDirectory(Path.Combine(box.App, "Demo.stable.1.0.0.0.deleteme"));
            // A global false and a Demo-specific true: the run must install with no window, so the
            // rule naming the software decides.
            File.WriteAllText(Path.Combine(box.App, "RalreVikSettings.xml"),
                "<RalreVikSettings><Settings name='ForceUpdate'>false</Settings><Settings name='ForceUpdate' software='Demo'>true</Settings></RalreVikSettings>");

            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }));

            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.2").Length == 1, "Demo 1.0.0.2 started");
            // Demo.exe is the same binary in every published version, so the matching installed
            // copy is reused: the log shows the copy and no Demo.exe.deploy is requested.
            Assert.Contains("Копирование файла " + Path.Combine(box.App, "Demo.stable.1.0.0.1", "Demo.exe"), box.Log);
            Assert.DoesNotContain(box.Server.Requests, r => r.Contains("Demo.exe.deploy"));
            Assert.True(Directory.Exists(Path.Combine(box.App, "Demo.stable.1.0.0.1")));
            Assert.False(Directory.Exists(Path.Combine(box.App, "Demo.stable.1.0.0.0")));
        }

        [Fact]
        public void PromptAnsweredUpdateWithAutoTickedInstallsAndSavesTheRule()
        {
            using var box = UpdatePublished(out var channel);

            // Space ticks the auto-update checkbox, which gets first focus because the label
            // cannot take focus and the notes box has no tab stop; Return then presses Update, the
            // accept button.
            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }, "Доступно обновление", "space", "Return"));

            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.2").Length == 1, "Demo 1.0.0.2 started");
            // No settings file existed before, so the saved rule must be the only Settings
            // element, scoped to both Demo and stable.
            var rule = XDocument.Load(Path.Combine(box.App, "RalreVikSettings.xml")).Root.Elements("Settings").Single();
            Assert.Equal(("ForceUpdate", "Demo", "stable", "true"), ((string)rule.Attribute("name"), (string)rule.Attribute("software"), (string)rule.Attribute("channel"), rule.Value));

            box.PublishDemo(channel, "1.0.0.3");
            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }));
            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.3").Length == 1, "Demo 1.0.0.3 started without asking");
        }

        [Fact]
        public void PromptAnsweredLaterStartsTheInstalledVersion()
        {
            using var box = UpdatePublished(out var channel);

            // Escape triggers the dialog's cancel button, Later.
            Assert.Equal(0, box.Run(new[] { "Demo", "stable" }, "Доступно обновление", "Escape"));

            Assert.Contains("Обновление программы отложено", box.Log);
            Assert.False(Directory.Exists(Path.Combine(box.App, "Demo.stable.1.0.0.2")));
            Sandbox.WaitFor(() => box.Started("stable", "1.0.0.1").Length == 1, "the installed Demo started");
        }

        [Fact]
        public void ShareChannelInstallsTheNewestVersionOffersItWhenAFileDoesNotMatchAndAnEmptyShareIsReported()
        {
            using var box = new Sandbox();
            var share = Path.Combine(box.Folder, "share", "Demo");
            box.PublishDemo(share, "1.0.0.1");
            var files = box.PublishDemo(share, "1.0.0.2");
            Directory.CreateDirectory(Path.Combine(box.Folder, "empty"));
            File.WriteAllText(Path.Combine(box.App, "RalreVik_share.xml"),
                "<RalreVik><Software prefix='Demo' name='Demo'><Channel name='share' url='file://" + share + "'/><Channel name='empty' url='file://" + box.Folder + "/empty'/></Software></RalreVik>");
            Directory.CreateDirectory(Path.Combine(box.App, "Demo.share.1.0.0.1.deleteme"));

            Assert.Equal(0, box.Run(new[] { "Demo", "share" }));

            Sandbox.WaitFor(() => box.Started("share", "1.0.0.2").Length == 1, "Demo 1.0.0.2 from the share started");
            foreach (var f in Directory.GetFiles(files))
            {
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(box.App, "Demo.share.1.0.0.2", Path.GetFileName(f))));
            }
            var exe = Path.Combine(box.App, "Demo.share.1.0.0.2", "Demo.exe");
            Assert.Equal("\"" + exe + "\" \"%1\"", Registry(box, "demo.file/shell/open/command"));
            Assert.Equal(exe + ",0", Registry(box, "demo.file/defaulticon"));

            box.PublishDemo(share, "1.0.0.3");
            File.AppendAllText(Path.Combine(share, "Demo_1.0.0.3", "about.txt"), "!");
            Assert.Equal(0, box.Run(new[] { "Demo", "share" }, "Ошибка", "Return"));
            Sandbox.WaitFor(() => box.Started("share", "1.0.0.2").Length == 2, "the installed Demo started");

            // Start rather than Run, so this run's exit code is not checked; Dispose ends the
            // process.
            box.Start("Demo", "empty");
            Sandbox.Press("Ошибка", "Return");
            Assert.Contains("Error: Не найден подходящий каталог", box.Log);
        }

        /// <summary>Demo 1.0.0.1 installed for stable, 1.0.0.2 published there.</summary>
        private static Sandbox UpdatePublished(out string channel)
        {
            var box = new Sandbox();
            channel = Path.Combine(box.Www, "Demo", "stable");
            box.PublishDemo(channel, "1.0.0.1");
            box.Install("stable", "1.0.0.1");
            box.PublishDemo(channel, "1.0.0.2");
            return box;
        }

        private static string Registry(Sandbox box, string key)
        {
            // Mono stores the current user's registry as files under HOME/.mono/registry, one
            // folder per key with a values.xml; this returns the text of its first value element.
            return XDocument.Load(Path.Combine(box.Folder, "home", ".mono", "registry", "CurrentUser", "software", "classes", key, "values.xml")).Root.Element("value").Value;
        }
    }
}
