using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cappy {
    /// <summary>
    /// Installs this build for the current user only (no admin rights): a folder under
    /// LocalApplicationData, the uninstall entry and the start at logon, all under HKCU.
    /// No P/Invoke here: an update runs from the downloads folder, where no native helper sits beside it.
    /// </summary>
    static class Installer {
#if DEBUG
        public static readonly bool IsDevBuild = true;
#else
        public static readonly bool IsDevBuild = false;
#endif
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Cappy");
        static readonly string Exe = Path.Combine(Dir, "Cappy.exe");
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Cappy";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string BuildDir { get { return Path.GetDirectoryName(Path.GetFullPath(typeof(Installer).Assembly.Location)); } }

        public static bool IsInstalledCopy {
            get { return string.Equals(BuildDir.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
        }

        public static void Install() {
            try {
                bool existed = File.Exists(Exe);
                if (existed) StopRunningCopy();
                Directory.CreateDirectory(Dir);
                foreach (string file in Directory.GetFiles(BuildDir)) {
                    string target = Path.Combine(Dir, Path.GetFileName(file));
                    // The copy that was asked to exit may still hold its files for a moment.
                    for (int tries = 0; ; tries++) {
                        try { File.Copy(file, target, true); break; }
                        catch (IOException) when (tries < 20) { Thread.Sleep(250); }
                    }
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                    key.SetValue("DisplayName", "Cappy");
                    key.SetValue("DisplayVersion", Updater.CurrentVersion);
                    key.SetValue("DisplayIcon", Exe);
                    key.SetValue("InstallLocation", Dir);
                    key.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                    key.SetValue("NoModify", 1);
                    key.SetValue("NoRepair", 1);
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) key.SetValue("Cappy", "\"" + Exe + "\" --tray");
                Process.Start(Exe, existed ? "--updated" : "--welcome");
            } catch (Exception ex) {
                MessageBox.Show("インストールできませんでした。\n" + ex.Message, "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void Uninstall() {
            if (MessageBox.Show("Cappy をアンインストールしますか？\n撮影した画像と設定は残ります。", "Cappy", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try {
                if (File.Exists(Exe)) StopRunningCopy();
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                    if (key != null) key.DeleteValue("Cappy", false);
                }
                if (!Directory.Exists(Dir)) return;
                try {
                    Directory.Delete(Dir, true);
                } catch (Exception) when (IsInstalledCopy && Environment.OSVersion.Platform == PlatformID.Win32NT) {
                    // Windows keeps a running exe, and this one runs from the folder: cmd removes it once we have exited.
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 localhost >nul & rmdir /s /q \"" + Dir + "\"") { CreateNoWindow = true, UseShellExecute = false });
                }
            } catch (Exception ex) {
                MessageBox.Show("アンインストールできませんでした。\n" + ex.Message, "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // The running copy holds the single-instance mutex, so this --exit hands "exit" to it and returns.
        static void StopRunningCopy() {
            using (Process p = Process.Start(Exe, "--exit")) p.WaitForExit(10000);
        }
    }
}
