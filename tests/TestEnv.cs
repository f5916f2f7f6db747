using System;
using System.IO;
using System.Linq;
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

        static TestEnv() {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.CreateDirectory(Root);
            var ready = new ManualResetEvent(false);
            Control created = null;
            var thread = new Thread(() => {
                created = new Control();
                created.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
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

        /// <summary>Waits for a MessageBox, answers it and returns its text.</summary>
        public static string AnswerMessageBox(DialogResult answer, int ms = 10000) {
            Form box = null;
            Assert.True(WaitUntil(() => (box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null, ms), "no message box");
            return Ui(() => {
                string text = string.Join("\n", box.Controls.Cast<Control>().Select(c => c.Text).Where(t => !string.IsNullOrEmpty(t)));
                box.DialogResult = answer;
                return box.Text + "\n" + text;
            });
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
