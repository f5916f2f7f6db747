/*
 * Builds a settings dialog from an AppConfig and an Account, and returns the edited settings as a
 * new AppConfig in Result once the user saves. The constructor lays out the groups in a
 * single-column table, and each size passes through S so it scales with the screen DPI. Account
 * events keep the account section and the Pro-only options in step via UpdateAccount, and the mode
 * radios drive UpdateEnabled. Apply creates the chosen folder before it builds Result and sets
 * DialogResult to OK; cancelling leaves Result null.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Cappy {

// The settings window.
internal class SettingsForm : Form {
    /// <summary>
    /// CopyValues and CopyNames are parallel arrays: the entry at index i in CopyNames is the label
    /// shown for the stored value at index i in CopyValues, so both must keep the same order and
    /// length.
    /// </summary>
    private static readonly string[] CopyValues = { "image", "path", "none" };
    private static readonly string[] CopyNames = { "画像", "ファイルのパス", "何もしない" };

    /// <summary>
    /// Settings as they were when the form opened; they supply the initial control values, the
    /// fallback hotkey and the fields that Apply carries over unchanged.
    /// </summary>
    private readonly AppConfig config;
    private readonly float dpi;
    private readonly Account account;

    private readonly RadioButton localRadio;
    private readonly RadioButton serverRadio;
    private readonly TextBox dirBox;
    private readonly TextBox hotkeyBox;
    private readonly Button browseButton;
    private readonly Button loginButton;
    private readonly Label accountLabel;
    private readonly LinkLabel signupLink;
    private readonly LinkLabel dashboardLink;
    private readonly CheckBox openBrowserCheck;
    private readonly CheckBox editCheck;
    private readonly CheckBox notifyCheck;
    private readonly CheckBox keepLocalCheck;
    private readonly CheckBox shutterCheck;
    private readonly ComboBox copyCombo;
    private readonly Label copyLabel;
    private readonly GroupBox serverGroup;

    /// <summary>
    /// Optional callback for the update button; when it is left null the button does nothing.
    /// </summary>
    public Action CheckForUpdates;

    /// <summary>
    /// Stays null until Apply succeeds, so callers can read it only after the dialog returns OK.
    /// </summary>
    public AppConfig Result { get; private set; }

    public SettingsForm(AppConfig current, Account account) {
        config = current;
        this.account = account;
        // The scale factor is the horizontal DPI over 96, so at 144 DPI it is 1.5 and at 96 DPI it
        // is 1; disposing the Graphics right away is enough because only the number is kept.
        using (var g = CreateGraphics()) dpi = g.DpiX / 96f;

        Text = "設定 - Cappy";
        Theme.ApplyWindow(this);
        // Sizes are already scaled by hand through S, so automatic form scaling is turned off.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoSize = true,
            Padding = new Padding(S(14))
        };

        // == Account ==
        var accountGroup = Group("アカウント");
        var accountTable = Table(2);
        accountLabel = new Label {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(S(3), S(6), S(12), S(6))
        };
        accountTable.Controls.Add(accountLabel, 0, 0);
        loginButton = new Button { AutoSize = true };
        // One button toggles: it logs out when logged in and otherwise opens the login dialog in
        // its non-signup form.
        loginButton.Click += delegate {
            if (account.LoggedIn) account.Logout();
            else account.ShowLogin(this, false);
        };
        accountTable.Controls.Add(loginButton, 1, 0);
        var signupRow = new FlowLayoutPanel {
            AutoSize = true, Margin = new Padding(0, 0, 0, S(4))
        };
        signupLink = Link("アカウントを作成（無料）", delegate { account.ShowLogin(this, true); });
        dashboardLink = Link("マイページ・プラン", delegate { OpenUrl("/dashboard"); });
        signupRow.Controls.Add(signupLink);
        signupRow.Controls.Add(dashboardLink);
        accountTable.Controls.Add(signupRow, 0, 1);
        accountTable.SetColumnSpan(signupRow, 2);
        accountGroup.Controls.Add(accountTable);
        layout.Controls.Add(accountGroup);

        // == Output method ==
        var modeGroup = Group("保存方法");
        var modeTable = Table(3);
        // Only the exact string "server" selects upload mode; any other value, null included,
        // starts in local mode.
        localRadio = new RadioButton { Text = "ローカルに保存", AutoSize = true, Checked = config.mode != "server" };
        serverRadio = new RadioButton { Text = "サーバーにアップロード（URLで共有）", AutoSize = true, Checked = config.mode == "server" };
        // Click fires after the radio has become checked, so a user without Pro is switched
        // straight back to local before the upgrade prompt appears.
        serverRadio.Click += delegate {
            if (!account.IsPro) {
                localRadio.Checked = true;
                account.RequirePro(this, "クラウド保存・URL での共有");
                UpdateEnabled();
            }
        };
        localRadio.CheckedChanged += delegate { UpdateEnabled(); };
        modeTable.Controls.Add(localRadio, 0, 0);
        modeTable.SetColumnSpan(localRadio, 3);
        modeTable.Controls.Add(serverRadio, 0, 1);
        modeTable.SetColumnSpan(serverRadio, 3);

        modeTable.Controls.Add(FieldLabel("保存先フォルダ"), 0, 2);
        dirBox = new TextBox {
            Text = config.SaveDirectory,
            Width = S(300),
            Anchor = AnchorStyles.Left | AnchorStyles.Right
        };
        modeTable.Controls.Add(dirBox, 1, 2);
        browseButton = new Button { Text = "参照...", AutoSize = true };
        browseButton.Click += delegate { BrowseFolder(); };
        modeTable.Controls.Add(browseButton, 2, 2);

        var ifCloudSaveFails = Hint("サーバー保存では、アップロードに失敗したときだけここに保存します。");
        modeTable.Controls.Add(ifCloudSaveFails, 1, 3);
        modeTable.SetColumnSpan(ifCloudSaveFails, 2);

        copyLabel = FieldLabel("クリップボード");
        modeTable.Controls.Add(copyLabel, 0, 4);
        copyCombo = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = S(160)
        };
        copyCombo.Items.AddRange(CopyNames);
        // An unknown or null config.copy gives IndexOf -1, which Math.Max turns into 0 (image);
        // "path" gives 1.
        copyCombo.SelectedIndex = Math.Max(0, Array.IndexOf(CopyValues, config.copy));
        modeTable.Controls.Add(copyCombo, 1, 4);

        modeGroup.Controls.Add(modeTable);
        layout.Controls.Add(modeGroup);

        // == Upload ==
        serverGroup = Group("アップロード（URLで共有）");
        var uploadTable = Table(1);
        openBrowserCheck = new CheckBox {
            Text = "アップロード後にブラウザで開く",
            AutoSize = true,
            Checked = config.openBrowser
        };
        uploadTable.Controls.Add(openBrowserCheck, 0, 0);
        var uploadHint = Hint("アップロード後は共有URLがクリップボードにコピーされます。\n無料プランはクラウド保存が5枚まで・リンクは7日で期限切れです。");
        uploadTable.Controls.Add(uploadHint, 0, 1);
        keepLocalCheck = new CheckBox {
            Text = "ローカルの保存先フォルダにも保存する",
            AutoSize = true,
            Checked = config.keepLocalCopy
        };
        uploadTable.Controls.Add(keepLocalCheck, 0, 2);
        serverGroup.Controls.Add(uploadTable);
        layout.Controls.Add(serverGroup);

        // == Capture ==
        var captureGroup = Group("キャプチャ");
        var captureTable = Table(2);
        captureTable.Controls.Add(FieldLabel("ホットキー"), 0, 0);
        hotkeyBox = new TextBox {
            Text = config.hotkey,
            Width = S(200),
            ReadOnly = true,
            BackColor = SystemColors.Window,
            ShortcutsEnabled = false
        };
        hotkeyBox.KeyDown += HotkeyKeyDown;
        // Keys that otherwise move focus would slip past the KeyDown capture.
        hotkeyBox.PreviewKeyDown += delegate(object s, PreviewKeyDownEventArgs e) {
            e.IsInputKey = true;
        };
        captureTable.Controls.Add(hotkeyBox, 1, 0);
        var hotkeyHint = Hint("欄をクリックして、使いたいキーの組み合わせを押してください。");
        captureTable.Controls.Add(hotkeyHint, 1, 1);

        editCheck = new CheckBox {
            Text = "キャプチャ後に編集画面を開く",
            AutoSize = true,
            Checked = config.editAfterCapture
        };
        // For a user without Pro, UpdateAccount clears the tick again, but only once the plan is
        // known.
        editCheck.Click += delegate {
            if (!account.IsPro) {
                account.RequirePro(this, "編集");
                UpdateAccount();
            }
        };
        captureTable.Controls.Add(editCheck, 1, 2);
        notifyCheck = new CheckBox {
            Text = "保存したら通知する",
            AutoSize = true,
            Checked = config.notify
        };
        captureTable.Controls.Add(notifyCheck, 1, 3);
        shutterCheck = new CheckBox {
            Text = "撮影時にシャッター音を鳴らす",
            AutoSize = true,
            Checked = config.shutterSound
        };
        // Handlers are attached after the initial Checked value is set, so the preview sound plays
        // only when the user ticks the box, never on opening or on unticking.
        shutterCheck.CheckedChanged += delegate {
            if (shutterCheck.Checked) Sound.PlayShutter();
        };
        captureTable.Controls.Add(shutterCheck, 1, 4);
        captureGroup.Controls.Add(captureTable);
        layout.Controls.Add(captureGroup);

        // == About ==
        var aboutGroup = Group("アプリ情報");
        var aboutTable = Table(2);
        aboutTable.Controls.Add(FieldLabel("バージョン 0.8.5"), 0, 0);
        var updateButton = new Button { Text = "更新を確認", AutoSize = true };
        updateButton.Click += delegate { if (CheckForUpdates != null) CheckForUpdates(); };
        aboutTable.Controls.Add(updateButton, 1, 0);
        var updateHint = Hint("新しいバージョンは、起動時に自動で更新されます。");
        aboutTable.Controls.Add(updateHint, 0, 1);
        aboutTable.SetColumnSpan(updateHint, 2);
        aboutGroup.Controls.Add(aboutTable);
        layout.Controls.Add(aboutGroup);

        // == Buttons ==
        var buttons = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, S(8), 0, 0)
        };
        // Cancel closes the form through its DialogResult, while Save has none, so the form stays
        // open until Apply sets DialogResult itself.
        var cancelButton = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        var okButton = new Button { Text = "保存", AutoSize = true };
        okButton.Click += delegate { Apply(); };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);
        layout.Controls.Add(buttons);

        Theme.StyleControls(this);
        Theme.StyleButton(okButton, true);
        // Enter triggers Save and Escape triggers Cancel.
        AcceptButton = okButton;
        CancelButton = cancelButton;
        Controls.Add(layout);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Both refreshes run once here so the controls match the starting mode and account before
        // the form is shown.
        UpdateEnabled();
        UpdateAccount();
        // Subscribing before Refresh means any Changed event that Refresh raises also reaches this
        // form; the subscription is dropped on close so the account no longer calls into a closed
        // form.
        account.Changed += UpdateAccount;
        FormClosed += delegate { account.Changed -= UpdateAccount; };
        account.Refresh();
    }

    private LinkLabel Link(string text, Action onClick) {
        var link = new LinkLabel {
            Text = text,
            AutoSize = true,
            Margin = new Padding(S(3), 0, S(12), 0)
        };
        // Clicking anywhere on the link runs the callback; the link text itself carries no target.
        link.LinkClicked += delegate { onClick(); };
        return link;
    }

    private void OpenUrl(string path) {
        try {
            // The path is turned into a full address by the account, and any failure to launch it
            // is ignored without a message.
            Process.Start(account.Url(path));
        } catch (Exception) { }
    }

    // Reflects the current account state in the account section and clears
    // the options the current plan does not allow.
    private void UpdateAccount() {
        // Guards against Changed events that arrive after the form has been disposed.
        if (IsDisposed) return;
        bool loggedIn = account.LoggedIn;
        // With Detail null the label shows only the email; otherwise the detail goes on a second
        // line under it.
        accountLabel.Text = loggedIn
            ? account.Email + (account.Detail != null ? "\n" + account.Detail : "")
            : "ログインしていません";
        loginButton.Text = loggedIn ? "ログアウト" : "ログイン...";
        signupLink.Visible = !loggedIn;
        dashboardLink.Visible = loggedIn;

        bool pro = account.IsPro;
        serverRadio.Text = "サーバーにアップロード（URLで共有）" + (pro ? "" : "  ― Pro");
        editCheck.Text = "キャプチャ後に編集画面を開く" + (pro ? "" : "  ― Pro");
        // Until the plan is known, stored choices are left as they are; once the plan is known to
        // lack Pro, upload mode and editing are both forced off.
        if (!pro && account.PlanKnown) {
            localRadio.Checked = true;
            editCheck.Checked = false;
        }
    }

    /// <summary>
    /// Truncates toward zero: at a factor of 1.25, S(3) is 3.75, which becomes 3, and S(14) is
    /// 17.5, which becomes 17.
    /// </summary>
    private int S(int v) {
        return (int)(v * dpi);
    }

    private GroupBox Group(string text) {
        return new GroupBox {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(S(10), S(6), S(10), S(8)),
            Margin = new Padding(0, 0, 0, S(10))
        };
    }

    /// <summary>
    /// Every column sizes itself to its content, so the widest control in a column sets that
    /// column's width.
    /// </summary>
    private TableLayoutPanel Table(int columns) {
        var table = new TableLayoutPanel {
            ColumnCount = columns,
            AutoSize = true,
            Dock = DockStyle.Fill
        };
        for (int i = 0; i < columns; i++)
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        return table;
    }

    // Label for a field in the left column.
    private Label FieldLabel(string text) {
        return new Label {
            Text = text,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, S(6), S(10), S(6))
        };
    }

    private Label Hint(string text) {
        return new Label {
            Text = text,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(S(3), 0, 0, S(6))
        };
    }

    // Upload options and the clipboard choice are mutually exclusive.
    private void UpdateEnabled() {
        // This runs on every change to localRadio, which also covers the user selecting
        // serverRadio, because the two radios share one container and checking one unchecks the
        // other.
        bool server = serverRadio.Checked;
        foreach (Control control in serverGroup.Controls)
            control.Enabled = server;
        copyCombo.Enabled = !server;
        copyLabel.Enabled = !server;
    }

    private void BrowseFolder() {
        // The dialog starts at the folder typed in the box, and cancelling leaves the box
        // unchanged.
        using (var dialog = new FolderBrowserDialog()) {
            dialog.Description = "キャプチャの保存先フォルダを選んでください";
            dialog.SelectedPath = dirBox.Text;
            dialog.ShowNewFolderButton = true;
            if (dialog.ShowDialog(this) == DialogResult.OK)
                dirBox.Text = dialog.SelectedPath;
        }
    }

    // Records the key combination as a hotkey string such as "Ctrl+Shift+S".
    private void HotkeyKeyDown(object sender, KeyEventArgs e) {
        // Suppressing the key press keeps typed keys out of the box and lets only the formatted
        // text appear.
        e.SuppressKeyPress = true;
        Keys key = e.KeyCode;
        // Keys.Menu is the Alt key, so pressing a modifier on its own leaves the current text
        // until a real key follows.
        if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu
            || key == Keys.LWin || key == Keys.RWin)
            return; // wait for a non-modifier key

        if (!e.Control && !e.Alt && !e.Shift) {
            // This restores the hotkey from when the form opened, not the last combination shown.
            hotkeyBox.Text = config.hotkey; // ignore combinations without a modifier
            return;
        }

        // Pressing Ctrl+Shift+S passes true, true, false and Keys.S.
        hotkeyBox.Text = AppConfig.HotkeyText(e.Control, e.Shift, e.Alt, key);
    }

    private void Apply() {
        // An empty path skips folder creation; the stored value keeps any environment variables
        // unexpanded, because they are expanded only for the CreateDirectory call.
        string dir = dirBox.Text.Trim();
        try {
            if (dir.Length > 0) Directory.CreateDirectory(Environment.ExpandEnvironmentVariables(dir));
        } catch (Exception ex) {
            MessageBox.Show(this, "保存先フォルダを作成できません。\n" + ex.Message,
                "Cappy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Returning here keeps the dialog open with Result still null, so the user can correct
            // the folder.
            return;
        }

        // server, token, accountEmail and accountPlan are not editable here, so they are carried
        // over from the current config unchanged.
        Result = new AppConfig {
            mode = serverRadio.Checked ? "server" : "local",
            saveDir = dir,
            copy = CopyValues[copyCombo.SelectedIndex],
            editAfterCapture = editCheck.Checked,
            notify = notifyCheck.Checked,
            shutterSound = shutterCheck.Checked,
            hotkey = hotkeyBox.Text,
            server = config.server,
            token = config.token,
            accountEmail = config.accountEmail,
            accountPlan = config.accountPlan,
            openBrowser = openBrowserCheck.Checked,
            keepLocalCopy = keepLocalCheck.Checked
        };
        // Setting DialogResult on a modal form closes it and returns OK to the caller.
        DialogResult = DialogResult.OK;
    }
}

}
