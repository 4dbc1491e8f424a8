/*
 * Runs startup checks, then makes sure a local web service is answering before it shows the app.
 * Main first validates the install folder and reads a remote update feed; a damaged install or a
 * required update stops the launch after offering a ZIP download. Next it probes the local health
 * endpoint, and only if nothing answers does it start connector.ps1 through PowerShell and poll
 * again. Last, OpenApp tries a native window, then a browser app window, then the default browser.
 * Update data moves from the feed through UpdateInfo into the version checks and the download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TruckyLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Used for the version comparisons, the download User-Agent and the fallback download
        /// query.
        /// </summary>
        private const string CurrentVersion = "1.0.48";
        private const string LocalUrl = "http://127.0.0.1:4180/#dashboard";
        /// <summary>
        /// Same local port as LocalUrl; any answer from this endpoint is taken to mean the service
        /// is running.
        /// </summary>
        private const string HealthUrl = "http://127.0.0.1:4180/api/version";
        private const string RemoteFeedUrl = "https://updates.example/api/update-feed";
        /// <summary>
        /// Fixed when compiled, so it always asks for the package of the version running now.
        /// </summary>
        private const string FallbackDownloadUrl = "https://updates.example/compteur-telechargements/download.php?platform=windows&version=" + CurrentVersion;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string connectorPs = Path.Combine(appDir, "connector.ps1");

            try
            {
                // A false result means a dialog has already been shown and the launch must stop
                // here.
                if (!CheckFilesAndUpdatesBeforeLaunch(appDir)) return;

                if (!IsServiceReady())
                {
                    if (!File.Exists(connectorPs))
                    {
                        PromptRepairDownload("Le fichier connector.ps1 est introuvable. Trucky doit etre reinstalle.", null);
                        return;
                    }
                    StartConnector(connectorPs, appDir);
                    // Returns after 15 seconds even if the service never answers, so the app
                    // window may open before the service is ready.
                    WaitForService();
                }

                OpenApp(appDir);
            }
            catch (Exception ex)
            {
                // Catches any failure in the checks, the connector start or the window launch, and
                // reports it without crashing.
                MessageBox.Show("Trucky n'a pas pu demarrer.\n\n" + ex.Message, "Trucky", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static bool CheckFilesAndUpdatesBeforeLaunch(string appDir)
        {
            // The feed is read before the local result is acted on, so a repair prompt can reuse
            // the feed's download URL and checksum.
            string localIssues = ValidateRequiredFiles(appDir);
            UpdateInfo update = TryGetRemoteUpdateInfo();

            if (!String.IsNullOrEmpty(localIssues))
            {
                PromptRepairDownload("Des fichiers indispensables de Trucky sont manquants ou abimes :\n\n" + localIssues + "\n\nLa derniere version va etre telechargee pour reparer l'installation.", update);
                return false;
            }

            // With no feed (offline, timeout, bad status), the launch goes on without any version
            // check.
            if (update == null) return true;

            bool forceByMinimumVersion = IsVersionLower(CurrentVersion, update.MinimumSupportVersion);
            bool forceByRemoteFlag = update.ForceUpdate && IsVersionLower(CurrentVersion, update.LatestVersion);

            if (forceByMinimumVersion || forceByRemoteFlag)
            {
                string version = String.IsNullOrEmpty(update.LatestVersion) ? "la derniere version" : ("Trucky " + update.LatestVersion);
                DialogResult res = MessageBox.Show(
                    "Votre version de Trucky est obsolete.\n\nVersion installee : " + CurrentVersion +
                    "\nVersion requise : " + update.MinimumSupportVersion +
                    "\n\nPour proteger les donnees et garder le support, " + version + " doit etre installee avant de continuer.\n\nTelecharger maintenant ?",
                    "Mise a jour obligatoire",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (res == DialogResult.Yes) DownloadLatestVersion(update);
                // A forced update blocks the launch whether the user accepts the download or
                // declines it.
                return false;
            }

            if (IsVersionLower(CurrentVersion, update.LatestVersion))
            {
                DialogResult res = MessageBox.Show(
                    "Une nouvelle version de Trucky est disponible.\n\nVersion installee : " + CurrentVersion + "\nNouvelle version : " + update.LatestVersion + "\n\nVoulez-vous la telecharger maintenant ?",
                    "Mise a jour disponible",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (res == DialogResult.Yes)
                {
                    DownloadLatestVersion(update);
                    // An optional update stops the launch only if the user chose to download;
                    // declining falls through and the app starts.
                    return false;
                }
            }

            return true;
        }

        private static string ValidateRequiredFiles(string appDir)
        {
            // Each check adds one line ending in a newline, or nothing; the trimmed result is
            // empty only when every file passes.
            string issues = "";
            issues += CheckRequiredFile(appDir, "connector.ps1", 5000);
            issues += CheckRequiredFile(appDir, "index.html", 1000);
            issues += CheckRequiredFile(appDir, "app.js", 1000);
            issues += CheckRequiredFile(appDir, "styles.css", 1000);
            issues += CheckRequiredFile(appDir, "codex-ui.css", 1000);
            issues += CheckRequiredFile(appDir, "update-feed.json", 50);
            return issues.Trim();
        }

        /// <summary>
        /// The size floors reject empty or truncated files; an exception while reading file info is
        /// reported as unreadable and not thrown.
        /// </summary>
        private static string CheckRequiredFile(string appDir, string fileName, long minimumBytes)
        {
            string path = Path.Combine(appDir, fileName);
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists) return "- " + fileName + " manquant\n";
                if (info.Length < minimumBytes) return "- " + fileName + " incomplet\n";
            }
            catch { return "- " + fileName + " illisible\n"; }
            return "";
        }

        private static void PromptRepairDownload(string message, UpdateInfo update)
        {
            DialogResult res = MessageBox.Show(message + "\n\nTelecharger automatiquement le dernier ZIP Trucky ?", "Trucky - reparation necessaire", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
            // If no feed was passed in, the feed is fetched again here so the download can still
            // use its URL and checksum.
            if (res == DialogResult.Yes) DownloadLatestVersion(update ?? TryGetRemoteUpdateInfo());
        }

        private static UpdateInfo TryGetRemoteUpdateInfo()
        {
            // Forces TLS 1.2 for the request below; if that setting fails, the fetch is still
            // tried.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            try
            {
                // Adding the current tick count makes each request URL unique, so no cache can
                // return an old feed.
                string url = RemoteFeedUrl + "?t=" + DateTime.UtcNow.Ticks;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET"; req.Timeout = 4500; req.ReadWriteTimeout = 4500;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    // Any non-2xx status, a timeout or any other exception gives null, which
                    // callers treat as having no update data.
                    if ((int)resp.StatusCode < 200 || (int)resp.StatusCode >= 300) return null;
                    string body = reader.ReadToEnd();
                    UpdateInfo info = new UpdateInfo();
                    info.LatestVersion = ExtractJsonString(body, "latestVersion");
                    info.MinimumSupportVersion = ExtractJsonString(body, "minimumSupportVersion");
                    // Falls back to a second key name when minimumSupportVersion is missing or is
                    // not a string.
                    if (String.IsNullOrEmpty(info.MinimumSupportVersion)) info.MinimumSupportVersion = ExtractJsonString(body, "minimumLaunchVersion");
                    info.DownloadUrl = ExtractJsonString(body, "downloadUrl");
                    info.PageUrl = ExtractJsonString(body, "pageUrl");
                    info.ExpectedSha256 = ExtractJsonString(body, "sha256");
                    info.ForceUpdate = ExtractJsonBool(body, "forceUpdate");
                    // Missing versions default to the running version, so the version checks find
                    // nothing newer and no update is offered.
                    if (String.IsNullOrEmpty(info.LatestVersion)) info.LatestVersion = CurrentVersion;
                    if (String.IsNullOrEmpty(info.MinimumSupportVersion)) info.MinimumSupportVersion = CurrentVersion;
                    return info;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A regex scan takes the first "name": "..." pair and skips escaped characters, so a quote
        /// inside the value does not end it. A key whose value is not a string, or that is absent,
        /// gives "".
        /// </summary>
        private static string ExtractJsonString(string json, string name)
        {
            if (String.IsNullOrEmpty(json)) return "";
            Match m = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
            if (!m.Success) return "";
            return DecodeJsonString(m.Groups[1].Value);
        }

        private static bool ExtractJsonBool(string json, string name)
        {
            if (String.IsNullOrEmpty(json)) return false;
            // Matches true or false in any case; a missing key or a non-boolean value returns
            // false.
            Match m = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            return m.Success && String.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string DecodeJsonString(string value)
        {
            string decoded = Regex.Replace(value, @"\\u([0-9a-fA-F]{4})", delegate(Match match) { return ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString(); });
            return decoded.Replace("\\/", "/").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Returns true only when current is strictly older. An empty required version or any
        /// string that Version cannot parse gives false, so bad feed data never forces an update.
        /// </summary>
        private static bool IsVersionLower(string current, string required)
        {
            try
            {
                if (String.IsNullOrEmpty(required)) return false;
                Version c = new Version(NormalizeVersion(current));
                Version r = new Version(NormalizeVersion(required));
                return c.CompareTo(r) < 0;
            }
            catch { return false; }
        }

        private static string NormalizeVersion(string version)
        {
            string v = Regex.Replace(version ?? "", @"[^0-9.]", "");
            if (String.IsNullOrEmpty(v)) return "0.0.0.0";
            while (v.Split('.').Length < 4) v += ".0";
            string[] parts = v.Split('.');
            if (parts.Length > 4) v = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
            return v;
        }

        private static void DownloadLatestVersion(UpdateInfo update)
        {
            // Without feed data, the file name uses the running version and the fallback URL is
            // used.
            string version = (update != null && !String.IsNullOrEmpty(update.LatestVersion)) ? update.LatestVersion : CurrentVersion;
            string url = (update != null && !String.IsNullOrEmpty(update.DownloadUrl)) ? update.DownloadUrl : FallbackDownloadUrl;
            try
            {
                // Saves to the Downloads folder in the user profile, or to the desktop if that
                // folder does not exist.
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(downloads)) downloads = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string dest = Path.Combine(downloads, "Trucky-Windows-" + version + ".zip");
                // A ZIP left from an earlier attempt is deleted first, so the checksum below is
                // computed on the new download only.
                if (File.Exists(dest)) File.Delete(dest);
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "TruckyLauncher/" + CurrentVersion);
                    wc.Headers.Add("Cache-Control", "no-cache");
                    wc.Headers.Add("Pragma", "no-cache");
                    wc.DownloadFile(AddCacheBust(url, version), dest);
                }
                // The checksum is checked only when the feed gave one; with no feed or no sha256
                // key, the file is kept without a check.
                if (update != null && !String.IsNullOrEmpty(update.ExpectedSha256))
                {
                    if (!VerifySha256(dest, update.ExpectedSha256))
                    {
                        try { File.Delete(dest); } catch { }
                        // A checksum mismatch is thrown into the same catch as network errors, so
                        // every failure ends in the offer to open a page.
                        throw new InvalidDataException("Le fichier telecharge ne correspond pas au controle de securite.");
                    }
                }
                MessageBox.Show("La mise a jour a ete telechargee ici :\n\n" + dest + "\n\nOuvrez le ZIP puis lancez Installer-Windows-Trucky.cmd.", "Mise a jour telechargee", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Opens Explorer with the downloaded ZIP selected.
                Process.Start("explorer.exe", "/select,\"" + dest + "\"");
            }
            catch (Exception ex)
            {
                DialogResult res = MessageBox.Show("Le telechargement automatique a echoue :\n\n" + ex.Message + "\n\nOuvrir la page de telechargement dans le navigateur ?", "Telechargement impossible", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (res == DialogResult.Yes)
                {
                    // The feed's page URL is preferred; otherwise the browser opens the same
                    // download URL that just failed.
                    string page = (update != null && !String.IsNullOrEmpty(update.PageUrl)) ? update.PageUrl : url;
                    Process.Start(page);
                }
            }
        }

        /// <summary>
        /// Appends a trucky_cache parameter with the version and current ticks, using &amp; if the
        /// URL already has a query and ? if not. For example, a URL with no query gets
        /// "?trucky_cache=1.0.48-" followed by the tick count. An empty URL is returned unchanged.
        /// </summary>
        private static string AddCacheBust(string url, string version)
        {
            if (String.IsNullOrEmpty(url)) return url;
            string separator = url.Contains("?") ? "&" : "?";
            return url + separator + "trucky_cache=" + Uri.EscapeDataString(version + "-" + DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Compares lowercase hex with the dashes removed against the trimmed expected value,
        /// ignoring case. A read error returns false and counts as a mismatch.
        /// </summary>
        private static bool VerifySha256(string filePath, string expected)
        {
            try
            {
                using (FileStream fs = File.OpenRead(filePath))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(fs);
                    string hex = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    return String.Equals(hex, expected.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        private static void StartConnector(string connectorPath, string appDir)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            // Passes -NoBrowser to the script and skips the user profile and the execution policy,
            // so the script runs whatever the policy is.
            psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + connectorPath + "\" -NoBrowser";
            psi.WorkingDirectory = appDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Does not wait for the script; WaitForService polls the health URL instead.
            Process.Start(psi);
        }

        private static void WaitForService()
        {
            // Polls every half second for up to 15 seconds; each probe can take up to a second, so
            // fewer than 30 probes may run.
            DateTime end = DateTime.Now.AddSeconds(15);
            while (DateTime.Now < end)
            {
                if (IsServiceReady()) return;
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Any status from 200 to 499 counts as ready, because even a 4xx shows that something is
        /// listening on the port. The catch below reads the status from the error response, since
        /// GetResponse throws for error statuses. 5xx, a timeout or no connection return false.
        /// </summary>
        private static bool IsServiceReady()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(HealthUrl);
                req.Method = "GET";
                req.Timeout = 1000;
                req.ReadWriteTimeout = 1000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 500;
            }
            catch (WebException ex) { using (HttpWebResponse resp = ex.Response as HttpWebResponse) return resp != null && (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 500; }
            catch { return false; }
        }

        /// <summary>
        /// Three tiers in order; the default browser is used only after the user confirms.
        /// </summary>
        private static void OpenApp(string appDir)
        {
            if (TryOpenNativeTruckyWindow(appDir)) return;
            if (TryOpenStandaloneAppWindow()) return;
            DialogResult fallbackRes = MessageBox.Show("Trucky n'a pas trouve Microsoft Edge ou Google Chrome pour ouvrir la fenetre application autonome.\n\nOuvrir quand meme Trucky dans le navigateur par defaut ?", "Trucky - mode application indisponible", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (fallbackRes == DialogResult.Yes)
            {
                Process.Start(new ProcessStartInfo(LocalUrl) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Application.Run blocks until the window closes, so true means the window ran and closed.
        /// Any exception while building or running it returns false and moves on to the next tier.
        /// </summary>
        private static bool TryOpenNativeTruckyWindow(string appDir)
        {
            try
            {
                using (TruckyNativeWindow window = new TruckyNativeWindow(LocalUrl, appDir))
                {
                    Application.Run(window);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryOpenStandaloneAppWindow()
        {
            string browser = FindChromiumBrowser();
            if (String.IsNullOrEmpty(browser)) return false;
            try
            {
                // A separate user-data folder under local app data gives the app window its own
                // browser profile, apart from the user's normal one.
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trucky", "AppWindowProfile");
                Directory.CreateDirectory(profile);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = browser;
                // --app opens the page in a window without browser toolbars; both paths are quoted
                // because they may contain spaces.
                psi.Arguments = "--app=" + QuoteArg(LocalUrl) + " --new-window --no-first-run --disable-translate --user-data-dir=" + QuoteArg(profile);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
                // True once the process starts; the launcher then exits without waiting for the
                // window.
                return true;
            }
            catch { return false; }
        }

        private static string FindChromiumBrowser()
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The first path that exists wins, so fixed install folders are checked before any
            // PATH lookup.
            string[] candidates = new string[]
            {
                Path.Combine(pfx86, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(localApp, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(pfx86, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(localApp, "Google", "Chrome", "Application", "chrome.exe"),
                FindOnPath("msedge.exe"),
                FindOnPath("chrome.exe")
            };
            foreach (string candidate in candidates)
            {
                if (!String.IsNullOrEmpty(candidate) && File.Exists(candidate)) return candidate;
            }
            return "";
        }

        /// <summary>
        /// Looks in each non-empty PATH entry in order. Any exception, such as a bad character in
        /// an entry, ends the search and returns "".
        /// </summary>
        private static string FindOnPath(string executable)
        {
            try
            {
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                string[] parts = path.Split(Path.PathSeparator);
                foreach (string part in parts)
                {
                    if (String.IsNullOrEmpty(part)) continue;
                    string candidate = Path.Combine(part.Trim(), executable);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash; null becomes
        /// an empty quoted string.
        /// </summary>
        private static string QuoteArg(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }
    }
}
