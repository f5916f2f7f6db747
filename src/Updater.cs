using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Cappy {
    /// <summary>Looks for a newer release on the configured server, downloads it and starts it; the new build installs itself over this copy.</summary>
    static class Updater {
        static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cappy");
        static readonly string Downloads = Path.Combine(Home, "updates");
        static readonly string AttemptFile = Path.Combine(Home, "update-attempt.txt");

        // The new build installs itself into the install folder, so only a copy running from there is updated.
        public static bool Supported { get { return Installer.IsInstalledCopy; } }

        public static string CurrentVersion {
            get { return typeof(Updater).Assembly.GetName().Version.ToString(3); }
        }

        public class Release {
            public string Version;
            public string Url;
        }

        public static async Task<Release> CheckAsync() {
            var latest = await ServerApi.Json(AppConfig.Load().server, "GET", "/api/releases/latest", null, null);
            var release = new Release { Version = ServerApi.Str(latest, "version"), Url = ServerApi.Str(latest, "url") };
            Version v;
            // Compared as numbers: as text "0.8.10" would sort before "0.8.5".
            if (!Version.TryParse(release.Version, out v) || release.Url == null || Normalize(v) <= Normalize(Version.Parse(CurrentVersion))) return null;
            return release;
        }

        // Unset parts count as 0, or "0.9" would be older than "0.9.0".
        static Version Normalize(Version v) {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public static async Task<string> DownloadAsync(Release release) {
            // One folder per version, named Cappy.exe: the new build copies itself and the files
            // beside it into the install folder.
            string dir = Path.Combine(Downloads, release.Version);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "Cappy.exe");
            using (var client = new WebClient()) await client.DownloadFileTaskAsync(release.Url, path);
            return path;
        }

        public static void Launch(string path, string version) {
            // Recorded first, so a build that fails to start or to install is not retried at every startup.
            Directory.CreateDirectory(Home);
            File.WriteAllText(AttemptFile, version + "\n" + DateTime.UtcNow.ToString("o"));
            Process.Start(path);
        }

        public static bool RecentlyAttempted(string version) {
            try {
                string[] tried = File.ReadAllLines(AttemptFile);
                return tried[0] == version && DateTime.UtcNow - DateTime.Parse(tried[1]).ToUniversalTime() < TimeSpan.FromDays(1);
            } catch (Exception) {
                return false;
            }
        }

        public static void CleanupOldDownloads() {
            if (!Directory.Exists(Downloads)) return;
            foreach (string dir in Directory.GetDirectories(Downloads)) {
                // The build that just installed us may still be closing; the next start removes it.
                try { Directory.Delete(dir, true); } catch (Exception) { }
            }
        }
    }
}
