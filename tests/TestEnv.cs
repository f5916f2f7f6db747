using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cappy.Tests {
    // WinForms under Mono wants one UI thread: every test runs its UI work on this one, and the
    // config, save and install folders live under a temporary root instead of the user's.
    static class TestEnv {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "cappy-tests-" + Guid.NewGuid().ToString("N"));
        static readonly Control invoker;
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        static TestEnv() {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.CreateDirectory(Root);
            var ready = new ManualResetEvent(false);
            Control created = null;
            Exception failed = null;
            var thread = new Thread(() => {
                try {
                    created = new Control();
                    created.CreateControl();
                } catch (Exception ex) { failed = ex; }
                ready.Set();
                if (failed == null) Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // A UI thread that cannot start (no X display) fails every test instead of hanging them.
            if (!ready.WaitOne(30000) || failed != null) throw new InvalidOperationException("the UI thread did not start", failed);
            invoker = created;
        }

        /// <summary>Runs on the UI thread and waits for it.</summary>
        public static void Ui(Action action) { invoker.Invoke(action); }

        public static T Ui<T>(Func<T> f) { return (T)invoker.Invoke(f); }

        /// <summary>Starts on the UI thread without waiting, for calls that open a modal dialog.</summary>
        public static Task UiAsync(Action action) {
            var done = new TaskCompletionSource<bool>();
            invoker.BeginInvoke((Action)(() => {
                try { action(); done.SetResult(true); } catch (Exception ex) { done.SetException(ex); }
            }));
            return done.Task;
        }

        /// <summary>Polls the condition on the UI thread until it holds or the time runs out.</summary>
        public static bool WaitUntil(Func<bool> condition, int ms = 10000) {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until) {
                if (Ui(condition)) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        public static T WaitForForm<T>(int ms = 10000) where T : Form {
            T found = null;
            Assert.True(WaitUntil(() => (found = Application.OpenForms.OfType<T>().LastOrDefault()) != null, ms), "no " + typeof(T).Name + " opened");
            return found;
        }

        /// <summary>Waits for a MessageBox, answers it and returns its title and text.</summary>
        public static string AnswerMessageBox(DialogResult answer, int ms = 10000) {
            Form box = null;
            Assert.True(WaitUntil(() => (box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None)) != null, ms), "no message box");
            return Ui(() => {
                // Mono's box draws its message itself and keeps it in a field; .NET's shows it in a label.
                var field = box.GetType().GetField("msgbox_text", Hidden);
                string text = field != null ? (string)field.GetValue(box)
                    : string.Join("\n", box.Controls.Cast<Control>().Select(c => c.Text).Where(t => !string.IsNullOrEmpty(t)));
                box.DialogResult = answer;
                return box.Text + "\n" + text;
            });
        }

        /// <summary>Makes a call that opens a modal T, answers that (by default: closes it) and waits for the call.</summary>
        public static async Task Modal<T>(Action call, Action<T> answer = null) where T : Form {
            Task done = UiAsync(call);
            T form = WaitForForm<T>();
            if (answer != null) answer(form);
            else Ui(() => form.DialogResult = DialogResult.Cancel);
            await done;
        }

        /// <summary>The lines the Explorer stand-in (stubs/ on PATH) writes from now on.</summary>
        public static Func<string[]> ExplorerLog() {
            string log = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".log");
            Environment.SetEnvironmentVariable("CAPPY_EXPLORER_LOG", log);
            return () => File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>The title and text of the balloon the app's tray icon shows now, or null.</summary>
        public static string Balloon(App app) {
            var tray = (NotifyIcon)typeof(App).GetField("tray", Hidden).GetValue(app);
            var window = typeof(NotifyIcon).GetField("window", Hidden);
            if (window == null) return tray.BalloonTipText == "" ? null : tray.BalloonTipTitle + "\n" + tray.BalloonTipText;
            // Mono leaves BalloonTipText alone and shows a window of its own, owned by the icon's window.
            return Ui(() => {
                IntPtr owner = ((Control)window.GetValue(tray)).Handle;
                Form balloon = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "BalloonWindow" && !f.IsDisposed
                    && (IntPtr)f.GetType().GetProperty("OwnerHandle", Hidden).GetValue(f) == owner);
                return balloon == null ? null : balloon.GetType().GetProperty("Title", Hidden).GetValue(balloon) + "\n" + balloon.Text;
            });
        }

        /// <summary>The image on the clipboard, or null.</summary>
        public static System.Drawing.Image ClipboardImage() {
            // Mono's X11 clipboard serves an image to other programs but never hands it back to its
            // own, so this reads the one it serves.
            var x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            var data = x11 == null ? null : x11.GetField("Clipboard", Hidden).GetValue(null);
            return Ui(() => data == null ? Clipboard.GetImage()
                : (System.Drawing.Image)data.GetType().GetField("image_source", Hidden).GetValue(data));
        }

        /// <summary>Closes every window still open and exits the app, so the next test starts clean (its hotkey freed).</summary>
        public static void Close(App app) {
            Ui(() => {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                app.ExitThread();
            });
        }

        /// <summary>A loopback port nothing listens on.</summary>
        public static int FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The stand-in Cappy server, started on a free port.</summary>
        public static CappyServer.Server StartServer() {
            var server = new CappyServer.Server(FreePort());
            server.Start();
            return server;
        }

        /// <summary>A fresh default config with its own empty save folder, saved where the app reads it.</summary>
        public static AppConfig FreshConfig(Action<AppConfig> change = null) {
            var config = new AppConfig();
            config.saveDir = Path.Combine(Root, "shots-" + Guid.NewGuid().ToString("N"));
            if (change != null) change(config);
            config.Save();
            return config;
        }
    }
}
