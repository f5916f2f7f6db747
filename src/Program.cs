using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Cappy {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            // Runs before any other step, so every path, including install and uninstall, has the
            // same network settings.
            NetSetup.EnsureModernTls();

            string mode = "show";
            // A later argument wins over an earlier one; a bare path or --edit value becomes an
            // absolute path here, because the running instance that receives it may have a
            // different working directory.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--capture") mode = "capture";
                else if (args[i] == "--uninstall") mode = "uninstall";
                else if (args[i] == "--welcome") mode = "welcome";
                else if (args[i] == "--updated") mode = "updated";
                else if (args[i] == "--tray") mode = "tray";
                else if (args[i] == "--exit") mode = "exit";
                else if (args[i] == "--settings") mode = "settings";
                else if (args[i] == "--edit" && i + 1 < args.Length) mode = "edit:" + Path.GetFullPath(args[++i]);
                else if (!args[i].StartsWith("--")) mode = "edit:" + Path.GetFullPath(args[i]);
                // unknown switches are ignored rather than opening a file the user never chose
            }

            if (mode == "uninstall") {
                Application.EnableVisualStyles();
                Installer.Uninstall();
                return;
            }

            // Launching the source build directly should behave like the installed
            // app rather than appearing to do nothing - it installs a copy and
            // hands off to it. Only self-launch cases are exempted: --capture, the
            // welcome window an Installer.Install run starts, and --tray/--exit,
            // which the app itself sends to its own running instance.
            if (mode == "show" && !Installer.IsInstalledCopy && !Installer.IsDevBuild) {
                Application.EnableVisualStyles();
                Installer.Install();
                return;
            }

            bool first;
            // The mutex name is global to the session. Only the process that created it continues,
            // and it holds the mutex for as long as Application.Run runs.
            using (Mutex mutex = new Mutex(true, "Cappy.SingleInstance", out first)) {
                if (!first) {
                    // The running instance gets the mode as it is, so --tray stays
                    // silent there too.
                    MessageWindow.Send(mode);
                    return;
                }
                // No instance is running, so there is nothing to stop, and
                // --exit must not start us
                if (mode == "exit") return;
                Dpi.Enable();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // When this call returns the mutex is released, so a later launch becomes the
                // first instance again.
                Application.Run(new App(mode));
            }
        }
    }
}
