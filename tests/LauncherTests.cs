/*
 * Exercises the launcher's startup checks, update feed handling, ZIP download, service probe and
 * fallback window by calling Program's private static methods through reflection. Each test first
 * writes a feed or ZIP into the served folder, then runs the launcher code inside Answer, which
 * closes every dialog or window and records its title. The static constructor puts
 * argument-recording executables and the helper binaries at the front of PATH. Per-test setup
 * empties Downloads, clears earlier recordings and deletes the feed. Tests share port 4180, PATH,
 * Downloads and the feed file, so they cannot run side by side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TruckyLauncher.Tests
{
    // The jobs run through Program's own private members, reached by reflection. Feeds and ZIPs are
    // written into the folder that the stand-in update server serves (stubs/updates/setup).
    public class LauncherTests
    {
        private const string Served = "/tmp/trucky-updates";
        /// <summary>
        /// Passing true makes a missing or unloadable launcher assembly throw here rather than
        /// later on a null type.
        /// </summary>
        private static readonly Type ProgramType = Type.GetType("TruckyLauncher.Program, TruckyLauncher", true);
        private static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string RecorderDir = Path.Combine(AppDir, "recorders");
        /// <summary>
        /// Wiped and recreated before every test, so a ZIP found here comes from the test that
        /// checks for it.
        /// </summary>
        private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>
        /// Runs once before the first test. Putting RecorderDir ahead of the helper binaries and
        /// the inherited PATH means a recorder such as explorer.exe is found first.
        /// </summary>
        static LauncherTests()
        {
            Directory.CreateDirectory(RecorderDir);
            WriteRecorder("explorer.exe");
            // Four levels up from the test binaries, then stubs/bin.
            string stubBin = Path.GetFullPath(Path.Combine(AppDir, "../../../../stubs/bin"));
            Environment.SetEnvironmentVariable("PATH", RecorderDir + Path.PathSeparator + stubBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test.
        /// </summary>
        public LauncherTests()
        {
            if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
            Directory.CreateDirectory(Downloads);
            foreach (string record in Directory.GetFiles(RecorderDir, "*.args")) File.Delete(record);
            // With no feed file the server answers 404, which the tests treat as a feed that asks
            // for nothing.
            WriteFeed(null);
        }

        [Fact]
        public void LaunchStartsConnectorAndOpensDashboardWindow()
        {
            // Nothing may answer on port 4180 yet, or the test could not show that Main started
            // the connector itself.
            Assert.False(Call<bool>("IsServiceReady"));
            try
            {
                // Only the dashboard window is expected, with no dialog. Closing it lets Main
                // return.
                Assert.Equal(new[] { "TruckyNativeWindow: Trucky" }, Answer(delegate { Call<object>("Main"); }));
                using (WebClient client = new WebClient())
                {
                    Assert.Contains("<title>Trucky", client.DownloadString("http://127.0.0.1:4180/"));
                }
            }
            finally
            {
                // The -f match on the full command line stops the connector process that Main
                // started.
                Run("pkill", "-f " + Path.Combine(AppDir, "connector.ps1"));
                // Waits up to 20 × 250 ms = 5 s for the port to go quiet, so later tests start
                // with no service.
                for (int i = 0; i < 20 && Call<bool>("IsServiceReady"); i++) Thread.Sleep(250);
            }
        }

        [Fact]
        public void ServiceCheckCountsAnyAnswerBelow500()
        {
            int status = 200;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:4180/");
            listener.Start();
            // The loop ends when listener.Close makes GetContext throw, and the empty catch then
            // ends the thread.
            Thread server = new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        context.Response.StatusCode = status;
                        context.Response.Close();
                    }
                }
                catch { }
            });
            server.Start();
            // Each probe runs after status is set, so every answer carries the status that was set
            // just before it.
            bool answers200 = Call<bool>("IsServiceReady");
            status = 404;
            bool answers404 = Call<bool>("IsServiceReady");
            status = 500;
            bool answers500 = Call<bool>("IsServiceReady");
            // All results are captured before the listener closes, so no failed assert can leave
            // port 4180 bound.
            listener.Close();
            Assert.True(answers200);
            Assert.True(answers404);
            Assert.False(answers500);
            // With nothing listening, the absence of any answer also counts as not ready.
            Assert.False(Call<bool>("IsServiceReady"));
        }

        [Fact]
        public void RepairDownloadsTheFeedZipAndRefusesLaunch()
        {
            WriteZip("downloads/repair.zip");
            WriteFeed("{'latestVersion':'1.0.48','downloadUrl':'https://updates.example/downloads/repair.zip'}");
            bool launch = true;
            // The empty temp folder lacks every required file. This gives the repair dialog,
            // answered Yes, then the download-finished dialog, answered OK.
            Assert.Equal(new[] { "Trucky - reparation necessaire", "Mise a jour telechargee" }, Answer(delegate { launch = Check(TempDir()); }, DialogResult.Yes, DialogResult.OK));
            Assert.False(launch);
            // The saved name is built from the feed's latestVersion, not from the file name in the
            // URL.
            Assert.True(File.Exists(Path.Combine(Downloads, "Trucky-Windows-1.0.48.zip")));
        }

        [Fact]
        public void RequiredFilesAreListedWhenMissingOrTooSmall()
        {
            // The build output holds every required file, so the report is empty.
            Assert.Equal("", Call<string>("ValidateRequiredFiles", AppDir));
            string appDir = TempDir();
            // A 4999-byte connector is reported as incomplete, while the 1000-byte index.html
            // passes.
            File.WriteAllText(Path.Combine(appDir, "connector.ps1"), new string('#', 4999));
            File.WriteAllText(Path.Combine(appDir, "index.html"), new string(' ', 1000));
            // One "- name reason" line per file in a fixed order, joined by \n with no trailing
            // newline.
            Assert.Equal("- connector.ps1 incomplet\n- app.js manquant\n- styles.css manquant\n- codex-ui.css manquant\n- update-feed.json manquant", Call<string>("ValidateRequiredFiles", appDir));
        }

        /// <summary>
        /// The tests place the launcher's own version at 1.0.48, since 1.0.49 is offered and 1.0.48
        /// is not. Each feed here makes the update mandatory.
        /// </summary>
        [Theory]
        [InlineData("{'minimumSupportVersion':'1.0.50'}")]
        [InlineData("{'minimumLaunchVersion':'1.0.50'}")]
        [InlineData("{'latestVersion':'1.0.49','forceUpdate':true}")]
        public void MandatoryUpdateRefusesLaunchEvenWhenDeclined(string feed)
        {
            WriteFeed(feed);
            bool launch = true;
            // Declining a mandatory update still blocks launch.
            Assert.Equal(new[] { "Mise a jour obligatoire" }, Answer(delegate { launch = Check(AppDir); }, DialogResult.No));
            Assert.False(launch);
        }

        /// <summary>
        /// Covers a missing feed (404), truncated JSON and forceUpdate on a version that is not
        /// newer. All three launch silently.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{'latestVersion':")]
        [InlineData("{'latestVersion':'1.0.48','forceUpdate':true}")]
        public void FeedThatAsksNothingLaunchesWithoutDialog(string feed)
        {
            WriteFeed(feed);
            bool launch = false;
            Assert.Empty(Answer(delegate { launch = Check(AppDir); }));
            Assert.True(launch);
        }

        [Fact]
        public void OptionalUpdateLaunchesOnNoAndDownloadsOnYes()
        {
            // Without a downloadUrl in the feed, the fallback download URL is used.
            WriteZip("compteur-telechargements/download.php");
            // The feed has no downloadUrl, so the download comes from the path written just above.
            WriteFeed("{'latestVersion':'1.0.49'}");
            bool launch = false;
            // Declining an optional update still allows launch.
            Assert.Equal(new[] { "Mise a jour disponible" }, Answer(delegate { launch = Check(AppDir); }, DialogResult.No));
            Assert.True(launch);
            // Accepting downloads the ZIP and blocks launch, so the user installs it first.
            Assert.Equal(new[] { "Mise a jour disponible", "Mise a jour telechargee" }, Answer(delegate { launch = Check(AppDir); }, DialogResult.Yes, DialogResult.OK));
            Assert.False(launch);
            Assert.True(File.Exists(Path.Combine(Downloads, "Trucky-Windows-1.0.49.zip")));
        }

        [Fact]
        public void DownloadKeepsZipWithMatchingHashAndDeletesItOtherwise()
        {
            string hash = WriteZip("downloads/new.zip");
            string zip = Path.Combine(Downloads, "Trucky-Windows-1.0.49.zip");
            // Padding and upper case in sha256 must not stop the match, so the comparison
            // tolerates both.
            WriteFeed("{'latestVersion':'1.0.49','downloadUrl':'https://updates.example/downloads/new.zip','sha256':' " + hash.ToUpperInvariant() + " '}");
            Assert.Equal(new[] { "Mise a jour disponible", "Mise a jour telechargee" }, Answer(delegate { Check(AppDir); }, DialogResult.Yes, DialogResult.OK));
            Assert.True(File.Exists(zip));
            // Explorer is opened with the saved ZIP selected. Recorded strips echo's trailing
            // newline.
            Assert.Equal("/select," + zip, Recorded("explorer.exe"));

            // This hash does not match the served file.
            WriteFeed("{'latestVersion':'1.0.49','downloadUrl':'https://updates.example/downloads/new.zip','sha256':'" + new string('0', 64) + "'}");
            Assert.Equal(new[] { "Mise a jour disponible", "Telechargement impossible" }, Answer(delegate { Check(AppDir); }, DialogResult.Yes, DialogResult.No));
            // The mismatch deletes the file at that name, including the copy kept in the first
            // half of this test.
            Assert.False(File.Exists(zip));
        }

        [Fact]
        public void FallbackDisplayStartsEdgeInAppModeWithItsOwnProfile()
        {
            // No msedge.exe is on PATH yet, so the fallback reports failure.
            Assert.False(Call<bool>("TryOpenStandaloneAppWindow"));
            WriteRecorder("msedge.exe");
            try
            {
                Assert.True(Call<bool>("TryOpenStandaloneAppWindow"));
                string args = Recorded("msedge.exe");
                // The space after #dashboard shows that more arguments follow the app URL.
                Assert.Contains("--app=http://127.0.0.1:4180/#dashboard ", args);
                Assert.Contains("--user-data-dir=" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trucky", "AppWindowProfile"), args);
            }
            finally
            {
                // Removed so that no later test finds Edge on PATH.
                File.Delete(Path.Combine(RecorderDir, "msedge.exe"));
            }
        }

        [Fact]
        public void VersionsCompareByNumberAndIgnoreWhatIsNotOne()
        {
            // 48 < 100 holds only when parts compare as numbers; as text "100" would sort first.
            Assert.True(Call<bool>("IsVersionLower", "1.0.48", "1.0.100"));
            // The leading v and the -beta suffix do not stop the comparison.
            Assert.True(Call<bool>("IsVersionLower", "1.0.48", "v1.0.49-beta"));
            // A trailing .0 counts as equal, not higher.
            Assert.False(Call<bool>("IsVersionLower", "1.0.48", "1.0.48.0"));
            Assert.False(Call<bool>("IsVersionLower", "1.0.48", "1..2"));
            Assert.False(Call<bool>("IsVersionLower", "1.0.48", ""));
        }

        [Fact]
        public void FeedValuesAreReadWithTheirJsonEscapes()
        {
            string json = "{\"pageUrl\" : \"https:\\/\\/updates.example\\/p?a=\\\"b\\\"\\u0021\", \"forceUpdate\": TRUE}";
            Assert.Equal("https://updates.example/p?a=\"b\"!", Call<string>("ExtractJsonString", json, "pageUrl"));
            // A key that is absent gives an empty string, not null.
            Assert.Equal("", Call<string>("ExtractJsonString", json, "sha256"));
            Assert.True(Call<bool>("ExtractJsonBool", json, "forceUpdate"));
        }

        [Fact]
        public void CacheBustIsAddedAsQueryOrAsParameter()
        {
            // Without a query the marker starts one with "?". The value is the version, a hyphen,
            // then a varying part.
            Assert.StartsWith("https://u/a.zip?trucky_cache=1.0.49-", Call<string>("AddCacheBust", "https://u/a.zip", "1.0.49"));
            // With an existing query the marker is appended with "&".
            Assert.StartsWith("https://u/d.php?v=1&trucky_cache=1.0.49-", Call<string>("AddCacheBust", "https://u/d.php?v=1", "1.0.49"));
        }

        private static T Call<T>(string name, params object[] args)
        {
            // Exceptions from the invoked method arrive wrapped in TargetInvocationException.
            return (T)ProgramType.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static bool Check(string appDir)
        {
            return Call<bool>("CheckFilesAndUpdatesBeforeLaunch", appDir);
        }

        // Runs the action while a WinForms timer answers each dialog with the next answer (No once
        // they run out) and closes the Trucky window; returns the titles in the order shown, the
        // window's after its class name, since the launcher's error dialog is titled Trucky too.
        private static List<string> Answer(MethodInvoker action, params DialogResult[] answers)
        {
            List<string> titles = new List<string>();
            List<Form> seen = new List<Form>();
            Queue<DialogResult> queue = new Queue<DialogResult>(answers);
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                // The timer fires only while the action pumps messages, such as inside a modal
                // dialog's loop.
                timer.Interval = 300;
                timer.Tick += delegate
                {
                    // The forms are copied out first because closing one changes OpenForms during
                    // the loop.
                    Form[] forms = new Form[Application.OpenForms.Count];
                    ((System.Collections.ICollection)Application.OpenForms).CopyTo(forms, 0);
                    foreach (Form form in forms)
                    {
                        // A form that is still closing would otherwise be recorded and answered
                        // twice.
                        if (seen.Contains(form)) continue;
                        seen.Add(form);
                        if (form.GetType().Name == "TruckyNativeWindow")
                        {
                            titles.Add(form.GetType().Name + ": " + form.Text);
                            form.Close();
                        }
                        else
                        {
                            titles.Add(form.Text);
                            // Setting DialogResult on a modal form closes it with that result.
                            form.DialogResult = queue.Count > 0 ? queue.Dequeue() : DialogResult.No;
                        }
                    }
                };
                timer.Start();
                // Runs on this thread. Disposing the timer afterwards stops the answers.
                action();
            }
            return titles;
        }

        // Writes the served feed (single quotes stand for double ones); null removes it (404).
        private static void WriteFeed(string json)
        {
            string feed = Path.Combine(Served, "api", "update-feed");
            Directory.CreateDirectory(Path.GetDirectoryName(feed));
            // File.Delete does not throw when the file is already absent.
            if (json == null) File.Delete(feed);
            else File.WriteAllText(feed, json.Replace('\'', '"'));
        }

        // Writes a served ZIP-like file of unique content and returns its SHA-256 in hex.
        private static string WriteZip(string relativePath)
        {
            string path = Path.Combine(Served, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The GUID makes each file unique, so a hash from one test never matches another
            // test's file.
            byte[] content = Encoding.ASCII.GetBytes("PK zip " + Guid.NewGuid());
            File.WriteAllBytes(path, content);
            using (SHA256 sha = SHA256.Create())
            {
                // Lower-case hex with no separators.
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string TempDir()
        {
            // A fresh empty folder, used as an install folder that holds none of the required
            // files.
            string dir = Path.Combine(Path.GetTempPath(), "trucky-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // An executable on PATH that records its arguments in <name>.args.
        private static void WriteRecorder(string name)
        {
            string path = Path.Combine(RecorderDir, name);
            // The script writes to .tmp and then renames it, so Recorded never reads a
            // half-written .args file.
            File.WriteAllText(path, "#!/bin/sh\necho \"$*\" > \"" + path + ".tmp\" && mv \"" + path + ".tmp\" \"" + path + ".args\"\n");
            Run("chmod", "+x \"" + path + "\"");
        }

        private static string Recorded(string name)
        {
            string path = Path.Combine(RecorderDir, name + ".args");
            // Polls up to 40 × 250 ms = 10 s. If the file never appears, ReadAllText throws.
            for (int i = 0; i < 40 && !File.Exists(path); i++) Thread.Sleep(250);
            return File.ReadAllText(path).Trim();
        }

        private static void Run(string file, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
            // The program is started directly and looked up on PATH, and the call waits for it to
            // exit.
            psi.UseShellExecute = false;
            using (Process process = Process.Start(psi)) process.WaitForExit();
        }
    }
}
