/*
 * Shows the image files in the configured save folder as a grid of owner-drawn thumbnail cards and
 * acts on the selected files: open in the editor, copy, drag out, show in Explorer or send to the
 * recycle bin. Reload is the central path. It lists matching files newest first, rebuilds the
 * ListView items, and passes items that have no cached thumbnail to LoadThumbnails. LoadThumbnails
 * renders them on a thread-pool thread and posts each one back to the UI thread. The shared
 * generation counter lets a newer load, or closing the form, stop older workers. The toolbar's
 * account controls follow app.Account's Changed event, and a separate static class sets the
 * process DPI awareness.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace Cappy {
  // Library window: thumbnail grid with per-image actions and integrated account controls.
  class LibraryForm : Form {
    /// <summary>
    /// List view message that sets icon spacing; lParam carries the horizontal spacing in the low
    /// word and the vertical spacing in the high word.
    /// </summary>
    const int LVM_SETICONSPACING = 4149;
    /// <summary>
    /// Compared against the lowercased extension, so ".PNG" also matches.
    /// </summary>
    static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    readonly App app;
    readonly ListView list;
    readonly ImageList thumbs;
    readonly ToolStripLabel countLabel;
    readonly IconButton loginButton, signupButton;
    readonly ToolStripDropDownButton accountButton;
    readonly ToolStripMenuItem accountDetail;
    readonly Label emptyLabel;
    /// <summary>
    /// Scale factor relative to 96 DPI; every pixel size in the form is multiplied by it by hand,
    /// because AutoScaleMode is turned off.
    /// </summary>
    readonly float dpi;
    readonly int pad, textHeight;
    /// <summary>
    /// Bumped by every LoadThumbnails call and by OnFormClosed; a background loader compares its
    /// captured value against it and quits once they differ.
    /// </summary>
    int generation;

    public LibraryForm(App app) {
      this.app = app;
      // At 144 DPI this gives 1.5, so the default window becomes 1560x1080.
      using (var g = CreateGraphics()) dpi = g.DpiX / 96f;
      Text = "Cappy";
      Theme.ApplyWindow(this);
      AutoScaleMode = AutoScaleMode.None;
      StartPosition = FormStartPosition.CenterScreen;
      Size = new Size((int)(1040 * dpi), (int)(720 * dpi));
      MinimumSize = new Size((int)(520 * dpi), (int)(360 * dpi));
      KeyPreview = true;
      pad = (int)(8 * dpi);
      textHeight = (int)(22 * dpi);
      // ImageList images cannot exceed 256 pixels on a side, hence the caps. At dpi 1: pad 8, text
      // 22, width 208, cellHeight min(192*0.62→119, 218)=119, image 208x157. At dpi 1.5: width
      // 256, cellHeight min(232*0.62→143, 199)=143, image 256x200.
      int cellWidth = Math.Min(256, (int)(208 * dpi));
      int cellHeight = Math.Min((int)((cellWidth - pad * 2) * 0.62f), 256 - textHeight - pad * 2);
      thumbs = new ImageList();
      thumbs.ColorDepth = ColorDepth.Depth32Bit;
      // Each ImageList image is the whole card: picture area, padding and a timestamp strip, so
      // item text is left empty.
      thumbs.ImageSize = new Size(cellWidth, cellHeight + textHeight + pad * 2);

      var bar = Theme.Toolbar(dpi);
      var capture = new IconButton("キャプチャ", "capture", dpi, primary: true);
      capture.ToolTipText = "範囲を選んでキャプチャ (" + app.Config.hotkey + ")";
      capture.Click += (s, e) => app.StartCapture(true);
      bar.Items.Add(capture);
      bar.Items.Add(new ToolStripSeparator());
      AddTool(bar, "編集", "edit", "編集 (Enter / ダブルクリック)", EditSelected);
      AddTool(bar, "コピー", "copy", "クリップボードにコピー (Ctrl+C)", CopySelected);
      AddTool(bar, "フォルダで表示", "folder", null, RevealSelected);
      AddTool(bar, "削除", "trash", "ごみ箱に移動 (Delete)", DeleteSelected);

      // Settings pushed to the right edge; account controls just left of it.
      var settings = new IconButton("設定", "settings", dpi);
      settings.Alignment = ToolStripItemAlignment.Right;
      settings.Click += (s, e) => app.OpenSettings();
      bar.Items.Add(settings);

      signupButton = new IconButton("新規登録（無料）", null, dpi, primary: true) { Alignment = ToolStripItemAlignment.Right };
      signupButton.Click += (s, e) => app.Account.ShowLogin(this, true);
      loginButton = new IconButton("ログイン", "user", dpi) { Alignment = ToolStripItemAlignment.Right };
      loginButton.Click += (s, e) => app.Account.ShowLogin(this, false);

      accountButton = new ToolStripDropDownButton { Alignment = ToolStripItemAlignment.Right, ImageScaling = ToolStripItemImageScaling.None };
      accountButton.Image = Icons.Render("user", Theme.Text, (int)(18 * dpi));
      accountButton.Padding = new Padding((int)(5 * dpi), (int)(4 * dpi), (int)(5 * dpi), (int)(4 * dpi));
      var accountMenu = new ContextMenuStrip { Renderer = new ThemedRenderer(), Font = Theme.UiFont(9.5f), ForeColor = Theme.Text, BackColor = Theme.Surface };
      accountDetail = new ToolStripMenuItem("") { Enabled = false };
      accountMenu.Items.Add(accountDetail);
      accountMenu.Items.Add(new ToolStripSeparator());
      accountMenu.Items.Add("マイページを開く（アップロードした画像・プラン）", null, (s, e) => { try { System.Diagnostics.Process.Start(app.Account.Url("/dashboard")); } catch (Exception) { } });
      accountMenu.Items.Add("ログアウト", null, (s, e) => app.Account.Logout());
      accountButton.DropDown = accountMenu;
      bar.Items.Add(signupButton);
      bar.Items.Add(loginButton);
      bar.Items.Add(accountButton);

      // Unsubscribed on close so the account object stops calling into a closed form.
      app.Account.Changed += AccountChanged;
      FormClosed += (s, e) => app.Account.Changed -= AccountChanged;
      UpdateAccount();
      // Refresh the account state when returning to the window, at most every 30 seconds.
      DateTime lastRefresh = DateTime.MinValue;
      // lastRefresh is a captured local, so the 30-second throttle is per form instance and starts
      // open with MinValue.
      Activated += (s, e) => { if (DateTime.UtcNow - lastRefresh < TimeSpan.FromSeconds(30)) return; lastRefresh = DateTime.UtcNow; app.Account.Refresh(); };

      countLabel = new ToolStripLabel { Alignment = ToolStripItemAlignment.Right, ForeColor = Theme.TextMuted };
      bar.Items.Add(countLabel);

      list = new ListView();
      list.Dock = DockStyle.Fill;
      list.View = View.LargeIcon;
      list.LargeImageList = thumbs;
      list.BorderStyle = BorderStyle.None;
      list.BackColor = Theme.Bg;
      list.ForeColor = Theme.Text;
      list.HideSelection = false;
      list.MultiSelect = true;
      list.ShowItemToolTips = true;
      list.OwnerDraw = true;
      list.DrawItem += DrawCard;
      // Spacing can only be sent once a native handle exists. At dpi 1 this sends x=222, y=171,
      // i.e. (171<<16)|222.
      list.HandleCreated += (s, e) => {
        int x = thumbs.ImageSize.Width + (int)(14 * dpi);
        int y = thumbs.ImageSize.Height + (int)(14 * dpi);
        SendMessage(list.Handle, LVM_SETICONSPACING, IntPtr.Zero, (IntPtr)((y << 16) | (x & 0xffff)));
      };
      list.ItemActivate += (s, e) => EditSelected();
      list.ItemDrag += (s, e) => DragSelected();
      // Owner-drawn cards show selection themselves, so the list must repaint when the selection
      // changes.
      list.SelectedIndexChanged += (s, e) => list.Invalidate();

      var menu = new ContextMenuStrip();
      menu.Renderer = new ThemedRenderer(); menu.Font = Theme.UiFont(9.5f); menu.ForeColor = Theme.Text; menu.BackColor = Theme.Surface;
      menu.Items.Add("編集", Icons.Render("edit", Theme.Text, (int)(16 * dpi)), (s, e) => EditSelected());
      menu.Items.Add("コピー", Icons.Render("copy", Theme.Text, (int)(16 * dpi)), (s, e) => CopySelected());
      menu.Items.Add("フォルダで表示", Icons.Render("folder", Theme.Text, (int)(16 * dpi)), (s, e) => RevealSelected());
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("削除", Icons.Render("trash", Theme.Text, (int)(16 * dpi)), (s, e) => DeleteSelected());
      // With nothing selected the context menu does not open at all.
      menu.Opening += (s, e) => { e.Cancel = list.SelectedItems.Count == 0; };
      list.ContextMenuStrip = menu;

      emptyLabel = new Label {
        Text = "まだキャプチャがありません\n\n「キャプチャ」ボタン、または " + app.Config.hotkey + " で撮影できます",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Theme.TextMuted,
        BackColor = Theme.Bg,
        Font = Theme.UiFont(11),
        Visible = false,
      };

      Controls.Add(list);
      Controls.Add(emptyLabel);
      Controls.Add(bar);
      // Keeps the empty-state label above the list so it covers it whenever Reload makes it
      // visible.
      emptyLabel.BringToFront();
    }

    // Account state in the toolbar: guest shows 新規登録 + ログイン, signed-in shows the
    // email with a dashboard / log-out menu.
    void UpdateAccount() {
      bool loggedIn = app.Account.LoggedIn;
      signupButton.Visible = loginButton.Visible = !loggedIn;
      accountButton.Visible = loggedIn;
      // Set even when logged out, when the button is hidden anyway; the menu's disabled first
      // entry falls back to a fixed label if Detail is null.
      accountButton.Text = app.Account.Email;
      accountButton.ToolTipText = app.Account.Detail;
      accountDetail.Text = app.Account.Detail ?? "ログイン中";
    }
    /// <summary>
    /// Besides the toolbar, the grid and the empty-state text are rebuilt on each account change.
    /// </summary>
    void AccountChanged() { UpdateAccount(); Reload(null); }

    void AddTool(ToolStrip toolbar, string text, string icon, string tip, Action onClick) {
      var b = new IconButton(text, icon, dpi);
      if (tip != null) b.ToolTipText = tip;
      b.Click += (s, e) => onClick();
      toolbar.Items.Add(b);
    }

    // Owner-drawn card: rounded background and border around the thumbnail, highlighted when selected.
    void DrawCard(object sender, DrawListViewItemEventArgs e) {
      var g = e.Graphics;
      var iconArea = e.Item.GetBounds(ItemBoundsPortion.Icon);
      var size = thumbs.ImageSize;
      // Centres the card inside the icon bounds the list view reports.
      var card = new Rectangle(iconArea.X + (iconArea.Width - size.Width) / 2,
                               iconArea.Y + (iconArea.Height - size.Height) / 2,
                               size.Width, size.Height);
      bool sel = e.Item.Selected;
      using (var bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, e.Bounds);

      g.SmoothingMode = SmoothingMode.AntiAlias;
      // The half-pixel inset keeps the 1-pixel border on pixel centres so anti-aliasing doesn't
      // smear it.
      using (var path = Theme.RoundRect(new RectangleF(card.X + 0.5f, card.Y + 0.5f, card.Width - 1, card.Height - 1), 8 * dpi)) {
        using (var fill = new SolidBrush(sel ? Theme.AccentSoft : Theme.Surface))
        using (var border = new Pen(sel ? Theme.Accent : Theme.Border, sel ? 2 * dpi : 1)) {
          g.FillPath(fill, path);
          // Items still waiting on LoadThumbnails have no ImageKey and show only the empty card.
          int idx = string.IsNullOrEmpty(e.Item.ImageKey) ? -1 : thumbs.Images.IndexOfKey(e.Item.ImageKey);
          if (idx >= 0) thumbs.Draw(g, card.Location, idx);
          // Border is drawn after the image so it stays on top of the image.
          g.DrawPath(border, path);
        }
      }
    }

    List<string> SelectedPaths() {
      // Tag holds the full path set in Reload.
      return list.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList();
    }

    /// <summary>
    /// select, when given, becomes the only selected path; with null the current selection is kept
    /// by path across the rebuild.
    /// </summary>
    public void Reload(string select) {
      string dir = app.Config.SaveDirectory;
      var infos = new DirectoryInfo(dir).GetFiles()
        .Where(f => Extensions.Contains(f.Extension.ToLowerInvariant()))
        .OrderByDescending(f => f.LastWriteTimeUtc)
        .ToList();

      var selected = select != null ? new List<string> { select } : SelectedPaths();
      var pending = new List<KeyValuePair<string, string>>();

      list.BeginUpdate();
      list.Items.Clear();
      foreach (var info in infos) {
        // Including the write time in the key means a rewritten file misses the cache and gets a
        // fresh thumbnail, while unchanged files reuse theirs.
        string key = info.FullName + "|" + info.LastWriteTimeUtc.Ticks;
        var item = new ListViewItem("");
        item.Name = key;
        item.Tag = info.FullName;
        item.ToolTipText = info.Name + "\n" + info.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss");
        if (thumbs.Images.ContainsKey(key)) item.ImageKey = key;
        else pending.Add(new KeyValuePair<string, string>(info.FullName, key));
        if (selected.Contains(info.FullName)) item.Selected = true;
        list.Items.Add(item);
      }
      list.EndUpdate();
      // Scrolls to the first selected item, e.g. a capture just saved and passed in as select.
      if (list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();

      countLabel.Text = infos.Count + " 枚";
      // Chooses between two empty-state messages from the upload setting and the keep-local-copy
      // setting.
      emptyLabel.Text = app.Uploads && !app.Config.keepLocalCopy
        ? "サーバー保存モードです\n\n撮影した画像はサーバーだけに保存されます。\n右上のメールアドレス →「マイページを開く」から Web で確認できます"
        : "まだキャプチャがありません\n\n「キャプチャ」ボタン、または " + app.Config.hotkey + " で撮影できます";
      emptyLabel.Visible = infos.Count == 0;
      LoadThumbnails(pending);
    }

    void LoadThumbnails(List<KeyValuePair<string, string>> pending) {
      // Captured before the work is queued; a later Reload makes this worker stop at its next
      // file.
      int gen = ++generation;
      var size = thumbs.ImageSize;
      ThreadPool.QueueUserWorkItem(_ => {
        foreach (var job in pending) {
          if (gen != generation || IsDisposed) return;
          Bitmap thumb;
          // An unreadable or non-image file is skipped; its card simply stays blank.
          try { thumb = MakeThumbnail(job.Key, size, pad, textHeight); }
          catch (Exception) { continue; }
          string key = job.Value;
          try {
            // ImageList and ListView may only be touched on the UI thread. BeginInvoke throws
            // InvalidOperationException once the handle is gone, which ends the worker.
            BeginInvoke((Action)(() => {
              if (!thumbs.Images.ContainsKey(key)) thumbs.Images.Add(key, thumb);
              // The list may have been rebuilt since the job was queued, so the item is found
              // again by its key rather than held directly.
              var found = list.Items.Find(key, false);
              if (found.Length > 0) found[0].ImageKey = key;
            }));
          } catch (InvalidOperationException) { return; }
        }
      });
    }

    // Thumbnails are read from a byte buffer so the file handle is released immediately
    // (a long-lived Image.FromFile handle would block editing/deleting the file).
    static Bitmap MakeThumbnail(string path, Size size, int pad, int textHeight) {
      byte[] bytes = File.ReadAllBytes(path);
      using (var ms = new MemoryStream(bytes))
      using (var src = Image.FromStream(ms, false, false))
      {
        var thumb = new Bitmap(size.Width, size.Height);
        var imageArea = new Rectangle(pad, pad, size.Width - pad * 2, size.Height - pad * 2 - textHeight);
        // Never scales up. At dpi 1 the image area is 192x119; a 1920x1080 source gets scale
        // min(0.1, 0.110)=0.1, so 192x108, placed at y=8+(119-108)/2=13.
        float scale = Math.Min(1f, Math.Min((float)imageArea.Width / src.Width, (float)imageArea.Height / src.Height));
        // Max(1, …) keeps very thin sources from collapsing to zero width or height.
        int w = Math.Max(1, (int)(src.Width * scale)), h = Math.Max(1, (int)(src.Height * scale));
        var drawn = new Rectangle(imageArea.X + (imageArea.Width - w) / 2, imageArea.Y + (imageArea.Height - h) / 2, w, h);
        using (var g = Graphics.FromImage(thumb))
        using (var border = new Pen(Theme.Border))
        using (var textBrush = new SolidBrush(Theme.TextMuted))
        using (var font = Theme.UiFont(8.5f)) {
          g.InterpolationMode = InterpolationMode.HighQualityBicubic;
          g.PixelOffsetMode = PixelOffsetMode.HighQuality;
          g.DrawImage(src, drawn);
          g.DrawRectangle(border, drawn.X, drawn.Y, drawn.Width - 1, drawn.Height - 1);
          g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
          // Timestamp strip along the bottom, the same textHeight band left out of the image area
          // above.
          var textRect = new RectangleF(pad, size.Height - pad - textHeight, size.Width - pad * 2, textHeight);
          var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
          g.DrawString(File.GetLastWriteTime(path).ToString("yyyy/MM/dd HH:mm"), font, textBrush, textRect, format);
        }
        return thumb;
      }
    }

    void EditSelected() {
      // Opens at most five editors, however many items are selected.
      foreach (var path in SelectedPaths().Take(5)) app.OpenEditor(path);
    }

    void CopySelected() {
      var paths = SelectedPaths();
      if (paths.Count == 0) return;
      var data = new DataObject();
      // Shadows the list field; this is the clipboard's file list.
      var list = new StringCollection();
      list.AddRange(paths.ToArray());
      data.SetFileDropList(list);
      if (paths.Count == 1) {
        // Only a single selection also puts bitmap data on the clipboard; if loading fails, the
        // file list is still copied.
        try { data.SetImage(App.LoadBitmap(paths[0])); } catch (Exception) { }
      }
      App.SetClipboard(data);
    }

    void DragSelected() {
      var paths = SelectedPaths();
      if (paths.Count == 0) return;
      // Offers the files as a file drop that targets may only copy.
      DoDragDrop(new DataObject(DataFormats.FileDrop, paths.ToArray()), DragDropEffects.Copy);
    }

    void RevealSelected() {
      var paths = SelectedPaths();
      if (paths.Count > 0)
        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + paths[0] + "\"");
      else
        System.Diagnostics.Process.Start("explorer.exe", "\"" + app.Config.SaveDirectory + "\"");
    }

    void DeleteSelected() {
      var paths = SelectedPaths();
      if (paths.Count == 0) return;
      var result = MessageBox.Show(this, paths.Count + " 枚の画像をごみ箱に移動しますか？", "Cappy", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (result != DialogResult.Yes) return;
      foreach (var p in paths) {
        // Moves files to the recycle bin, showing only error dialogs. Cancelling such a dialog
        // raises OperationCanceledException, which skips that file; IO errors are reported per
        // file and the loop carries on.
        try { FileSystem.DeleteFile(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); }
        catch (OperationCanceledException) { }
        catch (IOException ex) { MessageBox.Show(this, ex.Message, "Cappy"); }
      }
      // Runs even if some deletions failed, so the grid matches what is on disk.
      Reload(null);
    }

    /// <summary>
    /// Handled at form level so the shortcuts work whichever control has focus; returning true
    /// stops the key from going further.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      switch (keyData) {
        case Keys.Control | Keys.C: CopySelected(); return true;
        case Keys.Delete: DeleteSelected(); return true;
        case Keys.F5: Reload(null); return true;
        case Keys.Control | Keys.A:
          foreach (ListViewItem i in list.Items) i.Selected = true;
          return true;
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
      // Invalidates any running thumbnail worker before the form goes away.
      generation++;
      base.OnFormClosed(e);
    }
  }

  // Per-monitor DPI awareness, falling back to system DPI awareness on older Windows.
  public static class Dpi {
    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    public static void Enable() {
      try {
        // On systems without this entry point, the call throws EntryPointNotFoundException and the
        // code falls back to system DPI awareness; it also falls back if the call returns false.
        if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; // PER_MONITOR_AWARE_V2
      } catch (EntryPointNotFoundException) { }
      SetProcessDPIAware();
    }
  }
}
