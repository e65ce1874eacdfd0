// Stand-in for the vendor's ClickOnce publishing tool: writes a folder of files as a deployment in the two layouts that
// RalreVik reads, with each file's size and SHA-256 digest in the application manifest (a file in a subfolder named with \):
// web:   Name.application + Application Files\Name_a_b_c_d\Exe.manifest + each file as file.deploy
// share: Name_a.b.c.d\ holding Name.application, Exe.manifest and the plain files
namespace Vendor
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Xml.Linq;

    public static class Publisher
    {
        private static readonly XNamespace asmv1 = "urn:schemas-microsoft-com:asm.v1";
        private static readonly XNamespace asmv2 = "urn:schemas-microsoft-com:asm.v2";
        private static readonly XNamespace dsig = "http://www.w3.org/2000/09/xmldsig#";
        private static readonly XNamespace clickonce = "urn:schemas-microsoft-com:clickonce.v1";

        /// <param name="association">none, or extension, description, progid and defaultIcon of a file association</param>
        public static void Publish(string from, string to, string name, string exe, string version, params string[] association)
        {
            var files = Directory.GetFiles(from, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(from, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            // This application manifest has no entryPoint element, unlike ClickOnce application
            // manifests, which carry one to name the program to start.
            var manifest = Assembly(exe, version,
                files.Select(f => f == exe
                    ? new XElement(asmv2 + "dependency", new XElement(asmv2 + "dependentAssembly",
                        new XAttribute("dependencyType", "install"), new XAttribute("codebase", f), new XAttribute("size", new FileInfo(Path.Combine(from, f)).Length),
                        new XElement(asmv2 + "assemblyIdentity", new XAttribute("name", Path.GetFileNameWithoutExtension(f)), new XAttribute("version", version)),
                        Hash(Path.Combine(from, f))))
                    : new XElement(asmv2 + "file", new XAttribute("name", f.Replace('/', '\\')), new XAttribute("size", new FileInfo(Path.Combine(from, f)).Length), Hash(Path.Combine(from, f)))),
                association.Length == 4
                    ? new XElement(clickonce + "fileAssociation", new XAttribute("extension", association[0]), new XAttribute("description", association[1]), new XAttribute("progid", association[2]), new XAttribute("defaultIcon", association[3]))
                    : null);

            var webFolder = Path.Combine(to, "Application Files", name + "_" + version.Replace('.', '_'));
            var shareFolder = Path.Combine(to, name + "_" + version);
            foreach (var folder in new[] { webFolder, shareFolder })
            {
                Directory.CreateDirectory(folder);
                manifest.Save(Path.Combine(folder, exe + ".manifest"));
                foreach (var f in files)
                {
                    var target = Path.Combine(folder, folder == webFolder ? f + ".deploy" : f);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(from, f), target, true);
                }
            }
            Deployment(name, exe, version, "Application Files\\" + Path.GetFileName(webFolder) + "\\" + exe + ".manifest").Save(Path.Combine(to, name + ".application"));
            Deployment(name, exe, version, exe + ".manifest").Save(Path.Combine(shareFolder, name + ".application"));
        }

        private static XElement Deployment(string name, string exe, string version, string codebase)
        {
            return Assembly(name + ".application", version,
                new XElement(asmv2 + "dependency", new XElement(asmv2 + "dependentAssembly",
                    new XAttribute("dependencyType", "install"), new XAttribute("codebase", codebase),
                    new XElement(asmv2 + "assemblyIdentity", new XAttribute("name", exe), new XAttribute("version", version)))));
        }

        private static XElement Assembly(string identity, string version, params object[] content)
        {
            return new XElement(asmv1 + "assembly",
                new XAttribute(XNamespace.Xmlns + "asmv1", asmv1), new XAttribute("xmlns", asmv2), new XAttribute(XNamespace.Xmlns + "dsig", dsig), new XAttribute("manifestVersion", "1.0"),
                new XElement(asmv1 + "assemblyIdentity", new XAttribute("name", identity), new XAttribute("version", version)),
                content);
        }

        private static XElement Hash(string file)
        {
            // This hash holds only DigestMethod and DigestValue. ClickOnce's own manifests also
            // carry dsig:Transforms naming the identity transform.
            return new XElement(asmv2 + "hash",
                new XElement(dsig + "DigestMethod", new XAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha256")),
                new XElement(dsig + "DigestValue", Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(file)))));
        }
    }
}
