/*
 * Runs a screenshot tool that lives in the notification area. The constructor builds the tray
 * menu, registers the global hotkey through a message window and schedules update checks. Requests
 * to capture come from the hotkey, the menu or a command string, and all go through StartCapture
 * and Capture. Capture lets the user select a region, then either opens an Editor or hands the
 * bitmap to Output, which saves and copies it locally or uploads it. A failed upload goes to
 * UploadFailed, which still keeps the image. All balloons share the single balloonClick slot, so
 * the latest Balloon call decides what a click does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Image = System.Drawing.Image;
using Encoder = System.Drawing.Imaging.Encoder;

namespace Cappy {
internal class App : ApplicationContext {
    private AppConfig config;
    public AppConfig Config { get { return this.config; } }
    private readonly Account account;
    public Account Account { get { return this.account; } }
    private readonly NotifyIcon tray;
    private readonly MessageWindow messages;
    /// <summary>
    /// Hidden control whose handle is created in the constructor. It is used there to read the
    /// screen DPI and is disposed in ExitThreadCore.
    /// </summary>
    private readonly Control invoker;
    private LibraryForm library;
    private SettingsForm settings;
    private readonly ToolStripMenuItem editAfterItem;
    private readonly ToolStripMenuItem captureItem;
    private readonly ToolStripItem[] loggedOutItems;
    private readonly ToolStripItem[] loggedInItems;
    private readonly ToolStripMenuItem accountItem;
    /// <summary>
    /// Blocks a second capture while one is running. Capture sets it and clears it in its finally
    /// block.
    /// </summary>
    private bool capturing;
    /// <summary>
    /// Makes the "running in the tray" hint appear only the first time the library window closes in
    /// a run.
    /// </summary>
    private bool trayHintShown;
    /// <summary>
    /// Click handler for whichever balloon was shown last. Each Balloon call overwrites it, and a
    /// null argument clears it.
    /// </summary>
    private Action balloonClick;
    private System.Windows.Forms.Timer updateTimer;
    /// <summary>
    /// Stops a second download from starting while CheckForUpdates is downloading or launching an
    /// update.
    /// </summary>
    private bool updating;

    public App(string command) {
        this.config = AppConfig.Load();
        // Account reads the config through a lambda, so it sees the current field even after
        // ApplyConfig or Capture replace it.
        this.account = new Account(() => this.config);
        this.invoker = new Control();
        this.invoker.CreateControl();
        float dpi;
        // Turns DPI into a scale where 96 DPI is 1.0. At 144 DPI the scale is 1.5, so the 16 px
        // menu icons are rendered at 24 px.
        using (var g = this.invoker.CreateGraphics()) dpi = g.DpiX / 96f;
        Func<string, Image> icon = name => Icons.Render(name, Theme.Text, (int)(16 * dpi));
        var menu = new ContextMenuStrip {
            Renderer = new ThemedRenderer(),
            Font = Theme.UiFont(9.5f),
            ForeColor = Theme.Text,
            BackColor = Theme.Surface,
        };
        this.captureItem = new ToolStripMenuItem("キャプチャ", Icons.Render("capture", Theme.Accent, (int)(16 * dpi)), (s, e) => this.StartCapture(false));
        this.captureItem.ShortcutKeyDisplayString = this.config.hotkey;
        this.captureItem.Font = new Font(this.captureItem.Font, FontStyle.Bold);
        menu.Items.Add(this.captureItem);
        menu.Items.Add("ライブラリを開く", icon("copy"), (s, e) => this.ShowLibrary(null));
        menu.Items.Add("保存フォルダを開く", icon("folder"), (s, e) => Process.Start("explorer.exe", "\"" + this.config.SaveDirectory + "\""));
        menu.Items.Add(new ToolStripSeparator());
        // ログイン前の項目（ログイン / 新規登録）とログイン後の項目を切り替える
        this.accountItem = new ToolStripMenuItem(string.Empty, icon("user")) { Enabled = false };
        // Both item groups are always in the menu. UpdateAccountMenu only switches which group is
        // visible.
        this.loggedOutItems = new ToolStripItem[] {
            new ToolStripMenuItem("ログイン...", icon("user"), (s, e) => account.ShowLogin(null, false, true)),
            new ToolStripMenuItem("新規登録（無料）...", null, (s, e) => account.ShowLogin(null, true, true)),
        };
        this.loggedInItems = new ToolStripItem[] {
            this.accountItem,
            new ToolStripMenuItem("マイページを開く", null, (s, e) => this.OpenUrl("/dashboard")),
            new ToolStripMenuItem("ログアウト", null, (s, e) => account.Logout()),
        };
        menu.Items.AddRange(this.loggedOutItems);
        menu.Items.AddRange(this.loggedInItems);
        menu.Items.Add(new ToolStripSeparator());
        this.editAfterItem = new ToolStripMenuItem("キャプチャ後に編集する", null, (s, e) => this.ToggleEditAfterCapture());
        this.editAfterItem.Checked = config.editAfterCapture;
        menu.Items.Add(this.editAfterItem);
        menu.Items.Add("設定...", icon("settings"), (s, e) => this.OpenSettings());
        menu.Items.Add("更新を確認...", icon("refresh"), (s, e) => this.CheckForUpdates(true, false));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("終了", icon("close"), (s, e) => this.ExitThread());
        this.tray = new NotifyIcon();
        tray.Icon = AppIcon.Small();
        tray.Text = "Cappy (" + this.config.hotkey + ")";
        tray.ContextMenuStrip = menu;
        // Subscribes before Refresh so that any state Refresh reports reaches the menu. The direct
        // call that follows sets the starting visibility.
        account.Changed += UpdateAccountMenu;
        UpdateAccountMenu();
        account.Refresh();
        tray.Visible = true;
        tray.DoubleClick += (s, e) => this.ShowLibrary(null);
        tray.BalloonTipClicked += (s, e) => { if (this.balloonClick != null) this.balloonClick(); };
        this.messages = new MessageWindow();
        this.messages.HotkeyPressed += () => this.StartCapture(false);
        this.messages.CommandReceived += this.RunCommand;
        // A hotkey that can't be parsed or registered is not fatal. The user is told in a balloon
        // and the app keeps running.
        string hotkeyError = this.RegisterHotkey(this.config.hotkey);
        if (hotkeyError != null) this.Balloon(hotkeyError + "\nトレイメニューの「設定...」で変更してください。", ToolTipIcon.Warning);
        // "tray" means start silently. Every other command, including "capture" or "edit:...",
        // runs immediately.
        if (command != "tray") this.RunCommand(command);
        Updater.CleanupOldDownloads();
        if (Updater.Supported) {
            // Runs once, 4000 ms after start, because the timer disposes itself on its first tick.
            // It is the only caller that passes startup=true, which is the only path that can
            // install without asking.
            var startupCheck = new System.Windows.Forms.Timer { Interval = 4000 };
            startupCheck.Tick += (s, e) => { startupCheck.Dispose(); this.CheckForUpdates(false, true); };
            startupCheck.Start();
            // 12 × 60 × 60 × 1000 = 43,200,000 ms, so a background check runs every 12 hours with
            // manual=false and startup=false.
            this.updateTimer = new System.Windows.Forms.Timer { Interval = 12 * 60 * 60 * 1000 };
            this.updateTimer.Tick += (s, e) => this.CheckForUpdates(false, false);
            this.updateTimer.Start();
        }
    }

    /// <summary>
    /// Looks through every open form for an Editor. Installing an update closes such windows.
    /// </summary>
    private static bool EditorOpen() {
        foreach (Form f in Application.OpenForms) if (f is Editor) return true;
        return false;
    }

    /// <summary>
    /// Handles three cases. A manual check asks before installing. A periodic check only shows a
    /// balloon, and clicking it re-enters here with manual=true. The startup check installs
    /// silently unless an editor is open or this version was attempted recently. Errors from
    /// checking or downloading are caught here, and only a manual check reports them in a dialog.
    /// </summary>
    public async void CheckForUpdates(bool manual, bool startup) {
        // A check that arrives during a download returns silently, even when it is manual.
        if (this.updating || !Updater.Supported) {
            if (manual && !Updater.Supported) MessageBox.Show("開発版のため、自動更新は使えません。\n現在のバージョン: " + Updater.CurrentVersion, "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Updater.Release release;
        try { release = await Updater.CheckAsync(); }
        catch (Exception ex) {
            if (manual) MessageBox.Show("更新を確認できませんでした。\n" + ex.Message, "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (release == null) {
            if (manual) MessageBox.Show("最新版です（バージョン " + Updater.CurrentVersion + "）。", "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        bool editing = EditorOpen();
        if (manual) {
            DialogResult r = MessageBox.Show(
                "新しいバージョン " + release.Version + " があります（現在 " + Updater.CurrentVersion + "）。\n今すぐ更新しますか？" +
                (editing ? "\n\n※ 開いている編集画面は閉じられます。先に保存してください。" : ""),
                "Cappy の更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
        } else if (!startup || editing || Updater.RecentlyAttempted(release.Version)) {
            // 起動直後以外・編集中・最近試したバージョンでは、バルーンで知らせるだけにする（クリックすると更新を始める）
            this.Balloon("新しいバージョン " + release.Version + " があります。クリックすると更新します。", ToolTipIcon.Info, () => this.CheckForUpdates(true, false), "Cappy の更新");
            return;
        }
        // Set only once a release has been found and confirmed. The finally block clears it even
        // when DownloadAsync or Launch throws.
        this.updating = true;
        try {
            if (manual) this.Balloon("バージョン " + release.Version + " をダウンロードしています…", ToolTipIcon.None, null, "Cappy");
            string path = await Updater.DownloadAsync(release);
            Updater.Launch(path, release.Version);
        } catch (Exception ex) {
            if (manual) MessageBox.Show("更新に失敗しました。\n" + ex.Message, "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else this.Balloon("自動更新に失敗しました。トレイメニューの「更新を確認...」からやり直せます。", ToolTipIcon.Warning, null, "Cappy");
        } finally {
            this.updating = false;
        }
    }

    /// <summary>
    /// Gets commands from the constructor argument and from MessageWindow.CommandReceived. For
    /// "edit:" the five-character prefix is cut off, so "edit:C:\x.png" opens "C:\x.png". Any other
    /// text except "tray" opens the library.
    /// </summary>
    private void RunCommand(string command) {
        if (command == "capture") this.StartCapture(false);
        else if (command == "exit") this.ExitThread();
        else if (command == "settings") this.OpenSettings();
        else if (command == "welcome") {
            this.ShowLibrary(null);
            this.Balloon("インストールしました。" + this.config.hotkey + " で範囲を選んで撮影できます。", ToolTipIcon.Info, null, "Cappy へようこそ");
        } else if (command == "updated") {
            this.ShowLibrary(null);
            this.Balloon("バージョン " + Updater.CurrentVersion + " に更新しました。", ToolTipIcon.Info, null, "Cappy");
        } else if (command.StartsWith("edit:")) this.OpenEditor(command.Substring(5));
        else if (command != "tray") this.ShowLibrary(null);
    }

    /// <summary>失敗理由を返す。成功時は null</summary>
    private string RegisterHotkey(string hotkey) {
        // Keeps the two kinds of failure apart: text that doesn't parse, and a key combination the
        // message window could not register.
        uint modifiers;
        Keys key;
        if (!AppConfig.TryParseHotkey(hotkey, out modifiers, out key)) return "ホットキーの設定が不正です: " + hotkey;
        bool ok = messages.RegisterHotkey(modifiers, key);
        if (!ok) return hotkey + " は他のアプリが使用中です。";
        return null;
    }

    /// <summary>
    /// The edit-after-capture item is checked only when the config flag is set and the account is
    /// Pro. For other accounts its label gets a "(Pro)" suffix. The account line shows the email,
    /// with Detail in parentheses when it is non-null.
    /// </summary>
    private void UpdateAccountMenu() {
        bool loggedIn = account.LoggedIn;
        foreach (ToolStripItem item in loggedOutItems) item.Visible = !loggedIn;
        foreach (ToolStripItem item in loggedInItems) item.Visible = loggedIn;
        editAfterItem.Text = "キャプチャ後に編集する" + (account.IsPro ? "" : "（Pro）");
        editAfterItem.Checked = config.editAfterCapture && account.IsPro;
        accountItem.Text = account.Email + (account.Detail != null ? "（" + account.Detail + "）" : "");
    }

    /// <summary>
    /// Account.Url builds the address from the path. Any failure to start the browser is ignored.
    /// </summary>
    private void OpenUrl(string path) {
        try { Process.Start(this.account.Url(path)); }
        catch (Exception) { }
    }

    /// <summary>
    /// Launches only absolute http or https URLs. Null, relative or other-scheme values are ignored
    /// silently.
    /// </summary>
    private static void OpenWebUrl(string url) {
        Uri uri;
        if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) Process.Start(url);
    }

    /// <summary>
    /// While the dialog is open the field holds it, so a second request only brings that dialog to
    /// the front. The using block disposes it, and the field is reset once ShowDialog returns.
    /// </summary>
    public void OpenSettings() {
        if (settings != null && !settings.IsDisposed) { settings.Activate(); return; }
        using (settings = new SettingsForm(this.config, this.account)) {
            settings.CheckForUpdates = () => CheckForUpdates(true, false);
            if (settings.ShowDialog() == DialogResult.OK) this.ApplyConfig(settings.Result);
        }
        settings = null;
    }

    /// <summary>
    /// If the new hotkey fails, the old one is registered again and written back into next. The
    /// saved config therefore keeps a working hotkey. A failed Save is reported, but the new config
    /// still applies in memory.
    /// </summary>
    private void ApplyConfig(AppConfig next) {
        if (next.hotkey != this.config.hotkey) {
            string hotkeyError = this.RegisterHotkey(next.hotkey);
            if (hotkeyError != null) {
                this.RegisterHotkey(this.config.hotkey);
                MessageBox.Show(hotkeyError + "\nホットキーは " + this.config.hotkey + " のままにします。", "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                next.hotkey = this.config.hotkey;
            }
        }
        this.config = next;
        try { this.config.Save(); }
        catch (Exception ex) { MessageBox.Show("設定を保存できませんでした。\n" + ex.Message, "Cappy"); }
        this.captureItem.ShortcutKeyDisplayString = this.config.hotkey;
        // The edit-after-capture check follows the new config by the account menu's rule.
        this.UpdateAccountMenu();
        this.tray.Text = "Cappy (" + this.config.hotkey + ")";
        // Reloads the library with no selection so that it reflects the new settings.
        if (this.library != null && !this.library.IsDisposed) this.library.Reload(null);
    }

    /// <summary>
    /// Each call replaces balloonClick. A click on an older balloon still runs the newest handler.
    /// 5000 ms is the requested display time.
    /// </summary>
    private void Balloon(string text, ToolTipIcon icon, Action onClick = null, string title = "Cappy") {
        this.balloonClick = onClick;
        this.tray.ShowBalloonTip(5000, title, text, icon);
    }

    /// <summary>
    /// Gated by RequirePro. The menu check follows the config directly here. If saving fails, the
    /// change still holds for this run.
    /// </summary>
    private void ToggleEditAfterCapture() {
        if (!account.RequirePro(null, "編集")) return;
        config.editAfterCapture = !config.editAfterCapture;
        editAfterItem.Checked = config.editAfterCapture;
        try { config.Save(); }
        catch (Exception ex) { Balloon("設定を保存できませんでした: " + ex.Message, ToolTipIcon.Warning); }
    }

    /// <summary>
    /// Keeps at most one library window and creates it lazily. FormClosed clears the field, so the
    /// next call builds a new one. A minimized window is restored, brought to the front and
    /// reloaded with select, where null means no selection.
    /// </summary>
    public void ShowLibrary(string select) {
        if (library == null || library.IsDisposed) {
            library = new LibraryForm(this);
            library.FormClosed += (s, e) => {
                library = null;
                if (!trayHintShown) { trayHintShown = true; Balloon("タスクトレイで動作中です。" + config.hotkey + " でキャプチャできます。", ToolTipIcon.None); }
            };
            library.Show();
        }
        if (library.WindowState == FormWindowState.Minimized) library.WindowState = FormWindowState.Normal;
        library.Activate();
        library.Reload(select);
    }

    /// <summary>
    /// With hideLibrary, the library is hidden and the capture waits 250 ms so the window is gone
    /// before the screen is grabbed. Afterwards the window is shown again unless it was disposed in
    /// the meantime. Capture checks capturing again, since the timer path leaves a gap.
    /// </summary>
    public void StartCapture(bool hideLibrary) {
        if (capturing) return;
        if (hideLibrary && library != null && library.Visible) {
            LibraryForm lib = library;
            lib.Hide();
            var t = new System.Windows.Forms.Timer { Interval = 250 };
            t.Tick += (s, e) => {
                t.Dispose();
                this.Capture();
                if (!lib.IsDisposed) { lib.Show(); lib.Activate(); }
            };
            t.Start();
        } else {
            this.Capture();
        }
    }

    /// <summary>
    /// Reloads the config from disk on every capture and replaces the field. The screen is grabbed
    /// across the whole virtual screen. SelectRegion returns null on cancel, and the early return
    /// still runs the finally block. capturing is cleared as soon as the editor is shown, not when
    /// it closes.
    /// </summary>
    private void Capture() {
        if (this.capturing) return;
        this.capturing = true;
        try {
            config = AppConfig.Load();
            Rectangle bounds = Cappy.Capture.VirtualScreen();
            Bitmap shot;
            using (var screen = Cappy.Capture.Screen(bounds)) shot = Cappy.Capture.SelectRegion(screen, bounds);
            if (shot == null) return;
            if (config.shutterSound) Sound.PlayShutter();
            if (this.config.editAfterCapture && this.account.IsPro) {
                var editor = new Editor(shot, "新規キャプチャ");
                // Output always takes and disposes the bitmap it is given. An unedited save writes
                // result to the new timestamp path. An edited save first writes the untouched shot
                // there, when files are kept locally, and writes the edit to the matching "-edit"
                // path.
                editor.Saved += (result, edited) => {
                    string newPath = this.NewCapturePath();
                    if (!edited) { this.Output(result, newPath); return; }
                    if (this.SavesLocally) {
                        try { shot.Save(newPath, ImageFormat.Png); }
                        catch (Exception ex) { MessageBox.Show("元画像の保存に失敗しました。\n" + ex.Message, "Cappy"); }
                    }
                    this.Output(result, EditPath(newPath));
                };
                // The original shot stays alive while the editor is open, because the Saved
                // handler may still write it.
                editor.FormClosed += (s, e) => shot.Dispose();
                editor.Show();
            } else {
                this.Output(shot, this.NewCapturePath());
            }
        } catch (Exception ex) {
            MessageBox.Show("キャプチャに失敗しました。\n" + ex.Message, "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally {
            this.capturing = false;
        }
    }

    /// <summary>
    /// Requires Pro. The loaded bitmap is disposed right after the Editor is built from it. An
    /// edited result goes to a new "-edit" file. An unedited one is only copied to the clipboard
    /// according to config.copy and then disposed, with no file written.
    /// </summary>
    public void OpenEditor(string path) {
        if (!account.RequirePro(null, "編集")) return;
        Bitmap img;
        try { img = LoadBitmap(path); }
        catch (Exception ex) { MessageBox.Show("画像を開けませんでした。\n" + ex.Message, "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        var editor = new Editor(img, Path.GetFileName(path));
        img.Dispose();
        editor.Saved += (result, edited) => {
            if (edited) { this.Output(result, EditPath(path)); return; }
            if (this.config.copy == "image") SetClipboard(result);
            else if (this.config.copy == "path") SetClipboard(path);
            result.Dispose();
        };
        editor.Show();
    }

    /// <summary>
    /// Names files by local time down to milliseconds, in the form yyyyMMdd-HHmmss-fff.png, inside
    /// SaveDirectory.
    /// </summary>
    private string NewCapturePath() { return Path.Combine(this.config.SaveDirectory, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png"); }

    /// <summary>
    /// Strips a trailing "-edit" plus optional digits, so repeated edits don't pile up suffixes.
    /// "shot-edit2.png" gives the stem "shot", then "shot-edit.png", "shot-edit2.png" and so on are
    /// tried, and the first one that doesn't exist is returned. The extension is always .png.
    /// </summary>
    private static string EditPath(string original) {
        string dir = Path.GetDirectoryName(original), stem = System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(original), "-edit\\d*$", "");
        for (int i = 1; ; i++) {
            string candidate = Path.Combine(dir, stem + "-edit" + (i == 1 ? "" : i.ToString()) + ".png");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// new Bitmap(img) copies the pixels, so the stream and the decoded image can be disposed. The
    /// caller owns the result.
    /// </summary>
    public static Bitmap LoadBitmap(string path) {
        // Bitmap(path) はファイルをロックしたままにするので、メモリに読み込んでから複製する
        using (var stream = new MemoryStream(File.ReadAllBytes(path)))
        using (var img = Image.FromStream(stream)) return new Bitmap(img);
    }

    /// <summary>
    /// True unless the image goes to the server without a local copy. Uploads needs both server
    /// mode and a Pro account.
    /// </summary>
    private bool SavesLocally { get { return !this.Uploads || this.config.keepLocalCopy; } }
    public bool Uploads { get { return this.config.mode == "server" && this.account.IsPro; } }

    /// <summary>
    /// Takes ownership of img and disposes it in finally. In upload mode the PNG bytes are encoded
    /// in memory and passed to Upload. Upload is async void and isn't awaited, so its outcome is
    /// reported by Upload itself, not by this catch.
    /// </summary>
    private void Output(Bitmap img, string file) {
        try {
            if (this.Uploads) {
                if (this.config.keepLocalCopy) img.Save(file, ImageFormat.Png);
                byte[] png;
                using (var mem = new MemoryStream()) { img.Save(mem, ImageFormat.Png); png = mem.ToArray(); }
                this.Upload(png, file, this.config.keepLocalCopy);
            } else {
                img.Save(file, ImageFormat.Png);
                string copied = null;
                if (this.config.copy == "image") { App.SetClipboard(img); copied = "画像をコピーしました"; }
                else if (this.config.copy == "path") { App.SetClipboard(file); copied = "パスをコピーしました"; }
                if (this.config.notify) {
                    string msg = (copied != null ? copied + "\n" : "") + Path.GetFileName(file);
                    // The click checks that the file still exists, because the user may have moved
                    // or deleted it before clicking.
                    this.Balloon(msg, ToolTipIcon.None, () => { if (File.Exists(file)) this.OpenEditor(file); }, "保存しました（クリックで編集）");
                }
            }
            // Selects the new file in the library only when a local file was written.
            if (this.SavesLocally) this.ReloadLibrary(file);
        } catch (Exception ex) {
            MessageBox.Show("保存に失敗しました。\n" + ex.Message, "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally {
            img.Dispose();
        }
    }

    private void ReloadLibrary(string select) {
        if (this.library != null && !this.library.IsDisposed) this.library.Reload(select);
    }

    public static void SetClipboard(object data) {
        // The clipboard call retries up to 5 times, 100 ms apart, because the clipboard may be
        // held by another process. Passing true keeps the data after this app exits. Failures are
        // ignored. A bitmap is copied, since Mono keeps the object itself until another program
        // pastes and the callers dispose theirs.
        try { Clipboard.SetDataObject(data is Bitmap ? new Bitmap((Bitmap)data) : data, true, 5, 100); }
        catch (Exception) { }
    }

    /// <summary>
    /// Without a token, the image goes straight to UploadFailed. On success the URL is copied and
    /// optionally opened. expiresAt is read as Unix milliseconds and shown in local time as M/d
    /// HH:mm, together with the cloud usage count and limit. Status 402 links to the dashboard, 401
    /// marks the login expired and offers a new login, and any other ApiException offers to open
    /// the file in the editor.
    /// </summary>
    private async void Upload(byte[] png, string file, bool savedLocally) {
        string token = this.config.GetToken();
        if (string.IsNullOrEmpty(token)) { this.UploadFailed(png, file, savedLocally, "ログインしていません（クリックでログイン）。", () => this.account.ShowLogin(null, false, false)); return; }
        try {
            var res = await ServerApi.UploadImage(this.config.server, token, png);
            string url = ServerApi.Str(res, "url");
            App.SetClipboard(url);
            if (this.config.openBrowser) OpenWebUrl(url);
            string msg = "URLをコピーしました";
            long exp;
            if (long.TryParse(ServerApi.Str(res, "expiresAt"), out exp)) {
                var at = DateTimeOffset.FromUnixTimeMilliseconds(exp).LocalDateTime;
                var u = ServerApi.Obj(res, "usage");
                msg += "\n共有リンクは " + at.ToString("M/d HH:mm") + " まで（クラウド " + ServerApi.Str(u, "count") + " / " + ServerApi.Str(u, "limit") + " 枚）";
            }
            if (this.config.notify) this.Balloon(msg, ToolTipIcon.None, () => OpenWebUrl(url), "アップロードしました");
            this.account.Refresh();
        } catch (ApiException ex) {
            // TrimEnd stops a server value that ends in "/" from producing a double slash before
            // "dashboard".
            string dashboard = this.config.server.TrimEnd('/') + "/dashboard";
            if (ex.Status == 402) {
                this.UploadFailed(png, file, savedLocally, ex.Message + "（クリックでマイページを開く）", () => Process.Start(dashboard));
            } else if (ex.Status == 401) {
                this.account.Expired();
                this.UploadFailed(png, file, savedLocally, "ログインの有効期限が切れました（クリックで再ログイン）。", () => this.account.ShowLogin(null, false, false));
            } else {
                this.UploadFailed(png, file, savedLocally, ex.Message, () => this.OpenEditor(file));
            }
        }
    }

    private void UploadFailed(byte[] png, string file, bool savedLocally, string message, Action onClick) {
        // 送っていないので原本は残っていない。大切な1枚を失わないよう、手元には必ずファイルにして保存する
        string saved = "";
        // Writes the PNG bytes only when Output did not save a local copy. If the write fails,
        // saved stays empty and the message simply leaves out the file part.
        if (!savedLocally) {
            try {
                File.WriteAllBytes(file, png);
                saved = "ローカル（" + Path.GetFileName(file) + "）に保存し、";
                this.ReloadLibrary(file);
            } catch (Exception) { }
        }
        // The image is decoded from the same bytes to put it on the clipboard. SetClipboard makes
        // its own copy, so disposing here is fine.
        using (var mem = new MemoryStream(png))
        using (var img = Image.FromStream(mem)) App.SetClipboard(img);
        this.Balloon(message + "\n※ 画像は" + saved + "クリップボードにコピーしました", ToolTipIcon.Warning, onClick, "アップロードできませんでした");
    }

    /// <summary>
    /// Hides the tray icon before disposing it, so it doesn't linger. The message window and the
    /// hidden control are released before the base call ends the message loop.
    /// </summary>
    protected override void ExitThreadCore() {
        this.tray.Visible = false;
        this.tray.Dispose();
        this.messages.Dispose();
        this.invoker.Dispose();
        base.ExitThreadCore();
    }
}
}
