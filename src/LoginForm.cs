using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cappy {

// ログイン / 新規登録の画面。失敗しても閉じずに、理由を出して打ち直してもらう。
internal class LoginForm : Form {
    private readonly string server;
    private readonly bool signup;
    private readonly TextBox emailBox;
    private readonly TextBox passwordBox;
    private readonly Label errorLabel;
    private readonly Button okButton;

    public string Token { get; private set; }
    public string Email { get; private set; }
    public string Plan { get; private set; }
    public string Detail { get; private set; }

    public LoginForm(string server, string email, bool signup) {
        this.server = server;
        this.signup = signup;
        float dpi;
        using (var g = CreateGraphics()) dpi = g.DpiX / 96f;
        Func<int, int> S = v => (int)(v * dpi);

        Text = (signup ? "新規登録" : "ログイン") + " - Cappy";
        Theme.ApplyWindow(this);
        // Sizes are scaled through S, so automatic scaling would apply the DPI twice.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Opened from the tray with no owner, it would otherwise hide behind other windows.
        TopMost = true;

        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(S(20)) };
        var title = new Label {
            Text = signup ? "Cappy アカウントを作成（無料）" : "Cappy アカウントにログイン",
            AutoSize = true,
            Font = Theme.UiFont(12f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, S(12))
        };
        layout.Controls.Add(title, 0, 0);
        layout.SetColumnSpan(title, 2);
        emailBox = new TextBox { Text = email ?? "", Width = S(240) };
        passwordBox = new TextBox { UseSystemPasswordChar = true, Width = S(240) };
        layout.Controls.Add(FieldLabel("メールアドレス", S), 0, 1);
        layout.Controls.Add(emailBox, 1, 1);
        layout.Controls.Add(FieldLabel(signup ? "パスワード（8文字以上）" : "パスワード", S), 0, 2);
        layout.Controls.Add(passwordBox, 1, 2);
        errorLabel = new Label { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(S(380), 0), Margin = new Padding(0, S(8), 0, 0) };
        layout.Controls.Add(errorLabel, 0, 3);
        layout.SetColumnSpan(errorLabel, 2);

        var buttons = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, S(12), 0, 0)
        };
        var cancelButton = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        // No DialogResult here: the form closes only once the server has said yes.
        okButton = new Button { Text = signup ? "登録する" : "ログイン", AutoSize = true };
        okButton.Click += delegate { Submit(); };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);
        layout.Controls.Add(buttons, 0, 4);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);

        Theme.StyleControls(this);
        Theme.StyleButton(okButton, true);
        AcceptButton = okButton;
        CancelButton = cancelButton;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // A known address goes straight to the password.
        if (emailBox.Text.Length > 0) ActiveControl = passwordBox;
    }

    private static Label FieldLabel(string text, Func<int, int> S) {
        return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, S(6), S(10), S(6)) };
    }

    private async void Submit() {
        string email = emailBox.Text.Trim();
        if (email.Length == 0 || passwordBox.Text.Length == 0) {
            errorLabel.Text = "メールアドレスとパスワードを入力してください";
            return;
        }
        // Kept off while waiting, so Enter pressed twice does not send twice.
        okButton.Enabled = false;
        errorLabel.Text = signup ? "登録しています..." : "ログインしています...";
        try {
            Dictionary<string, object> res = await ServerApi.Json(server, "POST", signup ? "/api/signup" : "/api/login", null,
                new { email = email, password = passwordBox.Text });
            // Cancelled while waiting: the answer has nowhere to go.
            if (IsDisposed) return;
            Token = ServerApi.Str(res, "token");
            Email = ServerApi.Str(res, "email") ?? email;
            Plan = ServerApi.Str(res, "plan");
            Detail = ServerApi.DescribeAccount(res);
            DialogResult = DialogResult.OK;
        } catch (ApiException ex) {
            if (IsDisposed) return;
            errorLabel.Text = ex.Message;
            okButton.Enabled = true;
            // Back to the field most likely to need retyping.
            passwordBox.Focus();
        }
    }
}
}
