// Stand-in for the vendor's program that RalreVik installs: each start appends its own path and arguments to started.txt beside it.
namespace Demo
{
    using System;
    using System.IO;
    using System.Reflection;

    static class Program
    {
        static void Main(string[] args)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "started.txt"), exe + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
