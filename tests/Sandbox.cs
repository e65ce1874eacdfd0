namespace RalreVik.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Vendor;
    using Xunit;

    /// <summary>
    /// A fresh folder holding RalreVik's build with the shipped settings pointed at a stand-in server of its own
    /// (publishing this build as the updater's deployment), and a HOME of its own, so that the registry is its own too.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// FindRoot climbs from the test binaries' folder, one parent per call, until it reaches a
        /// folder holding RalreVik.csproj.
        /// </summary>
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// For a base directory such as .../bin/Debug/&lt;framework&gt;/, the first
        /// GetDirectoryName only drops the trailing slash, the second gives .../bin/Debug, and
        /// GetFileName yields Debug; Build then points at RalreVik's net48 output for the same
        /// configuration.
        /// </summary>
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(AppContext.BaseDirectory)));
        public static readonly string Build = Path.Combine(Root, "bin", Configuration, "net48");

        public readonly string Folder = Directory.CreateTempSubdirectory("ralrevik").FullName;
        public readonly Server Server;

        private readonly List<Process> processes = new List<Process>();

        public Sandbox()
        {
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Path.Combine(Folder, "home"));
            foreach (var f in new[] { "RalreVik.exe", "RalreVik.exe.config", "Newtonsoft.Json.dll", "libShell32.so" })
            {
                File.Copy(Path.Combine(Build, f), Path.Combine(App, f));
            }
            // Port 0 lets the OS choose a free port; Server.Port then reads the real one, which
            // Url and the settings below use.
            Server = new Server(Www, 0);
            PublishRalreVik(Build, "1.0.0.0");
            File.Copy(Path.Combine(Www, "RalreVik_1.0.0.0", "RalreVik.exe.manifest"), Path.Combine(App, "RalreVik.exe.manifest"));
            File.WriteAllText(Path.Combine(App, "RalreVik.xml"), File.ReadAllText(Path.Combine(Root, "src", "RalreVik.xml")).Replace("127.0.0.1:8765", "127.0.0.1:" + Server.Port));
        }

        public string App => Path.Combine(Folder, "app");

        public string Www => Path.Combine(Folder, "www");

        public string Url => "http://127.0.0.1:" + Server.Port + "/";

        /// <summary>
        /// Empty until RalreVik writes its first log entry.
        /// </summary>
        public string Log => File.Exists(Path.Combine(App, "RalreVik.log")) ? File.ReadAllText(Path.Combine(App, "RalreVik.log")) : "";

        public void PublishRalreVik(string build, string version)
        {
            var stage = Stage("RalreVik" + version, Path.Combine(build, "RalreVik.exe"), Path.Combine(build, "Newtonsoft.Json.dll"));
            Publisher.Publish(stage, Www, "RalreVik", "RalreVik.exe", version);
        }

        /// <summary>Demo with its notes and the .demo association, as the vendor publishes it; returns the folder of its files.</summary>
        public string PublishDemo(string to, string version)
        {
            // The same Demo stub binary goes into every version, and only about.txt, whose text
            // names the version, differs between them.
            var stage = Stage("Demo" + version, Path.Combine(Root, "stubs", "Demo", "bin", Configuration, "net48", "Demo.exe"));
            File.WriteAllText(Path.Combine(stage, "about.txt"), "Что нового в Demo " + version);
            // The four association arguments are extension, description, progid and default icon.
            Publisher.Publish(stage, to, "Demo", "Demo.exe", version, ".demo", "Файл Demo", "Demo.File", "Demo.exe");
            return stage;
        }

        /// <summary>An installed version looks like the share layout of its deployment.</summary>
        public void Install(string channel, string version)
        {
            // Only top-level files are copied, since GetFiles is not recursive, and the version
            // must already be published under www/Demo/<channel>.
            var from = Path.Combine(Www, "Demo", channel, "Demo_" + version);
            var to = Path.Combine(App, "Demo." + channel + "." + version);
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
            {
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            }
        }

        public string[] Started(string channel, string version)
        {
            // The Demo stub appends one line per start to started.txt beside its exe; before any
            // start the file is absent and an empty array comes back.
            var file = Path.Combine(App, "Demo." + channel + "." + version, "started.txt");
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        public Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo("mono") { WorkingDirectory = App };
            psi.ArgumentList.Add("RalreVik.exe");
            args.ToList().ForEach(psi.ArgumentList.Add);
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["HOME"] = Path.Combine(Folder, "home");
            psi.Environment["http_proxy"] = Url;
            // Kept so that Dispose can kill it.
            processes.Add(Process.Start(psi));
            return processes.Last();
        }

        /// <summary>Runs RalreVik to its end, answering the window that it shows, if any, with the keys.</summary>
        public int Run(string[] args, string window = null, params string[] keys)
        {
            // Keys are pressed only once the window appears; a run left waiting on an unanswered
            // window fails the 60-second exit check.
            var p = Start(args);
            if (window != null)
            {
                Press(window, keys);
            }
            Assert.True(p.WaitForExit(60000), "RalreVik did not end");
            return p.ExitCode;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var sw = Stopwatch.StartNew();
            // The condition is tested before the deadline, so one that already holds never sleeps;
            // otherwise it is retried every 200 ms, and the test fails after 60 seconds.
            while (!condition())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), "waited in vain for " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>Waits for a window whose title begins with the text (xdotool's search misreads Mono's Cyrillic titles).</summary>
        public static string Window(string title)
        {
            string id = null;
            // Searching with an empty name lists every visible window id; each is matched by its
            // getwindowname prefix, and the assignment inside the lambda keeps the first match,
            // retried until one appears.
            WaitFor(() => (id = Xdotool("search", "--onlyvisible", "--name", "").Split('\n').FirstOrDefault(w => w != "" && Xdotool("getwindowname", w).StartsWith(title))) != null, "window " + title);
            return id;
        }

        /// <summary>Waits for the window, focuses it and presses the keys.</summary>
        public static void Press(string title, params string[] keys)
        {
            var id = Window(title);
            // Half a second passes between the window appearing and focusing it; windowfocus
            // --sync waits until focus arrives, and the keys then go out 200 ms apart.
            Thread.Sleep(500);
            Xdotool("windowfocus", "--sync", id);
            Xdotool(new[] { "key", "--delay", "200" }.Concat(keys).ToArray());
        }

        /// <summary>Clicks a point of Form1 given in its designer's coordinates, scaled as the window is.</summary>
        public static void Click(int x, int y)
        {
            var id = Window("Обновление ПО ObnoNia");
            // getwindowgeometry --shell prints KEY=VALUE lines such as WIDTH=1710, and these are
            // parsed into a dictionary of integers.
            var size = Xdotool("getwindowgeometry", "--shell", id).Split('\n').Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
            // Coordinates refer to an 855×445 design size; with WIDTH 1710, x 100 becomes
            // 100*1710/855 = 200, and multiplying before dividing leaves integer truncation to the
            // last step.
            Xdotool("mousemove", "--window", id, (x * size["WIDTH"] / 855).ToString(), (y * size["HEIGHT"] / 445).ToString(), "click", "1");
        }

        public static string Xdotool(params string[] args)
        {
            var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true };
            args.ToList().ForEach(psi.ArgumentList.Add);
            using var p = Process.Start(psi);
            // Standard output is read to its end before WaitForExit, so a full pipe cannot keep
            // xdotool from exiting.
            var output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            processes.ForEach(p => p.Kill());
            // pkill -f matches any process whose command line contains the app path, such as
            // programs started from installed versions, before the server stops and the folder is
            // deleted.
            Process.Start("pkill", new[] { "-f", App }).WaitForExit();
            Server.Dispose();
            Directory.Delete(Folder, true);
        }

        private string Stage(string name, params string[] files)
        {
            // Files are copied flat by file name, and File.Copy without overwrite throws when the
            // stage already holds one, so each version can be staged only once per sandbox.
            var stage = Path.Combine(Folder, "stage", name);
            Directory.CreateDirectory(stage);
            foreach (var f in files)
            {
                File.Copy(f, Path.Combine(stage, Path.GetFileName(f)));
            }
            return stage;
        }

        private static string FindRoot(string dir)
        {
            // TrimEnd drops the trailing slash that AppContext.BaseDirectory ends with; without it
            // GetDirectoryName would return the same folder and the recursion would never climb.
            return File.Exists(Path.Combine(dir, "RalreVik.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }
    }
}
