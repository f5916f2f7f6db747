/*
 * Drives the whole App through its start commands, tray menu, capture overlay, library, settings
 * and hotkeys, plus the parsing and naming helpers. Each test starts its own App through Start,
 * which writes a fresh config with an unusual hotkey, and closes it in a finally block. Forms are
 * steered by calling their private handlers (OnMouseDown, ProcessCmdKey, HotkeyKeyDown, WndProc)
 * through reflection on the UI thread via Call, so a renamed handler or field breaks a test, not
 * the app. Whether a hotkey is in use is checked from outside with Held, which tries to register
 * it for a foreign window handle.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Cappy.Tests {
    public class AppTests {
        /// <summary>
        /// Covers public and non-public, instance and static members, so Get and Call reach private
        /// fields and handlers and the static EditPath.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        static readonly IntPtr Other = new IntPtr(0x7e57);   // another program's window

        /// <summary>
        /// A name that is not found gives null from GetField and a NullReferenceException here.
        /// </summary>
        static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }

        /// <summary>
        /// Runs the member through TestEnv.Ui and returns Invoke's result; an exception thrown
        /// inside the member arrives wrapped in a TargetInvocationException.
        /// </summary>
        static object Call(object o, string name, params object[] args) {
            return TestEnv.Ui(() => o.GetType().GetMethod(name, Any).Invoke(o, args));
        }

        // A hotkey of its own, so an App another test left running cannot hold it.
        static App Start(string command, Action<AppConfig> change = null) {
            // change runs after the hotkey is set, so a test that passes its own hotkey replaces
            // Ctrl+Shift+Alt+F12.
            TestEnv.FreshConfig(c => { c.hotkey = "Ctrl+Shift+Alt+F12"; if (change != null) change(c); });
            return TestEnv.Ui(() => new App(command));
        }

        /// <summary>
        /// Asserts first that the string parses, so a malformed hotkey fails here instead of
        /// reading as free. Registration under id 9 for the Other handle is tried; a refusal is
        /// taken to mean some program holds the key, and a success is undone at once so the probe
        /// leaves nothing behind.
        /// </summary>
        static bool Held(string hotkey) {
            uint mods;
            Keys key;
            Assert.True(AppConfig.TryParseHotkey(hotkey, out mods, out key));
            if (!Native.RegisterHotKey(Other, 9, mods, (uint)key)) return true;
            Native.UnregisterHotKey(Other, 9);
            return false;
        }

        static void Mouse(Overlay o, string name, MouseButtons button, int x, int y) { Call(o, name, new MouseEventArgs(button, 1, x, y, 0)); }

        /// <summary>
        /// The move goes to the midpoint, so the overlay sees a press, a drag and a release at the
        /// given end point.
        /// </summary>
        static void Drag(Overlay o, int x1, int y1, int x2, int y2) {
            Mouse(o, "OnMouseDown", MouseButtons.Left, x1, y1);
            Mouse(o, "OnMouseMove", MouseButtons.Left, (x1 + x2) / 2, (y1 + y2) / 2);
            Mouse(o, "OnMouseUp", MouseButtons.Left, x2, y2);
        }

        static void Esc(Form f) { Call(f, "OnKeyDown", new KeyEventArgs(Keys.Escape)); }

        /// <summary>
        /// ProcessCmdKey is called with an empty Message, so only its keys argument matters; F5,
        /// Ctrl+A, Ctrl+C and Delete in the library go through here.
        /// </summary>
        static void Key(Form f, Keys keys) { Call(f, "ProcessCmdKey", new Message(), keys); }

        /// <summary>
        /// Calls the hotkey box's KeyDown handler directly with a null sender, as if the keys were
        /// pressed in it.
        /// </summary>
        static void RecordHotkey(SettingsForm f, Keys keys) { Call(f, "HotkeyKeyDown", null, new KeyEventArgs(keys)); }

        [Fact]
        public async Task StartOpensTheWindowOfItsMode() {
            // The welcome command opens the library and shows a balloon naming the configured
            // hotkey.
            App app = Start("welcome");
            try {
                TestEnv.WaitForForm<LibraryForm>();
                Assert.StartsWith("Cappy へようこそ\nインストールしました。Ctrl+Shift+Alt+F12 で", TestEnv.Balloon(app));
            } finally { TestEnv.Close(app); }

            app = Start("tray");
            try {
                // A second --tray launch hands "tray" over, and that stays silent too.
                Call(app, "RunCommand", "tray");
                // The expected result is a timeout: no Cappy form may open within 1000 ms, so this
                // step always costs a full second.
                Assert.False(TestEnv.WaitUntil(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Namespace == "Cappy"), 1000));
                Assert.Null(TestEnv.Balloon(app));
                // What a second launch hands over: --capture, then --exit.
                await TestEnv.Modal<Overlay>(() => Call(app, "RunCommand", "capture"), Esc);
                Call(app, "RunCommand", "exit");
                // After the exit command the hotkey can be registered again, so the app released
                // it.
                Assert.False(Held("Ctrl+Shift+Alt+F12"));
            } finally { TestEnv.Close(app); }

            await TestEnv.Modal<SettingsForm>(() => app = Start("settings"));
            TestEnv.Close(app);

            // The editor is Pro: a free account gets the prompt (EditorTests open it for a Pro one).
            await TestEnv.Modal<UpgradeForm>(() => app = Start("edit:" + Path.Combine(TestEnv.Root, "a.png")));
            TestEnv.Close(app);
        }

        [Fact]
        public async Task HotkeyRegisteredStartsCaptureAndWarnsWhenBadOrTaken() {
            // Ctrl+Alt+F9 replaces the test hotkey, and Held confirms the app registered it at
            // start.
            App app = Start("tray", c => c.hotkey = "Ctrl+Alt+F9");
            try {
                Assert.True(Held("Ctrl+Alt+F9"));
                var window = Get<MessageWindow>(app, "messages");
                // A WM_HOTKEY with wParam 1 sent to the app's message window opens the capture
                // overlay, which Esc then closes.
                await TestEnv.Modal<Overlay>(() => Call(window, "WndProc", Message.Create(window.Handle, Native.WM_HOTKEY, (IntPtr)1, IntPtr.Zero)), Esc);
            } finally { TestEnv.Close(app); }

            app = Start("tray", c => c.hotkey = "Shift+Ctrl+1");
            // Shift+Ctrl+1 is among the strings TryParseHotkey refuses (see the list at the end),
            // so the app shows the bad-hotkey balloon instead of registering it.
            try { Assert.StartsWith("Cappy\nホットキーの設定が不正です: Shift+Ctrl+1\n", TestEnv.Balloon(app)); } finally { TestEnv.Close(app); }

            // Modifier mask 2|1 is Ctrl+Alt, matching the masks checked below (Control 2, Alt 1),
            // so F10 is taken before the app asks for Ctrl+Alt+F10.
            Assert.True(Native.RegisterHotKey(Other, 1, 2 | 1, (uint)Keys.F10));
            try {
                app = Start("tray", c => c.hotkey = "Ctrl+Alt+F10");
                try { Assert.StartsWith("Cappy\nCtrl+Alt+F10 は他のアプリが使用中です。\n", TestEnv.Balloon(app)); } finally { TestEnv.Close(app); }
            } finally { Native.UnregisterHotKey(Other, 1); }
        }

        [Fact]
        public async Task CaptureSavesOnlyADragAndCopiesAsConfigured() {
            App app = Start("tray");
            try {
                Func<string[]> files = () => Directory.GetFiles(app.Config.SaveDirectory);
                // Under 3x3 the overlay stays; Esc or a right click cancels.
                await TestEnv.Modal<Overlay>(() => app.StartCapture(false), o => {
                    // 5,5 to 6,6 would give 2×2, below the 3×3 minimum, so the overlay must still
                    // be open afterwards.
                    Drag(o, 5, 5, 6, 6);
                    Assert.False(TestEnv.Ui(() => o.IsDisposed));
                    Esc(o);
                });
                await TestEnv.Modal<Overlay>(() => app.StartCapture(false), o => Mouse(o, "OnMouseDown", MouseButtons.Right, 5, 5));
                Assert.Empty(files());

                // Both end pixels are included: 49−10+1 = 40 wide and 44−20+1 = 25 high, the 40×25
                // asserted below.
                await TestEnv.Modal<Overlay>(() => app.StartCapture(false), o => Drag(o, 10, 20, 49, 44));
                string file = Assert.Single(files()), name = Path.GetFileName(file);
                // ParseExact throws on any other name, so this line is the assertion on the
                // timestamp file name.
                DateTime.ParseExact(name, "yyyyMMdd-HHmmss-fff'.png'", CultureInfo.InvariantCulture);
                using (var saved = App.LoadBitmap(file)) Assert.Equal(new Size(40, 25), saved.Size);
                Assert.Equal("保存しました（クリックで編集）\n画像をコピーしました\n" + name, TestEnv.Balloon(app));
                // What another program gets when it pastes.
                Assert.Equal(new Size(40, 25), TestEnv.ClipboardImage().Size);

                // Each capture reads the config on disk.
                TestEnv.FreshConfig(c => { c.saveDir = app.Config.saveDir; c.copy = "path"; });
                // Dragging backwards from 7,7 to 5,5 still gives 3×3 (7−5+1), the smallest size
                // that is kept.
                await TestEnv.Modal<Overlay>(() => app.StartCapture(false), o => Drag(o, 7, 7, 5, 5));
                // Single throws unless exactly one file besides the first capture exists.
                file = files().Single(f => f != file);
                using (var saved = App.LoadBitmap(file)) Assert.Equal(new Size(3, 3), saved.Size);
                Assert.Equal(file, TestEnv.Ui(() => Clipboard.GetText()));
            } finally { TestEnv.Close(app); }
        }

        [Fact]
        public async Task LibraryListsNewestFirstAndCopiesRevealsAndDeletes() {
            App app = Start("show");
            try {
                LibraryForm library = TestEnv.WaitForForm<LibraryForm>();
                var list = Get<ListView>(library, "list");
                var empty = Get<Label>(library, "emptyLabel");
                var count = Get<ToolStripLabel>(library, "countLabel");
                Assert.StartsWith("まだキャプチャがありません", TestEnv.Ui(() => empty.Visible ? empty.Text : ""));

                string dir = app.Config.SaveDirectory;
                // Widths 10, 11, 12 and write times 10, 9 and 8 minutes ago, so b.png is newest
                // and a.png is 11×10; the expected order b, a, c follows write time, not name.
                var paths = new[] { "c.png", "a.png", "b.png" }.Select(n => Path.Combine(dir, n)).ToArray();
                for (int i = 0; i < paths.Length; i++) {
                    using (var bmp = new Bitmap(10 + i, 10)) bmp.Save(paths[i]);
                    File.SetLastWriteTime(paths[i], DateTime.Now.AddMinutes(i - 10));
                }
                Key(library, Keys.F5);
                Func<string[]> listed = () => TestEnv.Ui(() => list.Items.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray());
                // paths.Reverse() is b, a, c, newest first.
                Assert.Equal(paths.Reverse(), listed());
                Assert.Equal("3 枚", count.Text);
                Assert.False(TestEnv.Ui(() => empty.Visible));

                Func<string[]> copied = () => TestEnv.Ui(() => Clipboard.GetFileDropList().Cast<string>().ToArray());
                // With several images selected Ctrl+C copies only the file list; no bitmap goes on
                // the clipboard.
                Key(library, Keys.Control | Keys.A);
                Key(library, Keys.Control | Keys.C);
                Assert.Equal(paths.Reverse(), copied());
                Assert.Null(TestEnv.ClipboardImage());
                TestEnv.Ui(() => { foreach (ListViewItem i in list.Items) i.Selected = (string)i.Tag == paths[1]; });
                Key(library, Keys.Control | Keys.C);
                Assert.Equal(new[] { paths[1] }, copied());
                // With one image selected the bitmap is copied as well; 11×10 is a.png.
                Assert.Equal(new Size(11, 10), TestEnv.ClipboardImage().Size);

                // Explorer launches are read from this log; a selection is opened with a /select,
                // argument.
                var shown = TestEnv.ExplorerLog();
                Call(library, "RevealSelected");
                Assert.True(TestEnv.WaitUntil(() => shown().Contains("/select," + paths[1])));

                // Delete blocks on a confirmation box, so it runs through UiAsync while this
                // thread answers it.
                Task delete = TestEnv.UiAsync(() => Key(library, Keys.Delete));
                Assert.Contains("1 枚の画像をごみ箱に移動しますか？", TestEnv.AnswerMessageBox(DialogResult.No));
                await delete;
                // Answering No leaves the file and the list as they were.
                Assert.True(File.Exists(paths[1]));
                delete = TestEnv.UiAsync(() => Key(library, Keys.Delete));
                TestEnv.AnswerMessageBox(DialogResult.Yes);
                await delete;
                Assert.False(File.Exists(paths[1]));
                // Yes removes a.png, leaving b then c, and the count label follows.
                Assert.Equal(new[] { paths[2], paths[0] }, listed());
                Assert.Equal("2 枚", count.Text);

                // Nothing selected: the folder itself.
                Call(library, "RevealSelected");
                Assert.True(TestEnv.WaitUntil(() => shown().Contains(dir)));
            } finally { TestEnv.Close(app); }
        }

        [Fact]
        public async Task SettingsSavedAppliedAndHotkeyKeptWhenTaken() {
            App app = Start("tray", c => c.hotkey = "Ctrl+Alt+F9");
            try {
                // A new GUID folder that does not exist yet; saving settings must create it.
                string dir = Path.Combine(TestEnv.Root, Guid.NewGuid().ToString("N"), "shots");
                Task open = TestEnv.UiAsync(() => app.OpenSettings());
                SettingsForm form = TestEnv.WaitForForm<SettingsForm>();
                // A free account is refused the Pro options: the prompt, and the choice undone (saved below).
                foreach (string pro in new[] { "serverRadio", "editCheck" })
                    await TestEnv.Modal<UpgradeForm>(() => Call(Get<ButtonBase>(form, pro), "OnClick", EventArgs.Empty));
                // The values set here are checked field by field below, in the same order.
                TestEnv.Ui(() => {
                    Get<TextBox>(form, "dirBox").Text = dir;
                    Get<ComboBox>(form, "copyCombo").SelectedIndex = 1;
                    Get<CheckBox>(form, "notifyCheck").Checked = false;
                    Get<CheckBox>(form, "shutterCheck").Checked = false;
                    Get<CheckBox>(form, "openBrowserCheck").Checked = true;
                    Get<CheckBox>(form, "keepLocalCheck").Checked = true;
                    RecordHotkey(form, Keys.Control | Keys.Shift | Keys.F8);
                    form.AcceptButton.PerformClick();
                });
                await open;
                var c = AppConfig.Load();
                // copyCombo index 1 is stored as "path"; mode stays local and editAfterCapture
                // false because both Pro choices were refused above.
                Assert.Equal(new object[] { "local", dir, "path", false, false, false, "Ctrl+Shift+F8", true, true },
                    new object[] { c.mode, c.saveDir, c.copy, c.editAfterCapture, c.notify, c.shutterSound, c.hotkey, c.openBrowser, c.keepLocalCopy });
                Assert.True(Directory.Exists(dir));
                Assert.True(Held("Ctrl+Shift+F8"));
                // The saved hotkey is registered and the old one released in the same step.
                Assert.False(Held("Ctrl+Alt+F9"));

                // Ctrl+Alt+F7 is taken first, so the change fails, the box names the hotkey kept,
                // and config keeps Ctrl+Shift+F8.
                Assert.True(Native.RegisterHotKey(Other, 1, 2 | 1, (uint)Keys.F7));
                try {
                    await TestEnv.Modal<SettingsForm>(() => app.OpenSettings(), f => {
                        TestEnv.Ui(() => { RecordHotkey(f, Keys.Control | Keys.Alt | Keys.F7); f.AcceptButton.PerformClick(); });
                        Assert.EndsWith("Ctrl+Alt+F7 は他のアプリが使用中です。\nホットキーは Ctrl+Shift+F8 のままにします。", TestEnv.AnswerMessageBox(DialogResult.OK));
                    });
                } finally { Native.UnregisterHotKey(Other, 1); }
                Assert.Equal("Ctrl+Shift+F8", AppConfig.Load().hotkey);
                Assert.True(Held("Ctrl+Shift+F8"));
            } finally { TestEnv.Close(app); }
        }

        [Fact]
        public async Task TrayMenuActsAndSwapsLoginForAccountItems() {
            using (var server = TestEnv.StartServer()) {
                App app = Start("tray", c => c.server = server.Url);
                try {
                    var menu = Get<NotifyIcon>(app, "tray").ContextMenuStrip;
                    // Hidden items and separators are skipped, so indexes here count only visible
                    // entries; index 3 is the slot that shows login or the account.
                    Func<string[]> items = () => TestEnv.Ui(() => menu.Items.Cast<ToolStripItem>().Where(i => i.Available && !(i is ToolStripSeparator)).Select(i => i.Text).ToArray());
                    Action<string> click = text => TestEnv.Ui(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick());
                    Assert.Equal(new[] { "キャプチャ", "ライブラリを開く", "保存フォルダを開く", "ログイン...", "新規登録（無料）...", "キャプチャ後に編集する（Pro）", "設定...", "更新を確認...", "終了" }, items());

                    await TestEnv.Modal<Overlay>(() => click("キャプチャ"), Esc);
                    click("ライブラリを開く");
                    TestEnv.WaitForForm<LibraryForm>();
                    // A free account clicking the Pro edit item gets the upgrade prompt, and
                    // editAfterCapture stays false on disk.
                    await TestEnv.Modal<UpgradeForm>(() => click("キャプチャ後に編集する（Pro）"));
                    Assert.False(AppConfig.Load().editAfterCapture);
                    await TestEnv.Modal<SettingsForm>(() => click("設定..."));
                    await TestEnv.Modal<LoginForm>(() => click("新規登録（無料）..."), login => TestEnv.Ui(() => {
                        Get<TextBox>(login, "emailBox").Text = "tray@example.com";
                        Get<TextBox>(login, "passwordBox").Text = "password1";
                        Get<Button>(login, "okButton").PerformClick();
                    }));
                    // After sign-up the login item becomes the email followed by Detail in
                    // full-width brackets, and the two account items replace login and sign-up.
                    Assert.True(TestEnv.WaitUntil(() => items()[3] == "tray@example.com（Freeプラン（ローカル保存のみ））"));
                    Assert.Equal(new[] { "マイページを開く", "ログアウト" }, items().Skip(4).Take(2));
                    // Logging out puts the login and sign-up items back at the same place.
                    click("ログアウト");
                    Assert.Equal(new[] { "ログイン...", "新規登録（無料）..." }, items().Skip(3).Take(2));

                    var shown = TestEnv.ExplorerLog();
                    click("保存フォルダを開く");
                    Assert.True(TestEnv.WaitUntil(() => shown().Contains(app.Config.SaveDirectory)));
                    click("終了");
                    Assert.False(Held("Ctrl+Shift+Alt+F12"));
                } finally { TestEnv.Close(app); }
            }
        }

        [Fact]
        public void HotkeyParsesExactlyWhatSettingsRecords() {
            var config = new AppConfig();
            TestEnv.Ui(() => {
                using (var form = new SettingsForm(config, new Account(() => config))) {
                    var box = Get<TextBox>(form, "hotkeyBox");
                    // Each modifier is paired with the mask TryParseHotkey must return: Control 2,
                    // Alt 1, Shift 4, all three 2|1|4 = 7. Every key code from 1 to 254 is
                    // recorded with it, and whatever text the box shows must parse back to the
                    // same mask and key.
                    foreach (var mods in new[] { Tuple.Create(Keys.Control, 2u), Tuple.Create(Keys.Alt, 1u), Tuple.Create(Keys.Shift, 4u), Tuple.Create(Keys.Control | Keys.Shift | Keys.Alt, 7u) })
                        for (Keys key = (Keys)1; key < (Keys)255; key++) {
                            box.Text = "";
                            RecordHotkey(form, mods.Item1 | key);
                            if (box.Text == "") continue;   // a modifier alone records nothing
                            uint parsedMods;
                            Keys parsed;
                            Assert.True(AppConfig.TryParseHotkey(box.Text, out parsedMods, out parsed), box.Text);
                            Assert.Equal(Tuple.Create(mods.Item2, key), Tuple.Create(parsedMods, parsed));
                        }
                }
            });
            // Each must be refused: no key or no modifier, modifiers out of order, a digit written
            // as D1, an unknown name, modifiers with no key, and a numeric key code.
            foreach (string bad in new[] { null, "", "1", "Shift+Ctrl+1", "Ctrl+D1", "Ctrl+Nope", "Ctrl+Shift", "Ctrl+65" }) {
                uint mods;
                Keys key;
                Assert.False(AppConfig.TryParseHotkey(bad, out mods, out key), bad);
            }
        }

        [Fact]
        public void ConfigFallsBackToDefaultsAndRoundTrips() {
            TestEnv.FreshConfig();
            var json = new JavaScriptSerializer();
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cappy", "config.json");
            // Defaults are compared as serialized JSON, so every serialized field must match a new
            // AppConfig.
            string defaults = json.Serialize(new AppConfig());
            File.Delete(file);
            Assert.Equal(defaults, json.Serialize(AppConfig.Load()));
            // Not JSON, no object, a value of the wrong type.
            foreach (string broken in new[] { "<config/>", "null", "{\"notify\":\"maybe\"}" }) {
                File.WriteAllText(file, broken);
                Assert.Equal(defaults, json.Serialize(AppConfig.Load()));
            }
            // Every setting gets a non-default value and a token is set, so a field that Save
            // drops or Load misreads shows up in the JSON comparison below.
            var config = new AppConfig {
                mode = "server", saveDir = TestEnv.Root, copy = "none", editAfterCapture = true, notify = false, shutterSound = false, hotkey = "Alt+F5",
                server = "http://127.0.0.1:1", accountEmail = "r@example.com", accountPlan = "free", openBrowser = true, keepLocalCopy = true,
            };
            config.SetToken("t0k3n");
            config.Save();
            Assert.Equal(json.Serialize(config), json.Serialize(AppConfig.Load()));
        }

        [Fact]
        public void EditPathNumbersFromTheUneditedName() {
            string dir = Path.Combine(TestEnv.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // EditPath is private and static, so it is invoked with a null target; only the file
            // name of its result is compared.
            Func<string, string> edit = name => Path.GetFileName((string)typeof(App).GetMethod("EditPath", Any).Invoke(null, new object[] { Path.Combine(dir, name) }));
            Assert.Equal("shot-edit.png", edit("shot.png"));
            File.WriteAllText(Path.Combine(dir, "shot-edit.png"), "");
            // shot-edit.png now exists, so numbering starts at 2.
            Assert.Equal("shot-edit2.png", edit("shot.png"));
            File.WriteAllText(Path.Combine(dir, "shot-edit2.png"), "");
            // An edited name is numbered from its unedited base: shot-edit.png and shot-edit2.png
            // both map to shot, and with -edit and -edit2 taken the next is shot-edit3.png.
            Assert.Equal("shot-edit3.png", edit("shot-edit.png"));
            Assert.Equal("shot-edit3.png", edit("shot-edit2.png"));
            // The result is always .png, whatever the source extension, and a name that only
            // contains "-edit" inside a longer word keeps it.
            Assert.Equal("photo-edit.png", edit("photo.jpg"));
            Assert.Equal("my-editor-edit.png", edit("my-editor.png"));
        }
    }
}
