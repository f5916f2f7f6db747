/*
 * Builds the modal prompt shown when a Pro feature is used without Pro. It shows a heading naming
 * the feature, a description whose last line depends on login state, and buttons whose
 * DialogResult tells Account.RequirePro what to do next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cappy
{
    // Pro 機能を使おうとしたときの案内。
    internal class UpgradeForm : Form
    {
        public UpgradeForm(string feature, bool loggedIn)
        {
            // レイアウトの寸法は論理px（96dpi 基準）で書いてあるので、画面の
            // DPI に合わせて拡大する。
            float dpi;
            // Scale factor from horizontal DPI, e.g. 144 dpi gives 1.5, so S(20) is 30 px.
            using (Graphics g = CreateGraphics()) { dpi = g.DpiX / 96.0f; }
            Func<int, int> S = delegate(int v) { return (int)(v * dpi); };

            Text = "Pro プラン - Cappy";
            Theme.ApplyWindow(this);
            // Automatic scaling is off because S already scales every size, which would otherwise
            // be enlarged twice.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;

            TableLayoutPanel root = new TableLayoutPanel();
            root.ColumnCount = 1;
            root.AutoSize = true;
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(S(20));

            Label message = new Label();
            message.Text = feature + "は Pro プランの機能です";
            message.AutoSize = true;
            message.Font = Theme.UiFont(12f, FontStyle.Bold);
            root.Controls.Add(message);

            Label detail = new Label();
            detail.Text = "Pro（月額 ¥480）でできること\n\n"
                        + "・矢印・四角・ペン・文字・モザイクで書き込み\n"
                        + "・クラウドに保存して URL ですぐ共有（無制限・期限なし）\n\n"
                        + (loggedIn
                            ? "マイページからアップグレードできます。"
                            : "アカウントを作成（無料）してから、マイページでアップグレードできます。");
            detail.AutoSize = true;
            detail.Margin = new Padding(0, S(12), 0, 0);
            root.Controls.Add(detail);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            // Right-to-left flow puts the first button added, Close, at the far right, then Login,
            // with Upgrade on the left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.AutoSize = true;
            buttons.Dock = DockStyle.Fill;
            buttons.Margin = new Padding(0, S(16), 0, 0);
            Button cancel = new Button();
            cancel.Text = "閉じる";
            cancel.AutoSize = true;
            cancel.DialogResult = DialogResult.Cancel;
            Button upgrade = new Button();
            upgrade.Text = "Pro にアップグレード";
            upgrade.AutoSize = true;
            upgrade.DialogResult = DialogResult.Yes;
            buttons.Controls.Add(cancel);
            // Login appears only when logged out; its Retry result makes RequirePro open the login
            // form.
            if (!loggedIn)
            {
                Button login = new Button();
                login.Text = "ログイン";
                login.AutoSize = true;
                login.DialogResult = DialogResult.Retry;
                buttons.Controls.Add(login);
            }
            buttons.Controls.Add(upgrade);
            root.Controls.Add(buttons);
            Controls.Add(root);
            Theme.StyleControls(this);
            Theme.StyleButton(upgrade, true);
            // Enter chooses Upgrade and Escape closes with Cancel.
            AcceptButton = upgrade;
            CancelButton = cancel;
            // Set after all controls are added, so the window grows and shrinks to fit the
            // content.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }
    }
}
