using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Cappy.Tests {
    // Mono keeps HKCU under $HOME/.mono/registry, read once at start, so these tests write the
    // runner's real registry: the install test removes its entries in any case.
    public class UpdateTests {
        /// <summary>
        /// Install registers the tray start command under this value name.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Cappy";
        // Read after TestEnv has moved it (touching Root runs TestEnv's set-up).
        static string Local { get { return TestEnv.Root != null ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : null; } }

        /// <summary>
        /// The config is written after the server starts, so the updater is pointed at this
        /// server's URL.
        /// </summary>
        static CappyServer.Server StartServer() {
            var server = TestEnv.StartServer();
            TestEnv.FreshConfig(c => c.server = server.Url);
            return server;
        }

        // Processes whose command line holds every part (Linux /proc, where these tests run).
        static Process[] Running(params string[] parts) {
            // cmdline separates arguments with NUL bytes, so after the replace the parts must
            // appear adjacent and in order. Entries such as "self" fail `int.Parse`, and a process
            // that exits before `GetProcessById` throws; both become null and are filtered out.
            return Directory.GetDirectories("/proc").Select(d => {
                try { return File.ReadAllText(d + "/cmdline").Replace('\0', ' ').Contains(string.Join(" ", parts)) ? Process.GetProcessById(int.Parse(Path.GetFileName(d))) : null; }
                catch (Exception) { return null; }
            }).Where(p => p != null).ToArray();
        }

        [Fact]
        public async Task CheckFindsANewerReleaseAndDownloadsIt() {
            string file = Path.Combine(TestEnv.Root, "Cappy.exe");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            using (var server = StartServer()) {
                // Before a release is set the server offers nothing, so the check returns null.
                Assert.Null(await Updater.CheckAsync());
                server.SetRelease("0.9.0", file);
                Updater.Release release = await Updater.CheckAsync();
                Assert.Equal("0.9.0", release.Version);
                string path = await Updater.DownloadAsync(release);
                // Downloads go under `Local/Cappy/updates`, and the bytes must match the release
                // file exactly.
                Assert.StartsWith(Path.Combine(Local, "Cappy", "updates"), path);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
                // Cleanup removes the downloaded file just fetched.
                Updater.CleanupOldDownloads();
                Assert.False(File.Exists(path));
            }
        }

        [Theory]
        [InlineData("0.8.10", true)]   // as text it sorts before 0.8.5
        [InlineData("0.8.5.0", false)] // the running version, written out in full
        [InlineData("0.8.4", false)]
        [InlineData("beta", false)]
        public async Task OnlyANewerVersionIsOffered(string version, bool offered) {
            using (var server = StartServer()) {
                server.SetRelease(version, Path.Combine(TestEnv.Root, "Cappy.exe"));
                // Versions are compared by numeric parts, so 0.8.10 beats 0.8.5. An equal version,
                // an older one, or an unparsable one is never offered.
                Assert.Equal(offered, await Updater.CheckAsync() != null);
            }
        }

        [Fact]
        public void RecentlyAttemptedMeansTheLastTryWithinADay() {
            // The try is recorded before the start, so even one that fails to start counts.
            Assert.ThrowsAny<Exception>(() => Updater.Launch(Path.Combine(TestEnv.Root, "missing.exe"), "0.9.1"));
            Assert.True(Updater.RecentlyAttempted("0.9.1"));
            Assert.False(Updater.RecentlyAttempted("0.9.2"));
            // Rewrites the record as version, newline, round-trip UTC time, dated two days back,
            // which is outside the one-day window.
            File.WriteAllText(Path.Combine(Local, "Cappy", "update-attempt.txt"), "0.9.1\n" + DateTime.UtcNow.AddDays(-2).ToString("o"));
            Assert.False(Updater.RecentlyAttempted("0.9.1"));
        }

        [Fact]
        public async Task InstallStartsTheCopyAndUninstallRemovesOnlyWhatItMade() {
            string dir = Path.Combine(Local, "Programs", "Cappy"), exe = Path.Combine(dir, "Cappy.exe");
            AppConfig config = TestEnv.FreshConfig();
            string shot = Path.Combine(config.SaveDirectory, "shot.png");
            // A screenshot in the save folder checks later that uninstalling leaves user files and
            // config alone.
            File.WriteAllText(shot, "png");
            try {
                // Install copies the exe and libuser32.so, registers the tray start and uninstall
                // commands, and starts the copy with --welcome.
                TestEnv.Ui(Installer.Install);
                Assert.True(File.Exists(exe) && File.Exists(Path.Combine(dir, "libuser32.so")));
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Equal("\"" + exe + "\" --tray", run.GetValue("Cappy"));
                using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.Equal("\"" + exe + "\" --uninstall", entry.GetValue("UninstallString"));
                Assert.True(TestEnv.WaitUntil(() => Running(exe, "--welcome").Any()));
                // Over an existing copy it is an update.
                TestEnv.Ui(Installer.Install);
                Assert.True(TestEnv.WaitUntil(() => Running(exe, "--updated").Any()));

                // Uninstall asks first; answering No leaves the installed exe in place.
                Task no = TestEnv.UiAsync(Installer.Uninstall);
                TestEnv.AnswerMessageBox(DialogResult.No);
                await no;
                Assert.True(File.Exists(exe));
                Task yes = TestEnv.UiAsync(Installer.Uninstall);
                // Yes removes the folder, the uninstall entry and the Run value, while the
                // screenshot and the saved config remain.
                TestEnv.AnswerMessageBox(DialogResult.Yes);
                await yes;
                Assert.False(Directory.Exists(dir));
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Null(run.GetValue("Cappy"));
                Assert.True(File.Exists(shot) && AppConfig.Load().saveDir == config.saveDir);
            } finally {
                foreach (Process p in Running(exe)) p.Kill();
                // Passing false means the key or value being absent, as after a successful
                // uninstall, does not throw.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null) run.DeleteValue("Cappy", false);
            }
        }
    }
}
