/*
 * Launches one of several configured programs after bringing both itself and the chosen program up
 * to date from ClickOnce-style deployment manifests. The constructor merges the settings XML files
 * and takes a software prefix and a channel name from the command line. On load, a self-update
 * worker checks the launcher's own files; if it does not restart the launcher, its completion
 * handler fills the software list and either starts the program update at once or waits for the
 * Start button. The program update stages files in a "~"-prefixed folder, checks sizes and digests
 * against the manifest, renames the folder to its final versioned name, writes shortcuts and file
 * associations, prunes older version folders and starts the program. A third worker cycles news
 * items in the embedded browser meanwhile, and workers reach controls through Invoke or progress
 * events.
 */
namespace RalreVik
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using IWshRuntimeLibrary;
    using Microsoft.Win32;
    using Newtonsoft.Json;

    public class Form1 : Form
    {
        /// <summary>
        /// Created in the constructor with the executable's folder, then written to from the UI
        /// thread and from all three background workers.
        /// </summary>
        Logger log;

        /// <summary>
        /// Full path of the running assembly; the settings file names, the launcher's own
        /// ".manifest" file, the shortcut target and the restart after self-update all derive from
        /// it.
        /// </summary>
        string exeName;
        /// <summary>
        /// Root folder in which settings, lock files, staging folders and every versioned program
        /// folder live side by side.
        /// </summary>
        string exeFolder;

        /// <summary>
        /// Base settings file, named after the executable without its extension, e.g. "Upd.exe"
        /// gives "Upd.xml" in the same folder.
        /// </summary>
        string settingsFile;
        /// <summary>
        /// Per-user choices such as ForceUpdate; the only settings file this class writes back,
        /// e.g. "Upd.exe" gives "UpdSettings.xml".
        /// </summary>
        string userSettingsFile;

        /// <summary>
        /// First command-line argument, matched case-insensitively against each Software element's
        /// prefix; null when the launcher is started without arguments.
        /// </summary>
        string selectedSoftware;
        /// <summary>
        /// Second command-line argument, matched case-insensitively against Channel names when the
        /// channel list is built; null when absent.
        /// </summary>
        string selectedChannel;

        /// <summary>
        /// Merged settings: the root "url" attribute locates the launcher's own deployment
        /// manifest, and each Software element (prefix, name, optional about) holds Channel
        /// elements with name, url and optional shortcut.
        /// </summary>
        XDocument xdSettings;
        /// <summary>
        /// Holds Settings elements named ForceUpdate, optionally narrowed by software and channel
        /// attributes, which decide whether the update dialog is shown.
        /// </summary>
        XDocument xdUserSettings;

        /// <summary>
        /// XML namespaces used to walk deployment and application manifests: asmv1 for the assembly
        /// root and its identity, asmv2 for dependencies, files and hashes, dsig for digest method
        /// and value, and the ClickOnce one for file associations.
        /// </summary>
        static XNamespace nsclickonce = "urn:schemas-microsoft-com:clickonce.v1";
        static XNamespace asmv1 = "urn:schemas-microsoft-com:asm.v1";
        static XNamespace asmv2 = "urn:schemas-microsoft-com:asm.v2";
        static XNamespace dsig = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>
        /// Random GUID in "N" format (32 hex digits, no hyphens), created once per run and passed
        /// to both WebClientEx instances.
        /// </summary>
        string AntiCacheCode;

        /// <summary>
        /// Outcome of an update worker; the self-update worker returns the bare value, while the
        /// program update wraps it in a tuple with a message and the path of the program to start.
        /// </summary>
        enum UpdateResult
        {
            CurrentVersionInstalled,
            Updated,
            UpdateError,
            UpdateSkipped,
            /// <summary>
            /// Set when the manifest cannot be downloaded or, for a file share, when no version
            /// folder matches; the self-update treats it like an up-to-date launcher.
            /// </summary>
            CantLoadManifest,
            /// <summary>
            /// Set when the lock file for the target version cannot be created exclusively, which
            /// normally means another instance is updating the same version.
            /// </summary>
            ParallelUpdate,
        }

        /// <summary>
        /// One entry of an application manifest, paired with the same relative path under a chosen
        /// local folder, so remote and local size and digest can be compared.
        /// </summary>
        private class UpdateFileInfo
        {
            /// <summary>
            /// A dependentAssembly entry takes its path from codebase and a file entry from name;
            /// the size attribute and the hash elements must be present, otherwise parsing or
            /// navigation throws here.
            /// </summary>
            public UpdateFileInfo(XElement xe, string localFolder)
            {
                this.Name = xe.Name.LocalName == "dependentAssembly" ? xe.Attribute("codebase").Value : xe.Attribute("name").Value;
                this.RemoteSize = long.Parse(xe.Attribute("size").Value);
                this.DigestMethod = xe.Element(Form1.asmv2 + "hash").Element(Form1.dsig + "DigestMethod").Attribute("Algorithm").Value;
                this.RemoteDigestValue = xe.Element(Form1.asmv2 + "hash").Element(Form1.dsig + "DigestValue").Value;

                // Name may contain subfolders with backslashes, e.g. "lib\a.dll", which
                // Path.Combine joins under the local folder.
                var fi = new FileInfo(Path.Combine(localFolder, this.Name));
                this.LocalFullName = fi.FullName;
                // -1 marks a missing file, so it never equals a non-negative manifest size and the
                // entry is treated as changed.
                this.LocalSize = fi.Exists ? fi.Length : -1;
            }

            public string LocalFullName { get; private set; }

            public string Name { get; private set; }

            public long RemoteSize { get; private set; }

            public long LocalSize { get; private set; }

            public string DigestMethod { get; private set; }

            public string RemoteDigestValue { get; private set; }

            private string _LocalDigestValue;
            /// <summary>
            /// Hashes the local file on first read and caches the result; null when the file is
            /// missing or unreadable, which never equals the manifest's digest string. Callers test
            /// size first with short-circuit operators, so large files are hashed only when sizes
            /// already match.
            /// </summary>
            public string LocalDigestValue
            {
                get
                {
                    if (_LocalDigestValue == null)
                    {
                        _LocalDigestValue = GetHash(LocalFullName, DigestMethod);
                    }
                    return _LocalDigestValue;
                }
            }
        }

        /// <summary>
        /// Combo box entry keeping the settings element behind each visible name; ToString supplies
        /// the text the ComboBox shows.
        /// </summary>
        private class ComboBoxItem
        {
            public XElement xe;

            public string Name;

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Shape of each element of the news JSON array; only content is used, and it must be
        /// well-formed XML because it is parsed with XDocument.Parse.
        /// </summary>
        private class JsonNews
        {
            public string content { get; set; }
        }

        /// <summary>
        /// Order matters: settings must be merged and command-line values read before the Load
        /// handler starts the workers that use them.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            try
            {
                // Silences the click sound of the embedded browser for this process; the returned
                // status is ignored and any exception is swallowed, so a failure only leaves the
                // sound on.
                CoInternetSetFeatureEnabled(FEATURE_DISABLE_NAVIGATION_SOUNDS, SET_FEATURE_ON_PROCESS, true);
            }
            catch
            {
            }

            this.AntiCacheCode = Guid.NewGuid().ToString("N");

            // GetFullPath normalises the location so the folder and name derived below are
            // absolute.
            exeName = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            exeFolder = Path.GetDirectoryName(exeName);

            settingsFile = Path.Combine(exeFolder, Path.GetFileNameWithoutExtension(exeName) + ".xml");
            userSettingsFile = Path.Combine(exeFolder, Path.GetFileNameWithoutExtension(exeName) + "Settings.xml");

            log = new Logger(exeFolder);

            try
            {
                // A missing or malformed file falls back to an empty root; the url attribute must
                // then come from an extension file, or reading it in the self-update worker
                // throws.
                xdSettings = XDocument.Load(settingsFile);
            }
            catch
            {
                xdSettings = XDocument.Parse("<RalreVik />");
            }

            // Пользовательские настройки
            try
            {
                // A missing file yields an empty root, and a later Save creates the file.
                xdUserSettings = XDocument.Load(userSettingsFile);
            }
            catch
            {
                xdUserSettings = XDocument.Parse("<RalreVikSettings />");
            }

            // Дополнительные настройки
            foreach (var f in Directory.GetFiles(exeFolder, Path.GetFileNameWithoutExtension(exeName) + "_*.xml"))
            {
                // Each "<name>_*.xml" file is merged in the order Directory.GetFiles returns them;
                // an error stops the rest of that file only, and changes already applied from it
                // stay.
                try
                {
                    XDocument xdExtSettings = XDocument.Load(f);
                    // A later extension file overwrites the url set by an earlier one.
                    if (xdExtSettings.Root.Attribute("url") != null)
                    {
                        xdSettings.Root.SetAttributeValue("url", xdExtSettings.Root.Attribute("url").Value);
                    }
                    // Software entries without a prefix are ignored, since the prefix is the merge
                    // key.
                    foreach (var xeUserSoftware in xdExtSettings.Root.Elements("Software").Where(e => e.Attribute("prefix") != null))
                    {
                        // Looks for a base entry with the same prefix; an unknown prefix is
                        // appended whole, channels included.
                        XElement xeSoftware = xdSettings.Root.Elements("Software").FirstOrDefault(e => e.Attribute("prefix") != null && e.Attribute("prefix").Value == xeUserSoftware.Attribute("prefix").Value);
                        if (xeSoftware == null)
                        {
                            xdSettings.Root.Add(xeUserSoftware);
                            continue;
                        }
                        // An extension entry with a missing or empty name deletes the matching
                        // base entry, e.g. an extension holding only prefix "tool" removes that
                        // program from the list.
                        if (xeUserSoftware.Attribute("name") == null || string.IsNullOrEmpty(xeUserSoftware.Attribute("name").Value))
                        {
                            xeSoftware.Remove();
                            continue;
                        }
                        // For a known prefix only channels are merged; the extension's name and
                        // about attributes do not replace the base ones.
                        foreach (var xeUserSoftwareChannel in xeUserSoftware.Elements("Channel").Where(e => e.Attribute("name") != null))
                        {
                            XElement xeSoftwareChannel = xeSoftware.Elements("Channel").FirstOrDefault(e => e.Attribute("name") != null && e.Attribute("name").Value == xeUserSoftwareChannel.Attribute("name").Value);
                            if (xeSoftwareChannel == null)
                            {
                                xeSoftware.Add(xeUserSoftwareChannel);
                                continue;
                            }
                            // Inserting before and then removing replaces a same-named channel in
                            // place, so its position in the channel list is kept; e.g. base
                            // channels stable, beta plus an extension beta keep that order.
                            xeSoftwareChannel.AddBeforeSelf(xeUserSoftwareChannel);
                            xeSoftwareChannel.Remove();
                        }
                    }
                }
                catch
                {
                }
            }

            // Element 0 is the executable path, so the first user argument is at index 1; a
            // shortcut built below passes "prefix channel" here.
            var args = Environment.GetCommandLineArgs();
            selectedSoftware = args.Length > 1 ? args[1] : null;
            selectedChannel = args.Length > 2 ? args[2] : null;

            // Gives the default proxy the current user's credentials so downloads through an
            // authenticating proxy can succeed.
            IWebProxy p = WebRequest.DefaultWebProxy;
            if (p != null)
            {
                p.Credentials = CredentialCache.DefaultCredentials;
            }
        }

        /// <summary>
        /// Starts self-update and news together; the program update is started only after
        /// self-update completes, so the launcher is current before any program is touched.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Set here so the header shows the check before the worker's first Invoke updates it.
            lUpdateHeader.Text = "Проверка версии модуля обновления";
            bwSelfUpdate.RunWorkerAsync();
            bwNews.RunWorkerAsync();
        }

        /// <summary>
        /// Returns the Base64 digest of a file, the form manifest DigestValue elements use. Null,
        /// empty and the SHA-1 URI select SHA-1, so callers pass null for a plain content
        /// comparison; the SHA-256 URI selects SHA-256. Any other algorithm throws
        /// NotSupportedException before the try, so it reaches the caller, while an unreadable or
        /// missing file returns null.
        /// </summary>
        public static string GetHash(string file, string alg)
        {
            HashAlgorithm ha = null;

            switch (alg)
            {
                case null:
                case "":
                case "http://www.w3.org/2000/09/xmldsig#sha1":
                    ha = new SHA1Managed();
                    break;

                case "http://www.w3.org/2000/09/xmldsig#sha256":
                    ha = new SHA256Managed();
                    break;

                default:
                    throw new NotSupportedException("Неизвестный алгоритм: " + alg);
            }

            try
            {
                byte[] arr;
                using (FileStream fs = File.OpenRead(file))
                {
                    arr = ha.ComputeHash(fs);
                }
                ha.Dispose();
                return Convert.ToBase64String(arr, Base64FormattingOptions.None);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when every install dependentAssembly and every file entry in the given manifest
        /// matches size and digest under localFolder; false for a null manifest or any missing or
        /// differing file. A manifest with no entries gives true, and an assembly without a
        /// dependencyType attribute throws.
        /// </summary>
        private bool CompareManifest(XDocument xdManifest, string localFolder)
        {
            if (xdManifest == null)
            {
                return false;
            }
            var lfi = new List<UpdateFileInfo>();
            foreach (var xe in xdManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "dependentAssembly").Where(e => e.Attribute("dependencyType").Value == "install"))
            {
                lfi.Add(new UpdateFileInfo(xe, localFolder));
            }
            foreach (var xe in xdManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "file"))
            {
                lfi.Add(new UpdateFileInfo(xe, localFolder));
            }
            // Size is compared first so a file is hashed only when its size already matches.
            return !lfi.Any(e => e.LocalSize != e.RemoteSize || e.LocalDigestValue != e.RemoteDigestValue);
        }

        /// <summary>
        /// Cleans leftovers, compares the launcher with the deployment manifest at the settings
        /// url, and when needed stages the new files in a versioned folder, checks them and copies
        /// changed ones over the running installation. The result is a bare UpdateResult read by
        /// bwSelfUpdate_RunWorkerCompleted.
        /// </summary>
        private void bwSelfUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = sender as BackgroundWorker;

            log.AddToLog(Logger.LogLevel.Info, string.Format("Запущен процесс самообновления"));

            // Controls belong to the UI thread, so the worker changes the header through Invoke.
            this.Invoke(new Action(() =>
            {
                lUpdateHeader.Text = "Инициализация";
            }));

            // Удаление ненужных папок и файлов
            foreach (var f in Directory.GetDirectories(exeFolder, "RalreVik.*", SearchOption.TopDirectoryOnly))
            {
                // Folders with the self-update prefix are staging folders from earlier
                // self-updates, whether they finished or not, so they are removed before a new
                // check.
                log.AddToLog(Logger.LogLevel.Info, string.Format("Найден каталог для удаления: {0}", f));

                // A negative percentage leaves the progress bar alone but updates the detail
                // label, bypassing the one-second throttle in bw_ProgressChanged.
                bw.ReportProgress(-1, f);

                try
                {
                    Directory.Delete(f, true);
                }
                catch (Exception ex)
                {
                    log.AddToLog(Logger.LogLevel.Error, string.Format("Не удалось удалить каталог {0}", f), ex);
                }
            }
            // Files renamed aside during an earlier copy are deleted now that the processes using
            // them have ended; the search covers all subfolders, program version folders included.
            foreach (var f in Directory.GetFiles(exeFolder, "*.deleteme", SearchOption.AllDirectories))
            {
                log.AddToLog(Logger.LogLevel.Info, string.Format("Найден файл для удаления: {0}", f));

                bw.ReportProgress(-1, f);

                try
                {
                    // A file still in use fails here and is only logged, so it waits for a later
                    // run.
                    File.Delete(f);
                }
                catch (Exception ex)
                {
                    log.AddToLog(Logger.LogLevel.Error, string.Format("Не удалось удалить файл {0}", f), ex);
                }
            }

            this.Invoke(new Action(() =>
            {
                lUpdateHeader.Text = "Проверка версии модуля обновления";
            }));

            // Kept to rebuild the application manifest address from scheme, authority and path
            // later on.
            Uri remoteUri = new Uri(xdSettings.Root.Attribute("url").Value);

            Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

            XDocument xdManifest = null;
            try
            {
                // A missing or unreadable manifest leaves null, which makes CompareManifest return
                // false, so an equal version is treated as needing an update.
                xdManifest = XDocument.Load(exeName + ".manifest");
            }
            catch(Exception ex)
            {
                log.AddToLog(Logger.LogLevel.Error, "Ошибка при загрузке информации о программе", ex);
            }

            log.AddToLog(Logger.LogLevel.Info, string.Format("Текущая версия программы обновления: {0}", currentVersion));

            this.Invoke(new Action(() =>
            {
                this.Text += ": " + currentVersion.ToString();
            }));

            using (var wc = new WebClientEx(AntiCacheCode))
            {
                string sRemoteAppManifest = xdSettings.Root.Attribute("url").Value;

                bw.ReportProgress(0, "загрузка описания пакета");

                log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка {0}", sRemoteAppManifest));

                string sContent;
                try
                {
                    // A download failure ends the worker with CantLoadManifest, and the completion
                    // handler then carries on with the installed launcher.
                    sContent = wc.DownloadString(sRemoteAppManifest);
                }
                catch (Exception ex)
                {
                    log.AddToLog(Logger.LogLevel.Error, string.Format("Ошибка при загрузке: {0}", ex.Message), ex);

                    e.Result = UpdateResult.CantLoadManifest;
                    return;
                }

                // The downloaded text only feeds this log line; the document is parsed below by
                // loading the address again.
                log.AddToLog(Logger.LogLevel.Info, string.Format("Загружено {0} байт", sContent.Length));

                log.AddToLog(Logger.LogLevel.Info, string.Format("Чтение файла {0}", sRemoteAppManifest));

                XDocument xdRemoteManifest = XDocument.Load(sRemoteAppManifest);
                // The version comes from the deployment manifest's assemblyIdentity; Version.Parse
                // throws on a missing or malformed value, which ends the worker with an error.
                Version remoteVersion = Version.Parse(xdRemoteManifest.Element(asmv1 + "assembly").Element(asmv1 + "assemblyIdentity").Attribute("version").Value);

                log.AddToLog(Logger.LogLevel.Info, string.Format("Версия программы обновления на сервере: {0}", remoteVersion));

                if (remoteVersion < currentVersion || (remoteVersion == currentVersion && CompareManifest(xdManifest, exeFolder)) || Debugger.IsAttached)
                {
                    log.AddToLog(Logger.LogLevel.Info, string.Format("Обновление программы обновления не требуется"));

                    e.Result = UpdateResult.CurrentVersionInstalled;
                    return;
                }

                // FileShare.None makes a second instance fail here, and DeleteOnClose removes the
                // file when the stream is disposed at the end of the using block.
                var lockfile = Path.Combine(exeFolder, "RalreVik." + remoteVersion.ToString()) + ".lock";
                FileStream fsLockFile;
                try
                {
                    fsLockFile = new FileStream(lockfile, FileMode.Create, FileAccess.Write, FileShare.None, 1024, FileOptions.DeleteOnClose);
                }
                catch (Exception ex)
                {
                    log.AddToLog(Logger.LogLevel.Error, string.Format("Обновление программы обновления невозможно: " + ex.Message));

                    e.Result = UpdateResult.ParallelUpdate;
                    return;
                }
                using (fsLockFile)
                {
                    // An existing staging folder is reused; its files are overwritten by the
                    // copies and downloads below.
                    string fullNewFolder = Path.Combine(exeFolder, "RalreVik." + remoteVersion.ToString());
                    if (!Directory.Exists(fullNewFolder))
                    {
                        log.AddToLog(Logger.LogLevel.Info, string.Format("Создается временный каталог {0}", fullNewFolder));

                        Directory.CreateDirectory(fullNewFolder);
                    }

                    // The first dependentAssembly of the first dependency points to the
                    // application manifest through its codebase.
                    var xeAsbly = xdRemoteManifest.Element(asmv1 + "assembly").Element(asmv2 + "dependency").Element(asmv2 + "dependentAssembly");

                    sRemoteAppManifest = remoteUri.Scheme + "://" + remoteUri.Authority + string.Join("", remoteUri.Segments.Take(remoteUri.Segments.Length - 1)) + xeAsbly.Attribute("codebase").Value.Replace("\\", "/");

                    string remoteFolder = sRemoteAppManifest.Substring(0, sRemoteAppManifest.LastIndexOf('/') + 1);

                    bw.ReportProgress(0, sRemoteAppManifest);
                    // The application manifest is saved at the root of the staging folder under
                    // its own file name.
                    string fullAppManifestName = Path.Combine(fullNewFolder, sRemoteAppManifest.Substring(1 + sRemoteAppManifest.LastIndexOf('/')));
                    log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка {0} в {1}", sRemoteAppManifest, fullAppManifestName));
                    Directory.CreateDirectory(Path.GetDirectoryName(fullAppManifestName));
                    wc.DownloadFile(sRemoteAppManifest, fullAppManifestName);
                    FileInfo fi = new FileInfo(fullAppManifestName);

                    log.AddToLog(Logger.LogLevel.Info, string.Format("Загружено {0} байт", fi.Length));

                    log.AddToLog(Logger.LogLevel.Info, string.Format("Чтение файла {0}", fullAppManifestName));

                    XDocument xdRemoteAppManifest = XDocument.Load(fullAppManifestName);

                    // Entries are measured against the installed launcher folder, so unchanged
                    // files can be copied locally instead of downloaded.
                    List<UpdateFileInfo> lfi = new List<UpdateFileInfo>();
                    foreach (var xe in xdRemoteAppManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "dependentAssembly").Where(e1 => e1.Attribute("dependencyType").Value == "install"))
                    {
                        lfi.Add(new UpdateFileInfo(xe, exeFolder));
                    }
                    foreach (var xe in xdRemoteAppManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "file"))
                    {
                        lfi.Add(new UpdateFileInfo(xe, exeFolder));
                    }

                    // Определяем размер загружаемых данных
                    long totalSize = lfi.Sum(en => en.RemoteSize);
                    // Sum of sizes of the entries already handled; with sizes 300 and 700 the
                    // percentages reported are 0 and then 30.
                    long transferred = 0;

                    bool allLoaded = true;
                    foreach (var ufi in lfi)
                    {
                        // The empty text clears the detail label whenever the throttle lets the
                        // update through.
                        bw.ReportProgress((int)((transferred * 100) / totalSize), "");

                        transferred += ufi.RemoteSize;
                        // Creates any subfolder named in the entry's relative path.
                        Directory.CreateDirectory(Path.GetDirectoryName(fullNewFolder + "\\" + ufi.Name));

                        // An installed file that already matches is copied into the staging
                        // folder; if the copy fails the code falls through and downloads it
                        // instead.
                        if (ufi.LocalSize == ufi.RemoteSize && ufi.LocalDigestValue == ufi.RemoteDigestValue)
                        {
                            try
                            {
                                log.AddToLog(Logger.LogLevel.Info, string.Format("Копирование файла {0} в {1}", ufi.Name, fullNewFolder + "\\" + ufi.Name));

                                File.Copy(ufi.LocalFullName, fullNewFolder + "\\" + ufi.Name, true);
                                continue;
                            }
                            catch (Exception ex)
                            {
                                log.AddToLog(Logger.LogLevel.Error, string.Format("Не удалось скопировать файл {0} в {1}: {2}", ufi.Name, fullNewFolder + "\\" + ufi.Name, ex.Message));
                            }
                        }

                        bw.ReportProgress(-1, "Загрузка файла " + ufi.Name);

                        log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка файла {0} в {1}", remoteFolder + ufi.Name.Replace("\\", "/") + ".deploy", fullNewFolder + "\\" + ufi.Name));

                        // Packages store each file with a ".deploy" suffix on the server; the
                        // local copy is saved without it.
                        wc.DownloadFile(remoteFolder + ufi.Name.Replace("\\", "/") + ".deploy", fullNewFolder + "\\" + ufi.Name);

                        FileInfo fiN = new FileInfo(fullNewFolder + "\\" + ufi.Name);
                        // Existence, size and digest with the manifest's algorithm are all
                        // checked; a mismatch is logged and the loop continues so every bad file
                        // appears in the log.
                        if (!fiN.Exists || fiN.Length != ufi.RemoteSize || ufi.RemoteDigestValue != GetHash(fullNewFolder + "\\" + ufi.Name, ufi.DigestMethod))
                        {
                            allLoaded = false;

                            log.AddToLog(Logger.LogLevel.Error, string.Format("Ошибка при загрузке файла {0}: данные не совпадают с описанием!", ufi.Name));
                        }
                    }

                    if (!allLoaded)
                    {
                        // The staging folder is left as it is; the cleanup at the start of the
                        // next self-update deletes it.
                        e.Result = UpdateResult.UpdateError;
                        return;
                    }

                    // Копируем в рабочий каталог
                    bool anyUpdated = false;
                    // Copies every staged file, the application manifest included, to the same
                    // relative path in the launcher folder; if that manifest's name is the
                    // executable name plus ".manifest", the next run compares against the new
                    // list.
                    foreach (var file in Directory.GetFiles(fullNewFolder, "*", SearchOption.AllDirectories))
                    {
                        // Despite its name, this is the SHA-1 of the staged source file, compared
                        // with the installed copy to skip identical files.
                        var hashDest = GetHash(file, null);
                        // Strips the staging folder and its separator, e.g.
                        // "...\<staging>\lib\a.dll" gives "lib\a.dll".
                        var pathDest = file.Substring(fullNewFolder.Length + 1);
                        var fullPathDest = Path.Combine(exeFolder, pathDest);
                        if (File.Exists(fullPathDest))
                        {
                            if (GetHash(fullPathDest, null) == hashDest)
                            {
                                continue;
                            }
                            // File.Move fails when the target exists, so an earlier ".deleteme"
                            // copy has to go first.
                            if (File.Exists(fullPathDest + ".deleteme"))
                            {
                                log.AddToLog(Logger.LogLevel.Info, string.Format("Удаление файла {0}.deleteme", fullPathDest));

                                try
                                {
                                    File.Delete(fullPathDest + ".deleteme");
                                }
                                catch (Exception ex)
                                {
                                    log.AddToLog(Logger.LogLevel.Error, string.Format("Не удалось удалить файл {0}.deleteme: {1}", fullPathDest, ex.Message));
                                }
                            }
                            log.AddToLog(Logger.LogLevel.Info, string.Format("Переименование файла {0} в {0}.deleteme", pathDest));

                            try
                            {
                                // Moving the current file aside frees its name for the copy below;
                                // the renamed file is deleted by the cleanup at the start of a
                                // later run.
                                File.Move(fullPathDest, fullPathDest + ".deleteme");
                            }
                            catch (Exception ex)
                            {
                                log.AddToLog(Logger.LogLevel.Error, string.Format("Не удалось переименовать файл {0} в {0}.deleteme: {1}", fullPathDest, ex.Message));
                            }
                        }
                        try
                        {
                            log.AddToLog(Logger.LogLevel.Info, string.Format("Копирование файла {0} в {1}", file, pathDest));

                            Directory.CreateDirectory(Path.GetDirectoryName(fullPathDest));
                            // If the rename failed because the file is locked, this copy can fail
                            // too; it is logged and the loop moves on.
                            File.Copy(file, fullPathDest, true);
                            anyUpdated = true;
                        }
                        catch (Exception ex)
                        {
                            log.AddToLog(Logger.LogLevel.Error, string.Format("Не удалось скопировать файл {0} в {1}: {2}", file, fullPathDest, ex.Message));
                        }
                    }
                    // Only copies count, so a higher remote version whose files are all identical
                    // to the installed ones still ends as UpdateError.
                    if (!anyUpdated)
                    {
                        e.Result = UpdateResult.UpdateError;
                        return;
                    }

                    e.Result = UpdateResult.Updated;
                }
            }
        }

        /// <summary>
        /// Shared by both update workers. Positive percentages are applied at most once a second,
        /// while zero and negative values always go through; a negative value changes only the
        /// label. E.g. 45 arriving 0.3 s after the last applied update is dropped, text included.
        /// </summary>
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if ((DateTime.Now - dtLastTick).TotalSeconds > 1 || e.ProgressPercentage <= 0)
            {
                if (e.ProgressPercentage >= 0)
                {
                    pbUpdate.Value = e.ProgressPercentage;
                }
                var s = e.UserState as string;
                if (s != null)
                {
                    lUpdateDetails.Text = s;
                }
                dtLastTick = DateTime.Now;
            }
        }

        /// <summary>
        /// Exit codes 4 for cancellation and 5 for an error end the process; otherwise the result
        /// decides whether to restart, show the selection or report a failure.
        /// </summary>
        void bwSelfUpdate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Lets pending progress messages be drawn before the handler changes the controls.
            Application.DoEvents();

            if (e.Cancelled)
            {
                log.AddToLog(Logger.LogLevel.Warning, string.Format("Обновление отменено"));

                Environment.Exit(4);
                return;
            }
            else if (e.Error != null)
            {
                log.AddToLog(Logger.LogLevel.Warning, string.Format("Обновление завершено ошибкой: " + e.Error.Message), e.Error);

                MessageBox.Show(e.Error.Message, "Обновление не удалось");
                Environment.Exit(5);
                return;
            }

            pbUpdate.Value = 0;
            lUpdateHeader.Text = "";
            lUpdateDetails.Text = "";
            // The result is a bare UpdateResult here, unlike the tuple bwUpdate returns.
            switch ((UpdateResult)e.Result)
            {
                case UpdateResult.CantLoadManifest:
                case UpdateResult.CurrentVersionInstalled:
                    {
                        if ((UpdateResult)e.Result == UpdateResult.CantLoadManifest)
                        {
                            lUpdateHeader.Text = "Не удалось связаться с сервером обновления.";
                        }

                        // Each Software element needs a name attribute; the one whose prefix
                        // matches the first argument is selected, which fills the channel list
                        // through cbSoftware_SelectedIndexChanged.
                        cbSoftware.Items.Clear();
                        foreach (var xeSoftware in xdSettings.Root.Elements("Software"))
                        {
                            int id = cbSoftware.Items.Add(new ComboBoxItem() { xe = xeSoftware, Name = xeSoftware.Attribute("name").Value });
                            if (xeSoftware.Attribute("prefix") != null && string.Compare(xeSoftware.Attribute("prefix").Value, this.selectedSoftware, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                cbSoftware.SelectedIndex = id;
                            }
                        }
                        // With a preselected program and either a single hidden channel or a
                        // matched channel, the update starts without user input; e.g. a shortcut
                        // passing "tool stable" goes straight to updating and launching.
                        if (cbSoftware.SelectedItem != null && (!cbChannel.Visible || cbChannel.SelectedItem != null))
                        {
                            bwUpdate.RunWorkerAsync();
                        }
                        else
                        {
                            // Otherwise the first entries are preselected and the controls enabled
                            // so the user chooses and presses Start.
                            if (cbSoftware.SelectedItem == null)
                                cbSoftware.SelectedIndex = 0;
                            if (cbChannel.SelectedItem == null)
                                cbChannel.SelectedIndex = 0;
                            lSoftware.Enabled = cbSoftware.Enabled = lChannel.Enabled = cbChannel.Enabled = bStart.Enabled = true;
                        }
                    }
                    break;

                case UpdateResult.Updated:
                    {
                        // After a successful self-update the launcher starts its new copy with the
                        // same arguments and exits with code 1.
                        lUpdateHeader.Text = "Программа обновления перезапускается...";
                        // Stops the news loop at its next check; the process exits right after
                        // anyway.
                        bwNews.CancelAsync();
                        Application.DoEvents();

                        log.AddToLog(Logger.LogLevel.Info, string.Format("Самообновление завершено, перезапуск"));

                        // Join turns a null argument into an empty string and Trim drops the
                        // trailing space, e.g. ("tool", null) gives "tool".
                        Process.Start(exeName, string.Join(" ", selectedSoftware, selectedChannel).Trim());
                        Application.DoEvents();
                        Environment.Exit(1);
                        return;
                    }

                case UpdateResult.UpdateError:
                    // The selection controls stay disabled, so the launcher goes no further in
                    // this run.
                    lUpdateHeader.Text = "При самообновлении произошла ошибка.";
                    break;

                case UpdateResult.ParallelUpdate:
                    lUpdateHeader.Text = "Обнаружено параллельное обновление - закройте другие экземпляры программы.";
                    break;
            }
        }

        /// <summary>
        /// Installs or updates the selected program and channel, returning a tuple of result, an
        /// optional message for the header, and the path of the program to start. A file: channel
        /// url reads version folders from a share; any other url reads a deployment manifest over
        /// HTTP. Both paths stage into "~prefix.channel.version", check files, rename the folder,
        /// then write shortcuts, associations and prune old folders.
        /// </summary>
        void bwUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = sender as BackgroundWorker;

            log.AddToLog(Logger.LogLevel.Info, string.Format("Запущен процесс обновления"));

            XElement software = null;
            XElement channel = null;
            // The combo boxes are read on the UI thread; the worker blocks until the values are
            // copied into these locals.
            this.Invoke(new Action(() =>
            {
                software = (cbSoftware.SelectedItem as ComboBoxItem).xe;
                channel = (cbChannel.SelectedItem as ComboBoxItem).xe;
            }));
            // The prefix names the version folders, e.g. "tool.stable.2.0.1.7", so a Software
            // element without it throws here.
            var softwarePrefix = software.Attribute("prefix").Value;

            log.AddToLog(Logger.LogLevel.Info, string.Format("ПО: {0}", softwarePrefix));

            var channelName = channel.Attribute("name").Value;

            log.AddToLog(Logger.LogLevel.Info, string.Format("Канал: {0}", channelName));

            this.Invoke(new Action(() =>
            {
                lUpdateHeader.Text = "Проверка версии " + software.Attribute("name").Value;
            }));

            string sRemoteAppManifest = channel.Attribute("url").Value;
            Uri remoteUri = new Uri(sRemoteAppManifest);

            sRemoteAppManifest = sRemoteAppManifest.Substring(sRemoteAppManifest.LastIndexOf('/') + 1);

            // Starts at 0.0 so any installed version is newer; it stays 0.0 and
            // latestVersionAppFile stays empty when nothing is installed yet.
            Version latestVersion = new Version();
            var latestVersionAppFile = "";
            foreach (var dir in Directory.GetDirectories(exeFolder, softwarePrefix + "." + channelName + ".*"))
            {
                try
                {
                    // For a file share the folder's first .application file is used, because names
                    // there are not derived from the url; otherwise the name from the channel url
                    // is used.
                    var xdLatestAppManifest = XDocument.Load(remoteUri.Scheme == "file" ? Directory.GetFiles(dir, "*.application")[0] : Path.Combine(dir, sRemoteAppManifest));
                    Version tmpVersion = Version.Parse(xdLatestAppManifest.Element(asmv1 + "assembly").Element(asmv1 + "assemblyIdentity").Attribute("version").Value);
                    if (tmpVersion > latestVersion)
                    {
                        latestVersion = tmpVersion;
                        var xeAppAsbly = xdLatestAppManifest.Element(asmv1 + "assembly").Element(asmv2 + "dependency").Element(asmv2 + "dependentAssembly");

                        // The program path is the folder plus the assemblyIdentity name of the
                        // referenced assembly, e.g. "...\tool.stable.2.0.1.7\App.exe"; it is
                        // offered as a fallback when the update fails.
                        latestVersionAppFile = Path.Combine(dir, xeAppAsbly.Element(asmv2 + "assemblyIdentity").Attribute("name").Value);
                    }
                }
                catch
                {
                    // Если из-за какой-то ошибки не удалось разобраться с текущими версиями, то скачиваем все заново.
                    // Главное, чтобы сумели разобраться с манифестом на сервере, иначе все впустую.
                }
            }

            // A file: url points at a folder holding one subfolder per published version.
            if (remoteUri.Scheme == "file")
            {
                bw.ReportProgress(0, "чтение каталога");

                var re = new Regex("^(?<SoftwareName>.+)_(?<Version>\\d+\\.\\d+\\.\\d+\\.\\d+)$");
                Version remoteVersion = null;
                string pathRemoteLatestVersion = null;
                string remoteAppManifest = null;
                foreach (var dir in Directory.GetDirectories(remoteUri.LocalPath))
                {
                    log.AddToLog(Logger.LogLevel.Info, string.Format("Найден каталог {0}", dir));

                    var match = re.Match(Path.GetFileName(dir));
                    if (match.Success)
                    {
                        try
                        {
                            Version tmpVersion = new Version(match.Groups["Version"].Value);
                            // Keeps the highest version; a folder without a .application file
                            // throws before any assignment, so the best earlier candidate stays
                            // intact.
                            if (remoteVersion == null || remoteVersion < tmpVersion)
                            {
                                // GetFiles already returns full paths, and Path.Combine returns a
                                // rooted second argument unchanged.
                                remoteAppManifest = Path.Combine(dir, Directory.GetFiles(dir, "*.application")[0]);
                                remoteVersion = tmpVersion;
                                pathRemoteLatestVersion = dir;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // With no usable version folder the last installed program, if any, is offered
                // instead.
                if (remoteVersion == null)
                {
                    log.AddToLog(Logger.LogLevel.Error, string.Format("Не найден подходящий каталог"));

                    e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.CantLoadManifest, "Не найден подходящий каталог", latestVersionAppFile);
                    return;
                }

                log.AddToLog(Logger.LogLevel.Info, string.Format("Версия программы на сервере: {0}", remoteVersion));

                var xeAsbly = XDocument.Load(remoteAppManifest).Element(asmv1 + "assembly").Element(asmv2 + "dependency").Element(asmv2 + "dependentAssembly");

                var newFolderName = softwarePrefix + "." + channelName + "." + remoteVersion.ToString();
                var fullNewFolder = Path.Combine(exeFolder, newFolderName);

                var appFile = Path.Combine(fullNewFolder, xeAsbly.Element(asmv2 + "assemblyIdentity").Attribute("name").Value);

                // The final folder appears only through the rename after a successful check below,
                // so its presence counts as a finished install and the program is launched as is.
                if (Directory.Exists(fullNewFolder))
                {
                    log.AddToLog(Logger.LogLevel.Info, string.Format("Обновление программы не требуется"));

                    e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.CurrentVersionInstalled, null, appFile);
                    return;
                }
                // One lock per target version; DeleteOnClose removes it when the using block ends.
                var lockfile = fullNewFolder + ".lock";
                FileStream fsLockFile;
                try
                {
                    fsLockFile = new FileStream(lockfile, FileMode.Create, FileAccess.Write, FileShare.None, 1024, FileOptions.DeleteOnClose);
                }
                catch (Exception ex)
                {
                    log.AddToLog(Logger.LogLevel.Error, string.Format("Обновление программы невозможно: " + ex.Message));

                    // The lock file exists only while another instance holds it, so its presence
                    // means a parallel update and anything else is reported as missing write
                    // access.
                    if (File.Exists(lockfile))
                    {
                        e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.ParallelUpdate, "Обнаружено параллельное обновление - закройте другие экземпляры программы, и попробуйте запустить программу повторно.", null);
                    }
                    else
                    {
                        e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.ParallelUpdate, "Нет доступа на запись в каталог программы обновления.", null);
                    }
                    return;
                }
                // This branch installs without the confirmation dialog used for HTTP channels.
                using (fsLockFile)
                {
                    this.Invoke(new Action(() =>
                    {
                        lUpdateHeader.Text = "Обновление " + software.Attribute("name").Value + " до версии " + remoteVersion.ToString();
                    }));

                    // Reported with zero percent so it bypasses the throttle.
                    bw.ReportProgress(0, "проверка установленных версий");

                    // Загружаем информацию о скачанных файлах
                    var lfiLocal = new List<UpdateFileInfo>();
                    // Every manifest under the launcher folder, other programs and channels
                    // included, contributes entries resolved next to that manifest; they form a
                    // pool of files that can be copied instead of fetched. An unparsable manifest
                    // throws out of the worker.
                    foreach (var man in Directory.GetFiles(exeFolder, "*.manifest", SearchOption.AllDirectories))
                    {
                        var xdFileManifest = XDocument.Load(man);
                        var fileFolder = Path.GetDirectoryName(man);

                        foreach (var xe in xdFileManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "dependentAssembly").Where(e1 => e1.Attribute("dependencyType").Value == "install"))
                        {
                            lfiLocal.Add(new UpdateFileInfo(xe, fileFolder));
                        }
                        foreach (var xe in xdFileManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "file"))
                        {
                            lfiLocal.Add(new UpdateFileInfo(xe, fileFolder));
                        }
                    }

                    // A staging folder left by an interrupted run is reused, and entries already
                    // correct in it are skipped below.
                    var fullSrcFolder = Path.Combine(exeFolder, "~" + newFolderName);
                    if (!Directory.Exists(fullSrcFolder))
                    {
                        log.AddToLog(Logger.LogLevel.Info, string.Format("Создание каталога загрузки {0}", fullSrcFolder));

                        Directory.CreateDirectory(fullSrcFolder);
                    }
                    File.Copy(remoteAppManifest, Path.Combine(fullSrcFolder, Path.GetFileName(remoteAppManifest)), true);

                    // The codebase is relative to the chosen version folder on the share.
                    remoteAppManifest = Path.Combine(pathRemoteLatestVersion, xeAsbly.Attribute("codebase").Value);

                    bw.ReportProgress(0, remoteAppManifest);
                    var fullAppManifestName = Path.Combine(fullSrcFolder, Path.GetFileName(remoteAppManifest));
                    log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка {0} в {1}", remoteAppManifest, fullAppManifestName));
                    File.Copy(remoteAppManifest, fullAppManifestName, true);

                    FileInfo fi = new FileInfo(fullAppManifestName);

                    log.AddToLog(Logger.LogLevel.Info, string.Format("Загружено {0} байт", fi.Length));

                    log.AddToLog(Logger.LogLevel.Info, string.Format("Чтение файла {0}", fullAppManifestName));

                    XDocument xdRemoteAppManifest = XDocument.Load(fullAppManifestName);

                    // Entries are measured against the staging folder, so LocalSize and
                    // LocalDigestValue describe what is already staged.
                    List<UpdateFileInfo> lfiRemote = new List<UpdateFileInfo>();
                    foreach (var xe in xdRemoteAppManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "dependentAssembly").Where(e1 => e1.Attribute("dependencyType").Value == "install"))
                    {
                        lfiRemote.Add(new UpdateFileInfo(xe, fullSrcFolder));
                    }
                    foreach (var xe in xdRemoteAppManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "file"))
                    {
                        lfiRemote.Add(new UpdateFileInfo(xe, fullSrcFolder));
                    }

                    // Определяем размер загружаемых данных
                    long totalSize = lfiRemote.Sum(en => en.RemoteSize);
                    // Same progress scheme as the self-update: the percentage of the total size
                    // handled before the current entry.
                    long transferred = 0;

                    // Despite its name, it stays true only while every checked file matches its
                    // manifest entry.
                    bool anyUpdated = true;
                    foreach (var ufi in lfiRemote)
                    {
                        bw.ReportProgress((int)((transferred * 100) / totalSize), ufi.Name);

                        transferred += ufi.RemoteSize;

                        string fullFilename = Path.Combine(fullSrcFolder, ufi.Name);
                        // Only missing or differing staged files are fetched; correct ones from an
                        // interrupted attempt stay.
                        if (ufi.LocalSize != ufi.RemoteSize || ufi.LocalDigestValue != ufi.RemoteDigestValue)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(fullFilename));

                            bool needDownload = true;
                            // A pool entry qualifies only if its manifest digest and its actual
                            // file digest both equal the wanted digest, e.g. the same library
                            // shipped in another channel's folder; the first successful copy wins.
                            foreach (var lf in lfiLocal.Where(el => el.RemoteDigestValue == ufi.RemoteDigestValue && el.LocalDigestValue == ufi.RemoteDigestValue))
                            {
                                if (File.Exists(lf.LocalFullName))
                                {
                                    try
                                    {
                                        log.AddToLog(Logger.LogLevel.Info, string.Format("Копирование файла {0} в {1}", lf.LocalFullName, fullFilename));

                                        File.Copy(lf.LocalFullName, fullFilename, true);
                                        needDownload = false;
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        log.AddToLog(Logger.LogLevel.Error, "Ошибка при копировании", ex);
                                    }
                                }
                            }

                            if (needDownload)
                            {
                                log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка файла {0} в {1}", Path.Combine(pathRemoteLatestVersion, ufi.Name), fullFilename));
                                // On a share, files are copied by their plain names, without the
                                // ".deploy" suffix used over HTTP.
                                File.Copy(Path.Combine(pathRemoteLatestVersion, ufi.Name), fullFilename, true);
                            }

                            FileInfo fiN = new FileInfo(fullFilename);
                            if (!fiN.Exists || fiN.Length != ufi.RemoteSize || ufi.RemoteDigestValue != GetHash(fullFilename, ufi.DigestMethod))
                            {
                                // In this branch a mismatch of the file named like the program
                                // executable, compared without case, does not count as a failure;
                                // every other mismatch does.
                                if (string.Compare(Path.GetFileName(appFile), ufi.Name, true) != 0)
                                {
                                    anyUpdated = false;

                                    log.AddToLog(Logger.LogLevel.Error, string.Format("Ошибка при загрузке файла {0}: данные не совпадают с описанием!", ufi.Name));
                                }
                            }
                        }
                    }

                    if (anyUpdated)
                    {
                        // The rename is the step that marks the version as installed for the
                        // Directory.Exists check on later runs.
                        Directory.Move(fullSrcFolder, fullNewFolder);

                        // Создание ярлыков
                        if (channel.Attribute("shortcut") != null)
                        {
                            // The shortcut attribute may contain subfolders, e.g. "Tools\Editor"
                            // gives "...\Programs\Tools\Editor.lnk" in the user's Start menu.
                            string shortcutFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), channel.Attribute("shortcut").Value) + ".lnk";

                            log.AddToLog(Logger.LogLevel.Info, "Создается ярлык '" + Path.GetFileNameWithoutExtension(shortcutFilename) + "'");

                            // Shortcuts are written through the Windows Script Host COM object.
                            WshShell wsh = new WshShell();

                            Directory.CreateDirectory(Path.GetDirectoryName(shortcutFilename));

                            IWshShortcut sh = (IWshShortcut)wsh.CreateShortcut(shortcutFilename);
                            // The shortcut starts the launcher with "prefix channel", so each
                            // start runs the update check first; only the icon comes from the
                            // program itself.
                            sh.TargetPath = exeName;
                            sh.WorkingDirectory = exeFolder;
                            sh.Arguments = string.Format("{0} {1}", software.Attribute("prefix").Value, channel.Attribute("name").Value);
                            sh.IconLocation = appFile;
                            sh.Save();

                            // A ClickOnce shortcut of the same name is deleted so the Start menu
                            // does not show two entries for the program.
                            shortcutFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), channel.Attribute("shortcut").Value) + ".appref-ms";
                            if (File.Exists(shortcutFilename))
                            {
                                log.AddToLog(Logger.LogLevel.Info, "Удаляется ClickOnce ярлык '" + Path.GetFileNameWithoutExtension(shortcutFilename) + "'");
                                try
                                {
                                    File.Delete(shortcutFilename);
                                }
                                catch (Exception ex)
                                {
                                    log.AddToLog(Logger.LogLevel.Error, string.Format("Ошибка при удалении файла {0}!", shortcutFilename), ex);
                                }
                            }
                        }

                        // Создание ассоциаций
                        foreach (var xeAssoc in xdRemoteAppManifest.Element(asmv1 + "assembly").Elements(nsclickonce + "fileAssociation"))
                        {
                            // Each fileAssociation element must carry extension, description,
                            // progid and defaultIcon, otherwise reading Value throws.
                            string sExt = xeAssoc.Attribute("extension").Value;
                            string sAssocName = xeAssoc.Attribute("description").Value;
                            string sProgName = xeAssoc.Attribute("progid").Value;
                            string sIconName = xeAssoc.Attribute("defaultIcon").Value;

                            // Opened writable before any change; null when the ProgID does not
                            // exist yet.
                            RegistryKey subkey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + sProgName, true);
                            // Registry keys are written only when the open command differs from
                            // the desired one, e.g. "\"C:\U\tool.stable.2.0.1.7\App.exe\" \"%1\"",
                            // so a repeated run leaves the registry alone.
                            string sCommand = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Classes\\" + sProgName + "\\shell\\open\\command", "", "") as string;
                            if (sCommand != "\"" + appFile + "\" \"%1\"")
                            {
                                // Per-user classes: the description as the ProgID's default value,
                                // the icon as a path plus ",0" for its first icon, and the open
                                // command.
                                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\" + sProgName, "", sAssocName);
                                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\" + sProgName + "\\DefaultIcon", "", Path.Combine(fullNewFolder, sIconName) + ",0");
                                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\" + sProgName + "\\shell\\open\\command", "", "\"" + appFile + "\" \"%1\"");

                                if (subkey != null)
                                {
                                    // Removes values and the icon handler left by a ClickOnce
                                    // registration of the same ProgID; the false arguments make a
                                    // missing entry harmless.
                                    subkey.DeleteValue("AppId", false);
                                    subkey.DeleteValue("DeploymentProviderUrl", false);
                                    subkey.DeleteValue("Guid", false);
                                    subkey.DeleteSubKeyTree("shellex\\IconHandler", false);
                                }
                                // Points the extension at the ProgID.
                                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\" + sExt, "", sProgName);

                                // Notify the system of the association change
                                SHChangeNotify(0x08000000, 0x2000, IntPtr.Zero, IntPtr.Zero);
                            }
                        }

                        // Keeps only the previously newest installed version and the one just
                        // installed; others are deleted, or renamed with ".deleteme" if deletion
                        // fails.
                        foreach (var dir in Directory.GetDirectories(exeFolder, softwarePrefix + "." + channelName + ".*"))
                        {
                            Version dirVersion;
                            if (!Version.TryParse(Path.GetFileName(dir).Substring(softwarePrefix.Length + channelName.Length + 2), out dirVersion))
                            {
                                continue;
                            }

                            if (dirVersion != latestVersion && dirVersion != remoteVersion)
                            {
                                try
                                {
                                    log.AddToLog(Logger.LogLevel.Info, string.Format("Удаляется каталог {0}", dir));

                                    Directory.Delete(dir, true);
                                }
                                catch
                                {
                                    try
                                    {
                                        log.AddToLog(Logger.LogLevel.Info, string.Format("Переименовывается каталог {0}", dir));

                                        Directory.Move(dir, dir + ".deleteme");
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }

                        // Success carries the new program path, which the completion handler
                        // starts.
                        e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.Updated, null, appFile);
                    }
                    else
                    {
                        // The staging folder stays for reuse on the next attempt, and the
                        // previously installed program is offered.
                        e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.UpdateError, "Не все файлы были загружены", latestVersionAppFile);
                    }
                }
            }
            else
            {
                using (var wc = new WebClientEx(AntiCacheCode))
                {
                    // UTF-8 decoding keeps the manifest text intact when it is written to the
                    // staging folder later.
                    wc.Encoding = Encoding.UTF8;

                    string sChannelManifest = channel.Attribute("url").Value;
                    string remoteFolder = sChannelManifest.Substring(0, sChannelManifest.LastIndexOf('/') + 1);

                    bw.ReportProgress(0, "загрузка описания пакета");

                    log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка {0}", sChannelManifest));

                    string sContent;
                    try
                    {
                        // A failure ends with CantLoadManifest and offers the last installed
                        // program.
                        sContent = wc.DownloadString(sChannelManifest);
                    }
                    catch (Exception ex)
                    {
                        log.AddToLog(Logger.LogLevel.Error, string.Format("Ошибка при загрузке: {0}", ex.Message), ex);

                        e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.CantLoadManifest, string.Format("Ошибка при загрузке: {0}", ex.Message), latestVersionAppFile);
                        return;
                    }

                    log.AddToLog(Logger.LogLevel.Info, string.Format("Загружено {0} байт", sContent.Length));

                    log.AddToLog(Logger.LogLevel.Info, string.Format("Чтение файла {0}", sChannelManifest));

                    // Parsed by loading the address again; the downloaded text is what gets saved
                    // into the staging folder.
                    XDocument xdRemoteManifest = XDocument.Load(sChannelManifest);
                    Version remoteVersion = Version.Parse(xdRemoteManifest.Element(asmv1 + "assembly").Element(asmv1 + "assemblyIdentity").Attribute("version").Value);

                    log.AddToLog(Logger.LogLevel.Info, string.Format("Версия программы на сервере: {0}", remoteVersion));

                    var xeAsbly = xdRemoteManifest.Element(asmv1 + "assembly").Element(asmv2 + "dependency").Element(asmv2 + "dependentAssembly");

                    var newFolderName = softwarePrefix + "." + channelName + "." + remoteVersion.ToString();
                    var fullNewFolder = Path.Combine(exeFolder, newFolderName);

                    var appFile = Path.Combine(fullNewFolder, xeAsbly.Element(asmv2 + "assemblyIdentity").Attribute("name").Value);

                    // As in the file-share branch, an existing final folder means the version is
                    // installed.
                    if (Directory.Exists(fullNewFolder))
                    {
                        log.AddToLog(Logger.LogLevel.Info, string.Format("Обновление программы не требуется"));

                        e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.CurrentVersionInstalled, null, appFile);
                        return;
                    }

                    // A confirmation is considered only when some version is already installed; a
                    // first install proceeds directly.
                    if (latestVersion > new Version())
                    {
                        bool askUser = true;

                        var sAppAbout = "";
                        if (software.Attribute("about") != null)
                        {
                            string appmanifest = remoteFolder + xeAsbly.Attribute("codebase").Value.Replace("\\", "/");
                            string rfolder = appmanifest.Substring(0, appmanifest.LastIndexOf('/') + 1);

                            var oUri = rfolder + software.Attribute("about").Value.Replace("\\", "/") + ".deploy";

                            bw.ReportProgress(0, "загрузка описания обновления");

                            log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка {0}", oUri));

                            try
                            {
                                sAppAbout = wc.DownloadString(oUri);
                            }
                            catch (Exception ex)
                            {
                                log.AddToLog(Logger.LogLevel.Error, string.Format("Ошибка при загрузке: {0}", ex.Message), ex);

                                // A failed about download aborts the update and offers the
                                // installed program.
                                e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.CantLoadManifest, string.Format("Ошибка при загрузке: {0}", ex.Message), latestVersionAppFile);
                                return;
                            }

                            log.AddToLog(Logger.LogLevel.Info, string.Format("Загружено {0} байт", sAppAbout.Length));
                        }

                        DialogResult userResult = DialogResult.None;

                        // Three levels of ForceUpdate settings: global (no software or channel
                        // attribute), per program (software only) and per channel (software and
                        // channel).
                        var xeForceUpdate = xdUserSettings.Root.Elements("Settings").Where(ez => ez.Attribute("name") != null && ez.Attribute("name").Value == "ForceUpdate").Where(el => el.Attribute("software") == null).FirstOrDefault(et => et.Attribute("channel") == null);
                        var xeSoftwareForceUpdate = xdUserSettings.Root.Elements("Settings").Where(ez => ez.Attribute("name") != null && ez.Attribute("name").Value == "ForceUpdate").Where(el => el.Attribute("software") != null && el.Attribute("software").Value == softwarePrefix).FirstOrDefault(et => et.Attribute("channel") == null);
                        var xeChannelForceUpdate = xdUserSettings.Root.Elements("Settings").Where(ez => ez.Attribute("name") != null && ez.Attribute("name").Value == "ForceUpdate").Where(el => el.Attribute("software") != null && el.Attribute("software").Value == softwarePrefix).FirstOrDefault(et => et.Attribute("channel") != null && et.Attribute("channel").Value == channelName);

                        // The most specific setting wins, and only the text "false" keeps the
                        // dialog; e.g. global "true" with channel "false" still asks, while any
                        // other text skips it.
                        if (xeChannelForceUpdate != null)
                        {
                            askUser = xeChannelForceUpdate.Value == "false";
                        }
                        else if (xeSoftwareForceUpdate != null)
                        {
                            askUser = xeSoftwareForceUpdate.Value == "false";
                        }
                        else if (xeForceUpdate != null)
                        {
                            askUser = xeForceUpdate.Value == "false";
                        }
                        
                        if (askUser)
                        {
                            bool setAutoUpdate = false;
                            // The dialog runs on the UI thread; the worker waits in Invoke until
                            // it is closed and copies the answer out.
                            this.Invoke(new Action(() =>
                            {
                                using (WhatsNewForm dlg = new WhatsNewForm(software.Attribute("name").Value, latestVersion.ToString(), remoteVersion.ToString(), sAppAbout))
                                {
                                    userResult = dlg.ShowDialog();
                                    setAutoUpdate = dlg.Auto;
                                }
                            }));
                            // Any answer but Yes postpones the update and returns the installed
                            // program, which the completion handler then starts.
                            if (userResult != DialogResult.Yes)
                            {
                                log.AddToLog(Logger.LogLevel.Error, string.Format("Обновление программы отложено"));

                                e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.CurrentVersionInstalled, null, latestVersionAppFile);
                                return;
                            }

                            // When the dialog reports Auto, a per-channel ForceUpdate is stored as
                            // "true", reusing an existing element even if it held "false"; a
                            // failed save is ignored, so the choice is then lost next run.
                            if (setAutoUpdate)
                            {
                                if (xeChannelForceUpdate == null)
                                {
                                    xeChannelForceUpdate = new XElement("Settings");
                                    xeChannelForceUpdate.SetAttributeValue("name", "ForceUpdate");
                                    xeChannelForceUpdate.SetAttributeValue("software", softwarePrefix);
                                    xeChannelForceUpdate.SetAttributeValue("channel", channelName);
                                    xdUserSettings.Root.Add(xeChannelForceUpdate);
                                }

                                xeChannelForceUpdate.Value = "true";
                                try
                                {
                                    xdUserSettings.Save(userSettingsFile);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }



                    // Unlike the file-share branch, every failure to create the lock is reported
                    // as a parallel update.
                    var lockfile = fullNewFolder + ".lock";
                    FileStream fsLockFile;
                    try
                    {
                        fsLockFile = new FileStream(lockfile, FileMode.Create, FileAccess.Write, FileShare.None, 1024, FileOptions.DeleteOnClose);
                    }
                    catch (Exception ex)
                    {
                        log.AddToLog(Logger.LogLevel.Error, string.Format("Обновление программы невозможно: " + ex.Message));

                        e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.ParallelUpdate, "Обнаружено параллельное обновление - закройте другие экземпляры программы, и попробуйте запустить программу повторно.", null);
                        return;
                    }
                    using (fsLockFile)
                    {
                        this.Invoke(new Action(() =>
                        {
                            lUpdateHeader.Text = "Обновление " + software.Attribute("name").Value + " до версии " + remoteVersion.ToString();
                        }));

                        bw.ReportProgress(0, "проверка установленных версий");

                        // Загружаем информацию о скачанных файлах
                        var lfiLocal = new List<UpdateFileInfo>();
                        // The same local pool as in the file-share branch, built from every
                        // manifest under the launcher folder.
                        foreach (var man in Directory.GetFiles(exeFolder, "*.manifest", SearchOption.AllDirectories))
                        {
                            var xdFileManifest = XDocument.Load(man);
                            var fileFolder = Path.GetDirectoryName(man);

                            foreach (var xe in xdFileManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "dependentAssembly").Where(e1 => e1.Attribute("dependencyType").Value == "install"))
                            {
                                lfiLocal.Add(new UpdateFileInfo(xe, fileFolder));
                            }
                            foreach (var xe in xdFileManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "file"))
                            {
                                lfiLocal.Add(new UpdateFileInfo(xe, fileFolder));
                            }
                        }

                        var fullSrcFolder = Path.Combine(exeFolder, "~" + newFolderName);
                        if (!Directory.Exists(fullSrcFolder))
                        {
                            log.AddToLog(Logger.LogLevel.Info, string.Format("Создание каталога загрузки {0}", fullSrcFolder));

                            Directory.CreateDirectory(fullSrcFolder);
                        }
                        // The deployment manifest is saved under the file name from the channel
                        // url, using the text downloaded earlier.
                        File.WriteAllText(Path.Combine(fullSrcFolder, sChannelManifest.Substring(sChannelManifest.LastIndexOf('/') + 1)), sContent);

                        sChannelManifest = remoteFolder + xeAsbly.Attribute("codebase").Value.Replace("\\", "/");
                        remoteFolder = sChannelManifest.Substring(0, sChannelManifest.LastIndexOf('/') + 1);

                        bw.ReportProgress(0, sChannelManifest);
                        // Saved at the staging folder root under its own file name.
                        var fullAppManifestName = Path.Combine(fullSrcFolder, sChannelManifest.Substring(1 + sChannelManifest.LastIndexOf('/')));
                        log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка {0} в {1}", sChannelManifest, fullAppManifestName));
                        wc.DownloadFile(sChannelManifest, fullAppManifestName);

                        FileInfo fi = new FileInfo(fullAppManifestName);

                        log.AddToLog(Logger.LogLevel.Info, string.Format("Загружено {0} байт", fi.Length));

                        log.AddToLog(Logger.LogLevel.Info, string.Format("Чтение файла {0}", fullAppManifestName));

                        XDocument xdRemoteAppManifest = XDocument.Load(fullAppManifestName);

                        List<UpdateFileInfo> lfiRemote = new List<UpdateFileInfo>();
                        foreach (var xe in xdRemoteAppManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "dependentAssembly").Where(e1 => e1.Attribute("dependencyType").Value == "install"))
                        {
                            lfiRemote.Add(new UpdateFileInfo(xe, fullSrcFolder));
                        }
                        foreach (var xe in xdRemoteAppManifest.Element(asmv1 + "assembly").Descendants(asmv2 + "file"))
                        {
                            lfiRemote.Add(new UpdateFileInfo(xe, fullSrcFolder));
                        }

                        // Определяем размер загружаемых данных
                        long totalSize = lfiRemote.Sum(en => en.RemoteSize);
                        long transferred = 0;

                        bool anyUpdated = true;
                        foreach (var ufi in lfiRemote)
                        {
                            // Percentage of the total size handled before this entry; the entry
                            // name becomes the detail text.
                            bw.ReportProgress((int)((transferred * 100) / totalSize), ufi.Name);

                            transferred += ufi.RemoteSize;

                            string fullFilename = Path.Combine(fullSrcFolder, ufi.Name);
                            // Only missing or differing staged files are processed, so a resumed
                            // attempt fetches just what is still wrong.
                            if (ufi.LocalSize != ufi.RemoteSize || ufi.LocalDigestValue != ufi.RemoteDigestValue)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(fullFilename));

                                bool needDownload = true;
                                // Пытаемся найти и скопировать подобные файлы
                                foreach (var lf in lfiLocal.Where(el => el.RemoteDigestValue == ufi.RemoteDigestValue && el.LocalDigestValue == ufi.RemoteDigestValue))
                                {
                                    if (File.Exists(lf.LocalFullName))
                                    {
                                        try
                                        {
                                            log.AddToLog(Logger.LogLevel.Info, string.Format("Копирование файла {0} в {1}", lf.LocalFullName, fullFilename));

                                            File.Copy(lf.LocalFullName, fullFilename, true);
                                            needDownload = false;
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            log.AddToLog(Logger.LogLevel.Error, "Ошибка при копировании", ex);
                                        }
                                    }
                                }
                                // Falls back to the server when no pool file matched or every copy
                                // failed.
                                if (needDownload)
                                {
                                    log.AddToLog(Logger.LogLevel.Info, string.Format("Загрузка файла {0} в {1}", remoteFolder + ufi.Name.Replace("\\", "/") + ".deploy", fullFilename));

                                    // Server files carry a ".deploy" suffix that is dropped
                                    // locally.
                                    wc.DownloadFile(remoteFolder + ufi.Name.Replace("\\", "/") + ".deploy", fullFilename);
                                }

                                FileInfo fiN = new FileInfo(fullFilename);
                                // Here every mismatch counts, the program executable included.
                                if (!fiN.Exists || fiN.Length != ufi.RemoteSize || ufi.RemoteDigestValue != GetHash(fullFilename, ufi.DigestMethod))
                                {
                                    anyUpdated = false;

                                    log.AddToLog(Logger.LogLevel.Error, string.Format("Ошибка при загрузке файла {0}: данные не совпадают с описанием!", ufi.Name));
                                }
                            }
                        }

                        if (anyUpdated)
                        {
                            // Making the final folder exist marks the version as installed.
                            Directory.Move(fullSrcFolder, fullNewFolder);

                            // Создание ярлыков
                            if (channel.Attribute("shortcut") != null)
                            {
                                // Same shortcut handling as the file-share branch: a launcher
                                // shortcut with "prefix channel" arguments, replacing a ClickOnce
                                // shortcut of the same name.
                                string shortcutFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), channel.Attribute("shortcut").Value) + ".lnk";

                                log.AddToLog(Logger.LogLevel.Info, "Создается ярлык '" + Path.GetFileNameWithoutExtension(shortcutFilename) + "'");

                                WshShell wsh = new WshShell();

                                Directory.CreateDirectory(Path.GetDirectoryName(shortcutFilename));

                                IWshShortcut sh = (IWshShortcut)wsh.CreateShortcut(shortcutFilename);
                                sh.TargetPath = exeName;
                                sh.WorkingDirectory = exeFolder;
                                sh.Arguments = string.Format("{0} {1}", software.Attribute("prefix").Value, channel.Attribute("name").Value);
                                sh.IconLocation = appFile;
                                sh.Save();

                                shortcutFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), channel.Attribute("shortcut").Value) + ".appref-ms";
                                if (File.Exists(shortcutFilename))
                                {
                                    log.AddToLog(Logger.LogLevel.Info, "Удаляется ClickOnce ярлык '" + Path.GetFileNameWithoutExtension(shortcutFilename) + "'");
                                    try
                                    {
                                        File.Delete(shortcutFilename);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.AddToLog(Logger.LogLevel.Error, string.Format("Ошибка при удалении файла {0}!", shortcutFilename), ex);
                                    }
                                }
                            }

                            // Создание ассоциаций
                            foreach (var xeAssoc in xdRemoteAppManifest.Element(asmv1 + "assembly").Elements(nsclickonce + "fileAssociation"))
                            {
                                // Association handling mirrors the file-share branch; registry
                                // keys are rewritten only when the open command differs.
                                string sExt = xeAssoc.Attribute("extension").Value;
                                string sAssocName = xeAssoc.Attribute("description").Value;
                                string sProgName = xeAssoc.Attribute("progid").Value;
                                string sIconName = xeAssoc.Attribute("defaultIcon").Value;

                                RegistryKey subkey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + sProgName, true);
                                string sCommand = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Classes\\" + sProgName + "\\shell\\open\\command", "", "") as string;
                                if (sCommand != "\"" + appFile + "\" \"%1\"")
                                {
                                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\" + sProgName, "", sAssocName);
                                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\" + sProgName + "\\DefaultIcon", "", Path.Combine(fullNewFolder, sIconName) + ",0");
                                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\" + sProgName + "\\shell\\open\\command", "", "\"" + appFile + "\" \"%1\"");

                                    if (subkey != null)
                                    {
                                        subkey.DeleteValue("AppId", false);
                                        subkey.DeleteValue("DeploymentProviderUrl", false);
                                        subkey.DeleteValue("Guid", false);
                                        subkey.DeleteSubKeyTree("shellex\\IconHandler", false);
                                    }
                                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\" + sExt, "", sProgName);

                                    // Notify the system of the association change
                                    SHChangeNotify(0x08000000, 0x2000, IntPtr.Zero, IntPtr.Zero);
                                }
                            }

                            // Prunes other versions of this program and channel exactly as the
                            // file-share branch does.
                            foreach (var dir in Directory.GetDirectories(exeFolder, softwarePrefix + "." + channelName + ".*"))
                            {
                                Version dirVersion;
                                if (!Version.TryParse(Path.GetFileName(dir).Substring(softwarePrefix.Length + channelName.Length + 2), out dirVersion))
                                {
                                    continue;
                                }

                                if (dirVersion != latestVersion && dirVersion != remoteVersion)
                                {
                                    try
                                    {
                                        log.AddToLog(Logger.LogLevel.Info, string.Format("Удаляется каталог {0}", dir));

                                        Directory.Delete(dir, true);
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            log.AddToLog(Logger.LogLevel.Info, string.Format("Переименовывается каталог {0}", dir));

                                            Directory.Move(dir, dir + ".deleteme");
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }

                            // Success carries the new program path to start.
                            e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.Updated, null, appFile);
                        }
                        else
                        {
                            // The staging folder stays for the next attempt, and the previously
                            // installed program is offered.
                            e.Result = new Tuple<UpdateResult, string, string>(UpdateResult.UpdateError, "Не все файлы были загружены", latestVersionAppFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exit codes 2 for cancellation and 3 for an error end the process. Otherwise the tuple
        /// decides: failures show the reason and may offer the last installed program, and success
        /// or a kept version starts the program and exits with code 0.
        /// </summary>
        void bwUpdate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Application.DoEvents();

            if (e.Cancelled)
            {
                log.AddToLog(Logger.LogLevel.Warning, string.Format("Обновление отменено"));

                Environment.Exit(2);
                return;
            }
            else if (e.Error != null)
            {
                log.AddToLog(Logger.LogLevel.Warning, string.Format("Обновление завершено ошибкой: " + e.Error.Message), e.Error);

                MessageBox.Show(e.Error.Message, "Обновление не удалось");
                Environment.Exit(3);
                return;
            }

            // The bar is set to full before the outcome is examined.
            pbUpdate.Value = 100;
            lUpdateHeader.Text = "";
            lUpdateDetails.Text = "";
            var t = e.Result as Tuple<UpdateResult, string, string>;
            switch (t.Item1)
            {
                case UpdateResult.CantLoadManifest:
                case UpdateResult.UpdateError:
                case UpdateResult.ParallelUpdate:
                    var xeSoftware = (cbSoftware.SelectedItem as ComboBoxItem).xe;
                    // The header combines the program name and the worker's message, e.g. "… : Не
                    // все файлы были загружены".
                    lUpdateHeader.Text = "Не удалось обновить " + xeSoftware.Attribute("name").Value;
                    if (!string.IsNullOrEmpty(t.Item2))
                    {
                        lUpdateHeader.Text += ": " + t.Item2;
                    }
                    // A path is known only when some version was installed before, so a
                    // first-install failure shows just the error box.
                    if (!string.IsNullOrEmpty(t.Item3))
                    {
                        if (MessageBox.Show(lUpdateHeader.Text + "\n\nЗапустить последнюю установленную версию?", "Ошибка", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                        {
                            lUpdateHeader.Text = "Запускается " + (cbSoftware.SelectedItem as ComboBoxItem).Name + "...";
                            bwNews.CancelAsync();
                            Application.DoEvents();

                            log.AddToLog(Logger.LogLevel.Info, "Запуск " + t.Item3);

                            // The program is started without arguments.
                            Process.Start(t.Item3);
                            Application.DoEvents();
                            Environment.Exit(0);
                        }
                    }
                    else
                    {
                        MessageBox.Show(lUpdateHeader.Text, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    break;

                case UpdateResult.CurrentVersionInstalled:
                case UpdateResult.Updated:
                    {
                        // An empty path leaves the window open with the header cleared.
                        if (!string.IsNullOrEmpty(t.Item3))
                        {
                            lUpdateHeader.Text = "Запускается " + (cbSoftware.SelectedItem as ComboBoxItem).Name + "...";
                            bwNews.CancelAsync();
                            Application.DoEvents();

                            log.AddToLog(Logger.LogLevel.Info, "Запуск " + t.Item3);

                            Process.Start(t.Item3);
                            Application.DoEvents();
                            Environment.Exit(0);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Fetches news with a POST and an empty body, parses each item's content as XML and
        /// rewrites relative image sources and button clicks to absolute site addresses. It then
        /// cycles through the items every seven seconds until cancelled, sending each to the UI
        /// through progress events.
        /// </summary>
        private void bwNews_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = sender as BackgroundWorker;

            // Empty array as the initial value before the downloaded one replaces it.
            var json = new JsonNews[0];
            using (WebClient wc = new WebClient())
            {
                json = JsonConvert.DeserializeObject<JsonNews[]>(
                    wc.UploadString("http://www.eltevo.ru/AjaxRequestHandler.ashx?Action=GetJsonDataForTopNews", "POST", ""));
                foreach (var j in json)
                {
                    // Content that is not well-formed XML throws here and ends the worker; its
                    // completion handler does nothing.
                    var xml = XDocument.Parse(j.content);

                    var img = xml.Descendants("img").FirstOrDefault(dc => dc.Attribute("class") != null && dc.Attribute("class").Value == "NewsItemImage");
                    if (img != null)
                    {
                        var xa = img.Attribute("src");
                        // Only root-relative image paths get the site address, e.g. "/img/a.jpg";
                        // absolute ones stay.
                        if (xa.Value.StartsWith("/"))
                        {
                            xa.Value = "http://www.eltevo.ru" + xa.Value;
                        }
                    }

                    var dv = xml.Descendants("div").FirstOrDefault(dd => dd.Attribute("class") != null && dd.Attribute("class").Value == "Button");
                    if (dv != null)
                    {
                        var onclick = dv.Attribute("onclick").Value;
                        // Turns a same-window jump into an open call with an absolute address,
                        // e.g. "location.href='/n/5';" becomes "open('<site>/n/5');".
                        onclick = onclick.Replace("location.href='", "open('http://www.eltevo.ru").Replace("';", "');");
                        dv.SetAttributeValue("onclick", onclick);
                    }

                    j.content = xml.ToString();
                }
            }

            while (true)
            {
                foreach (var o in json)
                {
                    // Cancellation is checked only before each item, so stopping can take up to
                    // the seven-second sleep.
                    if (bw.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    // The item rides in UserState; the percentage is unused by the news handler.
                    bw.ReportProgress(0, o);
                    Thread.Sleep(7000);
                }
            }
        }

        /// <summary>
        /// Each item replaces the whole browser page: the content is wrapped in a minimal HTML
        /// document with the site's stylesheets.
        /// </summary>
        private void bwNews_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var json = e.UserState as JsonNews;
            if (json == null)
            {
                return;
            }
            var html = $@"
<html>
<head>
    <meta http-equiv='Content-Language' content='ru'>
    <link href='http://www.eltevo.ru/d_eltevo/css/Bez.css' rel='stylesheet' type='text/css'>
    <link href='http://www.eltevo.ru/d_eltevo/css/agile_carousel.css' rel='stylesheet' type='text/css'>
</head>
<body>
{json.content}
</body>
</html>";
            webBrowser1.DocumentText = html;
        }

        /// <summary>
        /// Nothing is done when the news worker ends, whether cancelled or stopped by an exception.
        /// </summary>
        private void bwNews_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the channel list for the selected program, selecting the channel named by the
        /// second argument without case; with no such argument the first channel is chosen. Channel
        /// controls are hidden only when exactly one channel exists and it is selected, which lets
        /// the self-update handler start the update without user input.
        /// </summary>
        private void cbSoftware_SelectedIndexChanged(object sender, EventArgs e)
        {
            var xeSoftware = (cbSoftware.SelectedItem as ComboBoxItem).xe;
            cbChannel.Items.Clear();
            foreach (var xeChannel in xeSoftware.Elements("Channel"))
            {
                // Each Channel element needs a name attribute; Value is read before the null check
                // below.
                int id = cbChannel.Items.Add(new ComboBoxItem() { xe = xeChannel, Name = xeChannel.Attribute("name").Value });
                if (xeChannel.Attribute("name") != null && string.Compare(xeChannel.Attribute("name").Value, this.selectedChannel, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    cbChannel.SelectedIndex = id;
                }
            }
            // A given but unmatched channel leaves nothing selected, and the self-update handler
            // then selects the first one.
            if (string.IsNullOrEmpty(this.selectedChannel))
            {
                cbChannel.SelectedIndex = 0;
            }
            if (xeSoftware.Elements("Channel").Count() == 1)
            {
                if (cbChannel.SelectedItem != null)
                {
                    lChannel.Visible = cbChannel.Visible = false;
                }
            }
            else
            {
                lChannel.Visible = cbChannel.Visible = true;
            }
        }

        /// <summary>
        /// Locks the selection while the update runs; the completion handler does not enable the
        /// controls again.
        /// </summary>
        private void bStart_Click(object sender, EventArgs e)
        {
            bStart.Enabled = cbChannel.Enabled = lSoftware.Enabled = cbSoftware.Enabled = lChannel.Enabled = false;
            bwUpdate.RunWorkerAsync();
        }

        /// <summary>
        /// Process-wide browser feature switch in urlmon; PreserveSig returns the status code as an
        /// int, which the constructor ignores.
        /// </summary>
        [DllImport("urlmon.dll")]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        static extern int CoInternetSetFeatureEnabled(int FeatureEntry,
           [MarshalAs(UnmanagedType.U4)] int dwFlags,
           bool fEnable);
        /// <summary>
        /// Feature identifier and the flag that scopes the setting to this process.
        /// </summary>
        const int FEATURE_DISABLE_NAVIGATION_SOUNDS = 21;
        const int SET_FEATURE_ON_PROCESS = 0x00000002;

        /// <summary>
        /// Shell notification import used after association changes so Explorer refreshes icons and
        /// handlers.
        /// </summary>
        [DllImport("Shell32.dll")]
        static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Time of the last applied progress update; MinValue lets the first one through.
        /// </summary>
        DateTime dtLastTick = DateTime.MinValue;

        private IContainer components = null;
        private BackgroundWorker bwUpdate;
        private ProgressBar pbUpdate;
        private Label lUpdateHeader;
        private Label lUpdateDetails;
        private BackgroundWorker bwSelfUpdate;
        private WebBrowser webBrowser1;
        private ComboBox cbSoftware;
        private ComboBox cbChannel;
        private Button bStart;
        private BackgroundWorker bwNews;
        private Label lSoftware;
        private Label lChannel;

        /// <summary>
        /// Standard designer cleanup of components owned by the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and wires the three workers; both update workers share
        /// bw_ProgressChanged and report progress, the selection controls start disabled, and the
        /// browser has no context menu, shortcuts or scroll bars and hides script errors.
        /// </summary>
        private void InitializeComponent()
        {
            this.bwUpdate = new BackgroundWorker();
            this.pbUpdate = new ProgressBar();
            this.lUpdateHeader = new Label();
            this.lUpdateDetails = new Label();
            this.bwSelfUpdate = new BackgroundWorker();
            this.webBrowser1 = new WebBrowser();
            this.cbSoftware = new ComboBox();
            this.cbChannel = new ComboBox();
            this.bStart = new Button();
            this.bwNews = new BackgroundWorker();
            this.lSoftware = new Label();
            this.lChannel = new Label();
            this.SuspendLayout();
            // 
            // bwUpdate
            // 
            this.bwUpdate.WorkerReportsProgress = true;
            this.bwUpdate.WorkerSupportsCancellation = true;
            this.bwUpdate.DoWork += new DoWorkEventHandler(this.bwUpdate_DoWork);
            this.bwUpdate.ProgressChanged += new ProgressChangedEventHandler(this.bw_ProgressChanged);
            this.bwUpdate.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bwUpdate_RunWorkerCompleted);
            // 
            // pbUpdate
            // 
            this.pbUpdate.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right));
            this.pbUpdate.Location = new Point(12, 410);
            this.pbUpdate.Name = "pbUpdate";
            this.pbUpdate.Size = new Size(670, 23);
            this.pbUpdate.Style = ProgressBarStyle.Continuous;
            this.pbUpdate.TabIndex = 0;
            // 
            // lUpdateHeader
            // 
            this.lUpdateHeader.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right));
            this.lUpdateHeader.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lUpdateHeader.Location = new Point(13, 350);
            this.lUpdateHeader.Name = "lUpdateHeader";
            this.lUpdateHeader.Size = new Size(669, 37);
            this.lUpdateHeader.TabIndex = 1;
            this.lUpdateHeader.Text = "Запуск...";
            this.lUpdateHeader.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lUpdateDetails
            // 
            this.lUpdateDetails.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right));
            this.lUpdateDetails.Location = new Point(13, 387);
            this.lUpdateDetails.Name = "lUpdateDetails";
            this.lUpdateDetails.Size = new Size(669, 20);
            this.lUpdateDetails.TabIndex = 2;
            this.lUpdateDetails.Text = "Запуск...";
            this.lUpdateDetails.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // bwSelfUpdate
            // 
            this.bwSelfUpdate.WorkerReportsProgress = true;
            this.bwSelfUpdate.WorkerSupportsCancellation = true;
            this.bwSelfUpdate.DoWork += new DoWorkEventHandler(this.bwSelfUpdate_DoWork);
            this.bwSelfUpdate.ProgressChanged += new ProgressChangedEventHandler(this.bw_ProgressChanged);
            this.bwSelfUpdate.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bwSelfUpdate_RunWorkerCompleted);
            // 
            // webBrowser1
            // 
            this.webBrowser1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.webBrowser1.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser1.Location = new Point(17, 12);
            this.webBrowser1.MinimumSize = new Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScriptErrorsSuppressed = true;
            this.webBrowser1.ScrollBarsEnabled = false;
            this.webBrowser1.Size = new Size(826, 300);
            this.webBrowser1.TabIndex = 3;
            this.webBrowser1.WebBrowserShortcutsEnabled = false;
            // 
            // cbSoftware
            // 
            this.cbSoftware.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right));
            this.cbSoftware.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbSoftware.Enabled = false;
            this.cbSoftware.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.cbSoftware.FormattingEnabled = true;
            this.cbSoftware.Location = new Point(119, 318);
            this.cbSoftware.Name = "cbSoftware";
            this.cbSoftware.Size = new Size(402, 28);
            this.cbSoftware.TabIndex = 4;
            this.cbSoftware.SelectedIndexChanged += new EventHandler(this.cbSoftware_SelectedIndexChanged);
            // 
            // cbChannel
            // 
            this.cbChannel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.cbChannel.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbChannel.Enabled = false;
            this.cbChannel.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.cbChannel.FormattingEnabled = true;
            this.cbChannel.Location = new Point(688, 318);
            this.cbChannel.Name = "cbChannel";
            this.cbChannel.Size = new Size(155, 28);
            this.cbChannel.TabIndex = 5;
            // 
            // bStart
            // 
            this.bStart.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.bStart.Enabled = false;
            this.bStart.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.bStart.Location = new Point(688, 350);
            this.bStart.Name = "bStart";
            this.bStart.Size = new Size(155, 83);
            this.bStart.TabIndex = 6;
            this.bStart.Text = "Запустить";
            this.bStart.UseVisualStyleBackColor = true;
            this.bStart.Click += new EventHandler(this.bStart_Click);
            // 
            // bwNews
            // 
            this.bwNews.WorkerReportsProgress = true;
            this.bwNews.WorkerSupportsCancellation = true;
            this.bwNews.DoWork += new DoWorkEventHandler(this.bwNews_DoWork);
            this.bwNews.ProgressChanged += new ProgressChangedEventHandler(this.bwNews_ProgressChanged);
            this.bwNews.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bwNews_RunWorkerCompleted);
            // 
            // lSoftware
            // 
            this.lSoftware.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.lSoftware.AutoSize = true;
            this.lSoftware.Enabled = false;
            this.lSoftware.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lSoftware.Location = new Point(14, 321);
            this.lSoftware.Name = "lSoftware";
            this.lSoftware.Size = new Size(99, 20);
            this.lSoftware.TabIndex = 7;
            this.lSoftware.Text = "Программа:";
            // 
            // lChannel
            // 
            this.lChannel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.lChannel.AutoSize = true;
            this.lChannel.Enabled = false;
            this.lChannel.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lChannel.Location = new Point(527, 321);
            this.lChannel.Name = "lChannel";
            this.lChannel.Size = new Size(155, 20);
            this.lChannel.TabIndex = 8;
            this.lChannel.Text = "Канал обновления:";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(855, 445);
            this.Controls.Add(this.lChannel);
            this.Controls.Add(this.lSoftware);
            this.Controls.Add(this.bStart);
            this.Controls.Add(this.cbChannel);
            this.Controls.Add(this.cbSoftware);
            this.Controls.Add(this.webBrowser1);
            this.Controls.Add(this.lUpdateDetails);
            this.Controls.Add(this.lUpdateHeader);
            this.Controls.Add(this.pbUpdate);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "Form1";
            this.Text = "Обновление ПО ObnoNia";
            this.Load += new EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
