// Stand-in for Windows Script Host's COM library (IWshRuntimeLibrary), which no package serves:
// a shortcut is saved as a text file holding its target, working folder, arguments and icon, a line each.
namespace IWshRuntimeLibrary
{
    using System.IO;

    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }

        string Arguments { get; set; }

        string IconLocation { get; set; }

        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string pathLink;

            public WshShortcut(string pathLink)
            {
                this.pathLink = pathLink;
            }

            public string TargetPath { get; set; }

            public string WorkingDirectory { get; set; }

            public string Arguments { get; set; }

            public string IconLocation { get; set; }

            public void Save()
            {
                File.WriteAllLines(pathLink, new[] { TargetPath, WorkingDirectory, Arguments, IconLocation });
            }
        }
    }
}
