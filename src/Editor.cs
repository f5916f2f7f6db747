/*
 * Implements an image annotation window: the constructor copies the given bitmap into `source`,
 * and every committed `Shape` in `shapes` is drawn over it into the cached bitmap `layer`, which
 * the canvas paints scaled and centred. Mouse handlers on the canvas create shapes with the
 * current tool, or drag, resize and select existing ones. Every change goes through `PushUndo` (a
 * deep-cloned snapshot) before the edit, then `Rebuild` to redraw `layer`. Text is typed into a
 * temporary `TextBox` placed over the canvas and becomes a `TextShape` in `EndTextEdit`. `Accept`
 * passes a copy of the finished `layer` to the `Saved` event and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Cappy {
  /// <summary>
  /// Holds the shape list, the undo and redo history, and the view transform (`scale`, `offset`)
  /// that maps canvas pixels to image pixels.
  /// </summary>
  public class Editor : Form {
    /// <summary>
    /// Shared by the colour buttons, the context-menu colour list and `SetSelection`, which finds a
    /// shape's colour here by index.
    /// </summary>
    static readonly Color[] Palette = {
      Color.FromArgb(229, 57, 53),
      Color.FromArgb(253, 216, 53),
      Color.FromArgb(30, 136, 229),
      Color.FromArgb(67, 160, 71),
      Color.Black,
      Color.White
    };
    /// <summary>
    /// Kept index-aligned with `Palette`; each swatch button and colour menu item takes its label
    /// from the same index.
    /// </summary>
    static readonly string[] PaletteNames = { "赤", "黄", "青", "緑", "黒", "白" };
    /// <summary>
    /// Stroke widths in image pixels, indexed by the width buttons and keys 1 to 3. For text, the
    /// size is `width * 5 + 6`, so these give 21, 31 and 46 pixels.
    /// </summary>
    static readonly float[] Widths = { 3f, 5f, 8f };

    /// <summary>
    /// A private 32bpp ARGB copy of the caller's image, never drawn on. Each `Rebuild` starts again
    /// from it.
    /// </summary>
    readonly Bitmap source;
    readonly float dpi;
    readonly ToolStrip toolbar;
    readonly Canvas canvas;

    /// <summary>
    /// Drawing order is list order: the last shape is drawn on top, and `HitShape` checks it first.
    /// </summary>
    List<Shape> shapes = new List<Shape>();
    /// <summary>
    /// Each entry is a whole list of shapes. `PushUndo` pushes deep clones, so later edits to the
    /// live shapes don't change a saved state.
    /// </summary>
    readonly Stack<List<Shape>> undo = new Stack<List<Shape>>();
    readonly Stack<List<Shape>> redo = new Stack<List<Shape>>();
    Bitmap layer;
    Shape current, selected;
    /// <summary>
    /// The handle number being dragged, or -1 when a drag moves the whole shape instead of resizing
    /// it.
    /// </summary>
    int dragHandle = -1;
    Tool tool = Tool.Arrow;
    Color color = Palette[0];
    float width = Widths[1];
    /// <summary>
    /// Screen pixels per image pixel, recomputed in `UpdateView` on every paint and never above 1.
    /// </summary>
    float scale = 1f;
    /// <summary>
    /// Canvas position of the image's top-left corner. With `scale`, it gives screen = offset +
    /// image * scale.
    /// </summary>
    PointF offset;
    readonly Dictionary<Tool, ToolStripButton> toolButtons = new Dictionary<Tool, ToolStripButton>();
    readonly List<ToolStripButton> colorButtons = new List<ToolStripButton>();
    readonly List<ToolStripButton> widthButtons = new List<ToolStripButton>();
    ToolStripButton undoButton, redoButton, deleteButton;

    ContextMenuStrip contextMenu;
    Timer flashTimer;
    /// <summary>
    /// Set by `Accept` so that `OnFormClosing` doesn't ask before discarding work that was just
    /// saved.
    /// </summary>
    bool accepted;
    bool confirmedClose;
    /// <summary>
    /// The bitmap is a new copy of `layer`. The flag is true only when at least one shape was
    /// drawn.
    /// </summary>
    public event Action<Bitmap, bool> Saved;

    /// <summary>
    /// The order of steps matters: `hint` and the toolbar must exist before `Rebuild` and the
    /// `Select*` calls. `PlaceWindow` runs last, because it measures the finished toolbar and hint
    /// bar.
    /// </summary>
    public Editor(Bitmap image, string title) {
      source = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
      // Drawing into a fresh ARGB bitmap gives the editor its own pixels in one known format,
      // independent of the caller's bitmap.
      using (var g = Graphics.FromImage(source)) g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
      // The factor used for every size in this form. For example, 144 dpi gives 1.5, so the
      // 28-pixel hint bar becomes 42 pixels.
      using (var g = CreateGraphics()) dpi = g.DpiX / 96f;

      Text = title + " - Cappy";
      AutoScaleMode = AutoScaleMode.None;
      KeyPreview = true;
      StartPosition = FormStartPosition.Manual;
      Theme.ApplyWindow(this);

      toolbar = Theme.Toolbar(dpi);
      BuildToolbar();

      hint = new Label {
        Dock = DockStyle.Bottom, Height = (int)(28 * dpi),
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding((int)(12 * dpi), 0, 0, 0),
        BackColor = Theme.Surface, ForeColor = Theme.TextMuted,
        Font = Theme.UiFont(9f, FontStyle.Regular)
      };

      canvas = new Canvas {
        Dock = DockStyle.Fill,
        BackColor = Theme.Canvas,
        Cursor = Cursors.Cross
      };
      canvas.Paint += CanvasPaint;
      canvas.MouseDown += CanvasMouseDown;
      canvas.MouseMove += CanvasMouseMove;
      canvas.MouseUp += CanvasMouseUp;
      canvas.MouseDoubleClick += CanvasDoubleClick;

      // 重ね順に注意。Fill を先に add しないと toolbar/hint が canvas の背後に潜る。
      Controls.Add(canvas);
      Controls.Add(toolbar);
      Controls.Add(hint);

      // Builds the first `layer` before anything paints. `SelectColor(0)` and `SelectWidth(1)`
      // then only set the buttons, since nothing is selected or being edited yet.
      Rebuild();
      SelectTool(Tool.Arrow);
      SelectColor(0);
      SelectWidth(1);
      UpdateHint();
      PlaceWindow();
    }

    void PlaceWindow() {
      // ウィンドウは「ツールバーが折り返さずに収まる幅」と「画像 + 枠 + ツールバー + ヒント欄」を足した大きさにし、
      // 作業領域の 92% を上限とする
      var area = Screen.FromPoint(Cursor.Position).WorkingArea;
      int pad = (int)(24 * dpi);

      // Example at dpi 1: a 1000×600 image and a toolbar preferring 700 pixels give toolbarWidth
      // 716 and a client width of max(1024, 716) = 1024.
      int toolbarWidth = toolbar.GetPreferredSize(Size.Empty).Width + (int)(16 * dpi);
      int width = Math.Max(source.Width + pad, toolbarWidth);
      int height = source.Height + pad + toolbar.PreferredSize.Height + hint.Height;
      ClientSize = new Size(width, height);

      int maxW = (int)(area.Width * 0.92), maxH = (int)(area.Height * 0.92);
      // The client size is set first so that the window frame is included. The outer `Size` is
      // then clamped to 92% of the screen the cursor is on.
      Size = new Size(Math.Min(Width, maxW), Math.Min(Height, maxH));
      MinimumSize = new Size(Math.Min(toolbarWidth, maxW), (int)(320 * dpi));
      Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
    }

    // ---------- ツールバー ----------
    T Add<T>(T item, string tip, EventHandler onClick) where T : ToolStripButton {
      if (tip != null) item.ToolTipText = tip;
      item.Click += onClick;
      toolbar.Items.Add(item);
      return item;
    }

    /// <summary>
    /// Adds the items left to right: tools, colours, widths, undo/redo and delete. Save, cancel and
    /// copy are right-aligned and set never to overflow, so they stay visible when the window is
    /// narrow.
    /// </summary>
    void BuildToolbar() {
      var tools = new[] {
        Tuple.Create(Tool.Select, "選択", "V", "select"),
        Tuple.Create(Tool.Arrow, "矢印", "A", "arrow"),
        Tuple.Create(Tool.Rect, "四角", "R", "rect"),
        Tuple.Create(Tool.Pen, "ペン", "P", "pen"),
        Tuple.Create(Tool.Text, "文字", "T", "text"),
        Tuple.Create(Tool.Mosaic, "モザイク", "M", "mosaic")
      };
      foreach (var t in tools) {
        var tl = t.Item1;
        // `tl` is copied per iteration so each click handler selects its own tool rather than the
        // loop's last value.
        toolButtons[tl] = Add(new IconButton(t.Item2, t.Item4, dpi), t.Item2 + " (" + t.Item3 + ")", delegate { SelectTool(tl); });
      }
      // 選択ツールは追加説明(ドラッグ移動できること)を付けるため、上書きする
      toolButtons[Tool.Select].ToolTipText = "選択 (V)\n描いたものは、どのツールでもドラッグで移動できます";
      toolbar.Items.Add(new ToolStripSeparator());

      for (int i = 0; i < Palette.Length; i++) {
        int idx = i;
        colorButtons.Add(Add(new SwatchButton(Palette[i], PaletteNames[i], dpi), null, delegate { SelectColor(idx); }));
      }
      toolbar.Items.Add(new ToolStripSeparator());

      string[] widthLabels = { "細", "中", "太" };
      for (int i = 0; i < Widths.Length; i++) {
        int idx = i;
        widthButtons.Add(Add(new IconButton(widthLabels[i], null, dpi, false), "太さ・文字の大きさ: " + widthLabels[i] + " (" + (i + 1) + ")", delegate { SelectWidth(idx); }));
      }
      toolbar.Items.Add(new ToolStripSeparator());

      undoButton = Add(new IconButton("元に戻す", "undo", dpi, false, true), "元に戻す (Ctrl+Z)", delegate { Undo(); });
      redoButton = Add(new IconButton("やり直し", "redo", dpi, false, true), "やり直し (Ctrl+Y)", delegate { Redo(); });
      toolbar.Items.Add(new ToolStripSeparator());

      deleteButton = Add(new IconButton("削除", "trash", dpi, false), "選択中のものを削除 (Delete)", delegate { DeleteSelected(); });
      deleteButton.Enabled = false;

      var save = new IconButton("保存", "check", dpi, true);
      save.ToolTipText = "保存 (Enter / Ctrl+S)";
      save.Alignment = ToolStripItemAlignment.Right;
      save.Click += delegate { Accept(); };

      var cancel = new IconButton("キャンセル", "close", dpi, false, true);
      cancel.ToolTipText = "キャンセル (Esc)";
      cancel.Alignment = ToolStripItemAlignment.Right;
      cancel.Click += delegate { Close(); };

      // 編集した画像をクリップボードにコピーする操作
      var copyImage = new IconButton("コピー", "copy", dpi, false);
      copyImage.ToolTipText = "編集した画像をクリップボードにコピー (Ctrl+C)";
      copyImage.Alignment = ToolStripItemAlignment.Right;
      copyImage.Click += delegate { CopyImage(); };

      // Only these three buttons are set never to overflow.
      save.Overflow = cancel.Overflow = copyImage.Overflow = ToolStripItemOverflow.Never;
      toolbar.Items.Add(save);
      toolbar.Items.Add(cancel);
      toolbar.Items.Add(copyImage);
    }

    readonly Label hint;

    /// <summary>
    /// Also keeps the delete button's enabled state in step with `selected`, since every selection
    /// change ends up here. The null checks cover calls made before the controls exist.
    /// </summary>
    void UpdateHint() {
      if (deleteButton != null) deleteButton.Enabled = (selected != null);
      if (hint == null) return;
      if (flashTimer != null && flashTimer.Enabled) return; // 一時表示を優先する
      if (textBox != null) {
        hint.Text = "文字を入力 ・ Enter で改行 ・ 外側をクリック / Esc / Ctrl+Enter で確定 ・ 色や太さのボタンで見た目を変更";
        return;
      }
      if (selected == null)
        hint.Text = "ドラッグで描画 ・ 描いたものはドラッグで移動、クリックで選択 ・ 右クリックでメニュー ・ Enter で保存";
      else {
        hint.Text = "ハンドルをドラッグでサイズ変更 ・ 上のボタンまたは右クリックで複製・削除 ・ 矢印キーで微調整 ・ Esc で選択解除" + (selected is TextShape ? " ・ ダブルクリックで文字を編集" : "");
      }
    }

    Cursor ToolCursor {
      get {
        if (tool == Tool.Select) return Cursors.Default;
        if (tool == Tool.Text) return Cursors.IBeam;
        return Cursors.Cross;
      }
    }

    /// <summary>
    /// Changes only the active tool and its checked button. It doesn't touch the selection or any
    /// shape.
    /// </summary>
    void SelectTool(Tool t) {
      tool = t;
      foreach (var kv in toolButtons) kv.Value.Checked = (kv.Key == t);
      canvas.Cursor = ToolCursor;
    }
    /// <summary>
    /// With a text edit open, the colour only recolours the text box and leaves history alone.
    /// Otherwise a selected shape whose colour differs is recoloured as one undo step.
    /// </summary>
    void SelectColor(int i) {
      color = Palette[i];
      for (int c = 0; c < colorButtons.Count; c++) colorButtons[c].Checked = (c == i);
      if (textBox != null) {
        // テキスト編集中は、開いている文字入力欄の色もその場で変える
        ApplyTextBoxColor();
        textBox.Focus();
        return;
      }
      // The colour comparison keeps a click on the shape's existing colour from adding an empty
      // undo step.
      if (selected != null && selected.Color != color) {
        PushUndo();
        selected.Color = color;
        Rebuild();
      }
    }
    /// <summary>
    /// During a text edit, it swaps the box's font for the new size and disposes the old font, then
    /// refits the box. Otherwise it resizes the selected shape as one undo step.
    /// </summary>
    void SelectWidth(int i) {
      width = Widths[i];
      for (int c = 0; c < widthButtons.Count; c++) widthButtons[c].Checked = (c == i);
      if (textBox != null) {
        // テキスト編集中は、太さを入力欄の文字の大きさに反映する
        var old = textBox.Font;
        textBox.Font = TextBoxFont(width * 5f + 6f);
        old.Dispose();
        LayoutTextBox();
        textBox.Focus();
        return;
      }
      var ts = selected as TextShape;
      // A text shape with its own `FontSize` is reset even when its width already matches, so that
      // the width buttons control its size again.
      if (selected != null && (selected.Width != width || (ts != null && ts.FontSize > 0f))) {
        PushUndo();
        selected.Width = width;
        if (ts != null) ts.FontSize = 0f; // 太さの指定に戻す
        Rebuild();
      }
    }

    /// <summary>
    /// Leaves `color`/`width` unchanged when the shape's value isn't in `Palette`/`Widths` (IndexOf
    /// returns -1); in that case no button is checked.
    /// </summary>
    void SetSelection(Shape s) {
      selected = s;
      if (s != null) {
        // 選択した図形の属性を、以降の既定値としてボタンに反映する
        int ci = Array.IndexOf(Palette, s.Color);
        for (int i = 0; i < colorButtons.Count; i++) colorButtons[i].Checked = (i == ci);
        int wi = Array.IndexOf(Widths, s.Width);
        for (int i = 0; i < widthButtons.Count; i++) widthButtons[i].Checked = (i == wi);
        if (ci >= 0) color = Palette[ci];
        if (wi >= 0) width = Widths[wi];
      }
      UpdateHint();
      canvas.Invalidate();
    }

    // ---------- 図形リスト・元に戻す ----------
    List<Shape> Snapshot() { return shapes.Select(s => s.Clone()).ToList(); }

    /// <summary>
    /// Must run before a change is made, since it records the state to go back to. It clears redo,
    /// because a new edit makes the redo states unreachable.
    /// </summary>
    void PushUndo() {
      undo.Push(Snapshot());
      redo.Clear();
    }

    /// <summary>
    /// The restored list becomes the live list. The selection is cleared because it may point into
    /// the list being replaced.
    /// </summary>
    void Restore(List<Shape> state) {
      shapes = state;
      selected = null;
      UpdateHint();
      Rebuild();
    }

    void Undo() {
      if (undo.Count == 0) return;
      // The live list is pushed without cloning. That is enough, because `shapes` points at
      // another list afterwards.
      redo.Push(shapes);
      Restore(undo.Pop());
    }

    void Redo() {
      if (redo.Count == 0) return;
      undo.Push(shapes);
      Restore(redo.Pop());
    }

    void UpdateHistoryButtons() {
      undoButton.Enabled = undo.Count > 0;
      redoButton.Enabled = redo.Count > 0;
    }

    /// <summary>
    /// Removal is by reference, so it deletes the selected instance itself.
    /// </summary>
    void DeleteSelected() {
      if (selected == null) return;
      PushUndo();
      shapes.Remove(selected);
      selected = null;
      UpdateHint();
      Rebuild();
    }

    /// <summary>
    /// The clone is shifted by `16 / scale` image pixels, which is always 16 screen pixels. At
    /// scale 0.5 that is 32 image pixels.
    /// </summary>
    void DuplicateSelected() {
      if (selected == null) return;
      PushUndo();
      var copy = selected.Clone();
      float d = 16f / scale; // 複製は元と見分けが付くように少しずらす
      copy.Offset(d, d);
      shapes.Add(copy);
      Rebuild();
      SetSelection(copy);
    }

    /// <summary>
    /// Moving to the end of the list draws the shape last, and the front of the list draws it
    /// first. `HitShape` scans from the end, so clicks follow this order.
    /// </summary>
    void MoveSelectedInStack(bool toFront) {
      if (selected == null) return;
      PushUndo();
      shapes.Remove(selected);
      if (toFront) shapes.Add(selected);
      else shapes.Insert(0, selected);
      Rebuild();
    }

    void SetSelectedColor(int index) {
      if (selected == null) return;
      SelectColor(index);
    }

    // 編集した画像をクリップボードに渡す
    void CopyImage() {
      // SetClipboard hands over a copy, so the layer may be disposed and replaced on the next
      // Rebuild.
      App.SetClipboard(layer);
      Flash("画像をクリップボードにコピーしました");
    }

    // 操作ヒントの代わりに一定時間だけメッセージを出す。
    // 表示中は UpdateHint がヒントを書き換えず、時間が来たら UpdateHint を呼び直して元に戻す。
    void Flash(string message) {
      // The timer is made once and reused. On each tick it stops itself, restores the muted colour
      // and lets `UpdateHint` write the normal hint again.
      if (flashTimer == null) {
        flashTimer = new Timer { Interval = 2200 };
        flashTimer.Tick += delegate {
          flashTimer.Stop();
          hint.ForeColor = Theme.TextMuted;
          UpdateHint();
        };
      }
      // Stopping before starting restarts the 2200 ms interval, so repeated messages each stay up
      // for the full time.
      flashTimer.Stop();
      hint.Text = "✓ " + message;
      hint.ForeColor = Theme.Accent;
      flashTimer.Start();
    }

    /// <summary>
    /// Square menu icon of 16 pixels scaled by dpi, in the theme text colour.
    /// </summary>
    Image MenuIcon(string name) { return Icons.Render(name, Theme.Text, (int)(16 * dpi)); }

    /// <summary>
    /// A filled circle with a border line. The caller owns the bitmap, which the next
    /// `ShowContextMenu` disposes through the item images.
    /// </summary>
    Bitmap SwatchIcon(Color c) {
      int size = (int)(16 * dpi);
      var bmp = new Bitmap(size, size);
      using (var g = Graphics.FromImage(bmp))
      using (var brush = new SolidBrush(c)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.FillEllipse(brush, 1, 1, size - 3, size - 3);
        using (var pen = new Pen(Theme.Border)) g.DrawEllipse(pen, 1, 1, size - 3, size - 3);
      }
      return bmp;
    }

    // 図形の上なら図形の操作を、背景ならコピー・保存・元に戻す操作を並べる
    void ShowContextMenu(Point location) {
      // Each right-click builds a new menu, so the previous one is torn down here first.
      if (contextMenu != null) {
        // Disposing a menu leaves its item images and font, made anew for each menu, so they go here.
        foreach (ToolStripItem item in contextMenu.Items) {
          var colors = item as ToolStripMenuItem;
          if (colors != null && colors.HasDropDownItems) foreach (ToolStripItem swatch in colors.DropDownItems) swatch.Image.Dispose();
          if (item.Image != null) item.Image.Dispose();
        }
        contextMenu.Dispose();
        contextMenu.Font.Dispose();
      }
      contextMenu = new ContextMenuStrip {
        Renderer = new ThemedRenderer(),
        Font = Theme.UiFont(9.5f, FontStyle.Regular),
        ForeColor = Theme.Text, BackColor = Theme.Surface
      };
      Func<string, string, string, Action, ToolStripMenuItem> add = (text, icon, keys, action) => {
        var item = new ToolStripMenuItem(text, icon == null ? null : MenuIcon(icon), delegate { action(); });
        if (keys != null) item.ShortcutKeyDisplayString = keys;
        return item;
      };

      // A shape under the cursor is selected first, so that the duplicate, delete and order
      // commands act on it.
      var hit = HitShape(ToImage(location));
      if (hit != null) {
        SetSelection(hit);
        var hitText = hit as TextShape;
        if (hitText != null) contextMenu.Items.Add(add("文字を編集", "text", "ダブルクリック", () => BeginTextEdit(hitText, hitText.Pos)));
        contextMenu.Items.Add(add("複製", "copy", "Ctrl+D", DuplicateSelected));
        contextMenu.Items.Add(add("削除", "trash", "Delete", DeleteSelected));
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(add("最前面へ", null, null, () => MoveSelectedInStack(true)));
        contextMenu.Items.Add(add("最背面へ", null, null, () => MoveSelectedInStack(false)));
        var colors = new ToolStripMenuItem("色を変更");
        for (int i = 0; i < Palette.Length; i++) {
          int idx = i;
          var item = new ToolStripMenuItem(PaletteNames[i], SwatchIcon(Palette[i]), delegate { SetSelectedColor(idx); });
          item.Checked = (selected.Color == Palette[i]);
          colors.DropDownItems.Add(item);
        }
        colors.DropDown.BackColor = Theme.Surface; colors.DropDown.ForeColor = Theme.Text;
        contextMenu.Items.Add(colors);
        contextMenu.Items.Add(new ToolStripSeparator());
      } else if (selected != null) SetSelection(null);
      contextMenu.Items.Add(add("画像をコピー", "copy", "Ctrl+C", CopyImage));
      contextMenu.Items.Add(add("保存して閉じる", "check", "Enter", Accept));

      // Undo and redo appear only on the background menu, with their enabled state taken from the
      // stacks at the moment the menu opens.
      if (hit == null) {
        contextMenu.Items.Add(new ToolStripSeparator());
        var undoItem = add("元に戻す", "undo", "Ctrl+Z", Undo);
        undoItem.Enabled = undo.Count > 0;
        var redoItem = add("やり直し", "redo", "Ctrl+Y", Redo);
        redoItem.Enabled = redo.Count > 0;
        contextMenu.Items.Add(undoItem);
        contextMenu.Items.Add(redoItem);
      }

      contextMenu.Show(canvas, location);
    }

    // ---------- 描画 ----------
    void Rebuild(Shape exclude = null) {
      // Redraws the whole image. `exclude` leaves out the shape being dragged or edited, which the
      // paint handler draws live on top instead.
      if (layer != null) layer.Dispose();
      layer = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
      using (var g = Graphics.FromImage(layer)) {
        g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
        foreach (var s in shapes) if (s != exclude) s.Draw(g, source);
      }
      // Every edit path ends in `Rebuild`, so this one call keeps the undo and redo buttons
      // current.
      UpdateHistoryButtons();
      canvas.Invalidate();
    }

    /// <summary>
    /// Adds a finished shape as one undo step.
    /// </summary>
    void Commit(Shape s) {
      PushUndo();
      shapes.Add(s);
      Rebuild();
    }

    /// <summary>
    /// `EndTextEdit` runs first so that text still being typed is committed into `shapes` and
    /// `layer`.
    /// </summary>
    void Accept() {
      EndTextEdit();
      accepted = true;
      selected = null;
      Rebuild();
      // `new Bitmap(layer)` hands over an independent copy, since `layer` is disposed on the next
      // `Rebuild` or on `Dispose`.
      if (Saved != null) Saved(new Bitmap(layer), shapes.Count > 0);
      Close();
    }

    /// <summary>
    /// Fits the image inside the canvas minus a 12·dpi margin on each side and centres it. Images
    /// that already fit are never enlarged.
    /// </summary>
    void UpdateView() {
      int pad = (int)(12 * dpi);
      float cw = canvas.ClientSize.Width, ch = canvas.ClientSize.Height;
      // Example: an 800×600 canvas at dpi 1 with a 1600×900 image gives min(776/1600, 576/900) =
      // 0.485. The offset is then (12, 81.75).
      scale = Math.Min(1f, Math.Min((cw - pad * 2) / source.Width, (ch - pad * 2) / source.Height));
      // A canvas smaller than its margins gives a zero or negative scale. The floor keeps
      // `ToImage` from dividing by zero.
      if (scale <= 0) scale = 0.01f;
      offset = new PointF((cw - source.Width * scale) / 2f, (ch - source.Height * scale) / 2f);
    }

    /// <summary>
    /// The inverse of the paint transform. At offset (12, 81.75) and scale 0.5, the point (112,
    /// 181.75) maps to image point (200, 200).
    /// </summary>
    PointF ToImage(Point p) { return new PointF((p.X - offset.X) / scale, (p.Y - offset.Y) / scale); }

    /// <summary>
    /// Returns the topmost shape under the point, or null. `direct` is true only with the Select
    /// tool and is passed through to each shape's `HitTest`.
    /// </summary>
    Shape HitShape(PointF p) {
      // The tolerance is 6 screen pixels converted to image pixels, so it feels the same at any
      // zoom.
      float tol = 6f * dpi / scale;
      bool direct = tool == Tool.Select;
      for (int i = shapes.Count - 1; i >= 0; i--)
        if (shapes[i].HitTest(p, tol, direct)) return shapes[i];
      return null;
    }

    /// <summary>
    /// Compares each handle in a square of ±7·dpi screen pixels. On overlap, the first handle
    /// `Handles()` yields wins.
    /// </summary>
    int HandleAt(PointF p) {
      if (selected == null) return -1;
      float r = 7f * dpi / scale;
      foreach (var h in selected.Handles())
        if (Math.Abs(h.Value.X - p.X) <= r && Math.Abs(h.Value.Y - p.Y) <= r) return h.Key;
      return -1;
    }

    /// <summary>
    /// Handles 0 to 7 get the matching resize cursor; any other number gets the hand cursor.
    /// </summary>
    static Cursor HandleCursor(int h) {
      switch (h) {
        case 0: case 4: return Cursors.SizeNWSE;
        case 2: case 6: return Cursors.SizeNESW;
        case 1: case 5: return Cursors.SizeNS;
        case 3: case 7: return Cursors.SizeWE;
        default: return Cursors.Hand;
      }
    }

    // ---------- キャンバス操作 ----------
    void CanvasPaint(object sender, PaintEventArgs e) {
      // The view is recomputed on every paint, so a resize of the window changes the zoom without
      // a separate handler. The open text box is moved to match.
      UpdateView();
      if (textHost != null) LayoutTextBox();
      var g = e.Graphics;
      g.Clear(canvas.BackColor);
      g.TranslateTransform(offset.X, offset.Y);
      g.ScaleTransform(scale, scale);
      // Smooth filtering applies only when the image is shrunk. At scale 1, pixels are copied
      // exactly.
      g.InterpolationMode = scale < 1f ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
      g.PixelOffsetMode = PixelOffsetMode.Half;
      g.DrawImage(layer, new Rectangle(0, 0, source.Width, source.Height));
      g.PixelOffsetMode = PixelOffsetMode.Default;
      // Shapes being dragged or drawn aren't in `layer`, so they are drawn here on top of it in
      // image coordinates.
      if (dragging != null) dragging.Draw(g, source);
      if (current != null) current.Draw(g, source);

      if (selected != null) {
        // 矢印には枠を描かず、ハンドルだけで示す
        if (!(selected is ArrowShape)) {
          var b = selected.Bounds;
          g.SmoothingMode = SmoothingMode.None;
          // 白の実線 + アクセント色の点線(画像の色と同化しない二重表示)
          using (var outline = new Pen(Color.White, 1f / scale))
          using (var dash = new Pen(Theme.Accent, 1f / scale)) {
            dash.DashStyle = DashStyle.Dash;
            g.DrawRectangle(outline, b.X, b.Y, b.Width, b.Height);
            g.DrawRectangle(dash, b.X, b.Y, b.Width, b.Height);
          }
        }
        // 番号が 100 以上のハンドルは丸、それ以外は四角で描く
        float hs = 9f * dpi / scale;
        // Handle size and border width are divided by `scale`, so they stay the same on screen at
        // any zoom.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(Color.White))
        using (var border = new Pen(Theme.Accent, 1.8f / scale))
          foreach (var h in selected.Handles()) {
            var pt = h.Value;
            var r = new RectangleF(pt.X - hs / 2f, pt.Y - hs / 2f, hs, hs);
            if (h.Key >= 100) { g.FillEllipse(fill, r); g.DrawEllipse(border, r); }
            else { g.FillRectangle(fill, r); g.DrawRectangle(border, r.X, r.Y, r.Width, r.Height); }
          }
      }
      DrawFloatingBar(g);
    }

    // 選択中の図形から少し離して複製・削除ボタンを置く。図形を動かすとボタンも追随する。
    // 上にはみ出る場合は図形の下側へ置く。
    void DrawFloatingBar(Graphics g) {
      // Cleared first, so that while the bar is hidden (nothing selected, or a drag under way)
      // clicks can't land on stale rectangles.
      floatDuplicate = floatDelete = RectangleF.Empty;
      if (selected == null || dragging != null) return;
      // The bar is laid out in canvas pixels, and `FloatButtonAt` tests against raw mouse
      // coordinates, so the image transform is dropped here.
      g.ResetTransform();
      var b = selected.Bounds;
      var bounds = RectangleF.FromLTRB(
        offset.X + b.Left * scale, offset.Y + b.Top * scale,
        offset.X + b.Right * scale, offset.Y + b.Bottom * scale);
      float size = 30f * dpi, gap = 4f * dpi, pad = 4f * dpi;
      float barW = size * 2 + gap + pad * 2, barH = size + pad * 2;
      // The bar is right-aligned with the shape, kept inside the canvas, and at least 4 pixels
      // from the left edge.
      float x = Math.Max(4f, Math.Min(bounds.Right - barW, canvas.ClientSize.Width - barW - 4f));
      float y = bounds.Top - barH - 10f * dpi;
      // When there is no room above the shape, the bar moves below it, clamped to the bottom of
      // the canvas.
      if (y < 4f) y = Math.Min(bounds.Bottom + 10f * dpi, canvas.ClientSize.Height - barH - 4f);
      var bar = new RectangleF(x, y, barW, barH);
      floatDuplicate = new RectangleF(x + pad, y + pad, size, size);
      floatDelete = new RectangleF(x + pad + size + gap, y + pad, size, size);

      g.SmoothingMode = SmoothingMode.AntiAlias;
      using (var path = Theme.RoundRect(new RectangleF(bar.X, bar.Y + 2 * dpi, bar.Width, bar.Height), barH / 2f))
      using (var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
        g.FillPath(shadow, path);
      using (var path = Theme.RoundRect(bar, barH / 2f))
      using (var fill = new SolidBrush(Theme.Surface))
      using (var pen = new Pen(Theme.Border)) {
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
      }
      DrawFloatButton(g, floatDuplicate, "copy", floatHover == 0, false);
      DrawFloatButton(g, floatDelete, "trash", floatHover == 1, true);
    }

    /// <summary>
    /// The delete button is tinted with its fixed danger colour only while hovered. The icon bitmap
    /// is made for each paint and disposed right after.
    /// </summary>
    void DrawFloatButton(Graphics g, RectangleF r, string icon, bool hover, bool danger) {
      var dangerColor = Color.FromArgb(0xE5, 0x39, 0x35);
      if (hover)
        using (var brush = new SolidBrush(danger ? Color.FromArgb(Theme.Dark ? 70 : 35, dangerColor) : Theme.Hover))
          g.FillEllipse(brush, r);
      int size = (int)(18 * dpi);
      using (var bmp = Icons.Render(icon, hover && danger ? dangerColor : Theme.Text, size))
        g.DrawImage(bmp, r.X + (r.Width - size) / 2f, r.Y + (r.Height - size) / 2f, size, size);
    }

    /// <summary>
    /// Returns 0 for duplicate, 1 for delete and -1 for neither, using the rectangles from the last
    /// paint.
    /// </summary>
    int FloatButtonAt(Point p) {
      if (floatDuplicate.Contains(p)) return 0;
      if (floatDelete.Contains(p)) return 1;
      return -1;
    }

    /// <summary>
    /// Priority order is: floating buttons, then handles of the selection, then any shape (with any
    /// tool), and only then a new drawing with the current tool.
    /// </summary>
    void CanvasMouseDown(object sender, MouseEventArgs e) {
      // A click while text is being edited only ends the edit. It doesn't also start a drawing or
      // a selection.
      if (textBox != null) { EndTextEdit(); return; }
      if (e.Button != MouseButtons.Left) return;
      var p = ToImage(e.Location);

      int fb = FloatButtonAt(e.Location);
      if (fb == 0) { DuplicateSelected(); return; }
      if (fb == 1) { DeleteSelected(); return; }

      int handle = HandleAt(p);
      if (handle >= 0) {
        dragHandle = handle;
        // The resize works from this fixed copy of the start state on each move, so changes don't
        // build up from move to move.
        resizeOrigin = selected.Clone();
        dragging = selected;
        dragLast = p;
        dragSnapshot = Snapshot();
        // The dragged shape is left out of `layer` and drawn live in `CanvasPaint` until the mouse
        // is released.
        Rebuild(selected);
        canvas.Capture = true;
        return;
      }

      var hit = HitShape(p);
      if (hit != null) {
        SetSelection(hit);
        dragging = hit;
        dragLast = p;
        // The snapshot goes on the undo stack only on the first real move, so a plain click to
        // select adds no history.
        dragSnapshot = Snapshot();
        Rebuild(hit);
        canvas.Capture = true;
        return;
      }
      // Clicking empty space always drops the selection, even with the Select tool.
      if (selected != null) SetSelection(null);

      switch (tool) {
        case Tool.Select: return;
        case Tool.Text: BeginTextEdit(null, p); return;
        case Tool.Pen: {
          var pen = new PenShape { Color = color, Width = width };
          pen.Points.Add(p);
          current = pen;
          break;
        }
        case Tool.Arrow: current = new ArrowShape { Color = color, Width = width, A = p, B = p }; break;
        case Tool.Rect: current = new RectShape { Color = color, Width = width, P1 = p, P2 = p }; break;
        case Tool.Mosaic: current = new MosaicShape { Color = color, Width = width, P1 = p, P2 = p }; break;
      }
      canvas.Capture = true;
    }

    void CanvasMouseMove(object sender, MouseEventArgs e) {
      var p = ToImage(e.Location);
      if (dragging != null) {
        // A move event at the same image point changes nothing, so it neither pushes the snapshot
        // nor repaints.
        if (p.X == dragLast.X && p.Y == dragLast.Y) return;
        if (dragSnapshot != null) { undo.Push(dragSnapshot); redo.Clear(); dragSnapshot = null; UpdateHistoryButtons(); }
        if (dragHandle >= 0) dragging.Resize(resizeOrigin, dragHandle, p);
        else dragging.Offset(p.X - dragLast.X, p.Y - dragLast.Y);
        dragLast = p;
        canvas.Invalidate();
        return;
      }
      // Without a drag or drawing, this only updates hover state and the cursor. The float bar is
      // repainted only when the hovered button changes.
      if (current == null) {
        int fh = FloatButtonAt(e.Location);
        if (fh != floatHover) { floatHover = fh; canvas.Invalidate(); }
        if (fh >= 0) { canvas.Cursor = Cursors.Hand; return; }
        int h = HandleAt(p);
        canvas.Cursor = h >= 0 ? HandleCursor(h) : (HitShape(p) != null ? Cursors.SizeAll : ToolCursor);
        return;
      }
      var arrow = current as ArrowShape;
      var box = current as BoxShape;
      var pen = current as PenShape;
      if (arrow != null) arrow.B = p;
      else if (box != null) box.P2 = p;
      else if (pen != null) pen.Points.Add(p);
      canvas.Invalidate();
    }

    void CanvasMouseUp(object sender, MouseEventArgs e) {
      // The context menu opens on release, and only when no drag or drawing is under way.
      if (e.Button == MouseButtons.Right && dragging == null && current == null) {
        ShowContextMenu(e.Location);
        return;
      }
      if (e.Button != MouseButtons.Left) return;
      canvas.Capture = false;
      if (dragging != null) {
        dragging = null;
        dragSnapshot = null;
        dragHandle = -1;
        resizeOrigin = null;
        Rebuild();
        return;
      }
      if (current == null) return;
      // Feeds the release point through the move handler so that the shape ends where the button
      // was let go.
      CanvasMouseMove(sender, e);
      var done = current;
      current = null;
      // A shape whose `IsEmpty` is true is dropped without an undo step; only the live preview is
      // cleared.
      if (!done.IsEmpty) Commit(done);
      else canvas.Invalidate();
    }

    /// <summary>
    /// Any tool can open an existing text shape for editing by double-clicking it.
    /// </summary>
    void CanvasDoubleClick(object sender, MouseEventArgs e) {
      var text = HitShape(ToImage(e.Location)) as TextShape;
      if (text != null) BeginTextEdit(text, text.Pos);
    }

    // ---------- 文字入力 ----------
    TextBox textBox;
    /// <summary>
    /// Bordered panel holding `textBox`. The two are set and cleared together, and non-null means a
    /// text edit is open.
    /// </summary>
    Panel textHost;
    TextShape editingText; // null なら新規
    PointF editingPos;

    /// <summary>
    /// Set from mouse down to mouse up. While set, the shape is excluded from `layer`.
    /// </summary>
    Shape dragging;       // ドラッグ移動中の図形
    PointF dragLast;
    List<Shape> dragSnapshot;

    Shape resizeOrigin;               // ドラッグ開始時の図形状態(伸縮の起点)

    // 選択中の図形から少し離して表示する操作ボタン(複製・削除)
    RectangleF floatDuplicate = RectangleF.Empty;
    RectangleF floatDelete = RectangleF.Empty;
    int floatHover = -1;

    /// <summary>
    /// The box shows text at its on-screen size, which is the image size times `scale`, with a
    /// minimum of 6 pixels.
    /// </summary>
    Font TextBoxFont(float sizeInImagePixels) {
      return new Font(TextShape.TextFamily, Math.Max(6f, sizeInImagePixels * scale), FontStyle.Bold, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// `editingPos` is in image coordinates and is turned into canvas pixels again at every layout.
    /// </summary>
    void BeginTextEdit(TextShape existing, PointF pos) {
      // Commits any edit already open, so only one text box ever exists.
      EndTextEdit();
      editingText = existing;
      editingPos = existing != null ? existing.Pos : pos;

      if (existing != null) {
        // 既存の文字は、その文字の色・太さを反映してから編集する。
        SetSelection(null);
        int ci = Array.IndexOf(Palette, existing.Color);
        if (ci >= 0) SelectColor(ci);
        int wi = Array.IndexOf(Widths, existing.Width);
        if (wi >= 0) {
          width = Widths[wi];
          for (int i = 0; i < widthButtons.Count; i++) widthButtons[i].Checked = (i == wi);
        }
        Rebuild(exclude: existing);
      }
      // New text starts at `width * 5 + 6` image pixels, for example 31 at the default width of 5.
      float size = existing != null ? existing.EffectiveSize : width * 5f + 6f;

      textBox = new TextBox {
        Multiline = true,
        AcceptsReturn = true,
        AcceptsTab = false,
        WordWrap = false,
        ScrollBars = ScrollBars.None,
        BorderStyle = BorderStyle.None,
        Font = TextBoxFont(size),
        Dock = DockStyle.Fill,
        Text = existing != null ? existing.Text.Replace("\n", "\r\n") : ""
      };
      textHost = new Panel {
        BackColor = Theme.Accent,
        Padding = new Padding(Math.Max(1, (int)(2 * dpi)))
      };
      textHost.Controls.Add(textBox);
      ApplyTextBoxColor();
      textBox.TextChanged += delegate { LayoutTextBox(); };
      textBox.KeyDown += delegate(object s2, KeyEventArgs ke) {
        if (ke.KeyCode == Keys.Escape || (ke.KeyCode == Keys.Enter && ke.Control)) {
          ke.SuppressKeyPress = true;
          EndTextEdit();
        }
      };
      canvas.Controls.Add(textHost);
      LayoutTextBox();
      textBox.Focus();
      // Puts the caret after any existing text.
      textBox.SelectionStart = textBox.TextLength;
      UpdateHint();
    }

    // 明るい色(黄・白)でも下地ボックスの上なら読める
    void ApplyTextBoxColor() {
      if (textBox == null) return;
      textBox.ForeColor = color;
      textBox.BackColor = color.GetBrightness() > 0.75f ? Color.FromArgb(0x2d, 0x30, 0x35) : Color.White;
    }

    /// <summary>
    /// Sizes the host panel to the measured text and keeps it placed over `editingPos` at the
    /// current zoom.
    /// </summary>
    void LayoutTextBox() {
      if (textBox == null) return;
      string text = textBox.Text;
      // An empty text or a trailing line break would measure too small. The extra space keeps a
      // blank last line and an empty box their size.
      if (text.Length == 0 || text.EndsWith("\n")) text += " ";
      var measured = TextRenderer.MeasureText(text, textBox.Font, Size.Empty,
        TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
      int pad = textHost.Padding.Left;
      // One font height of slack is added to the width, so the box doesn't clip the next character
      // before `TextChanged` relayouts it.
      int w = measured.Width + textBox.Font.Height + pad * 2;
      int h = measured.Height + (int)(textBox.Font.Height * 0.35f) + pad * 2;
      // The panel is shifted up and left by its padding plus 2 pixels.
      int x = (int)(offset.X + editingPos.X * scale) - pad - 2;
      int y = (int)(offset.Y + editingPos.Y * scale) - pad - 2;
      textHost.Bounds = new Rectangle(x, y, Math.Max(w, (int)(60 * dpi)), h);
    }

    /// <summary>
    /// Turns the box's text into a shape change: a new shape, an edit, or a removal when the text
    /// is blank. An edit that changes nothing adds no undo step.
    /// </summary>
    void EndTextEdit() {
      if (textBox == null) return;
      var box = textBox;
      var host = textHost;
      // The fields are cleared before the box is torn down, so any call back into this method
      // during teardown returns at the null check.
      textBox = null; textHost = null;
      // Line breaks are made `\n` and trailing breaks and spaces are dropped. For example, "Hi\r\n
      // \r\n" becomes "Hi".
      string text = box.Text.Replace("\r\n", "\n").TrimEnd('\n', ' ');
      canvas.Controls.Remove(host);
      host.Dispose();
      // Disposing the box leaves the font that BeginTextEdit or SelectWidth made for it.
      box.Font.Dispose();
      var existing = editingText;
      editingText = null;

      // Clearing an existing text removes the shape as one undo step.
      if (existing != null) {
        bool empty = text.Trim().Length == 0;
        // 編集した文字・色・太さを反映する
        bool changed = empty || text != existing.Text || existing.Color != color || existing.Width != width;
        if (changed) {
          PushUndo();
          if (empty) shapes.Remove(existing);
          else {
            // 太さが変わったらフォント指定は解除して、太さボタンの値に従う
            if (existing.Width != width) existing.FontSize = 0f;
            existing.Text = text;
            existing.Color = color;
            existing.Width = width;
          }
        }
        Rebuild();
        SetSelection(empty ? null : existing); // 編集後も図形を選択状態に残す
      } else if (text.Trim().Length > 0) {
        var t = new TextShape { Color = color, Width = width, Pos = editingPos, Text = text };
        Commit(t);
        SetSelection(t); // 文字入力後も選択状態に残す
      } else {
        canvas.Invalidate();
      }
      UpdateHint();
      // Takes focus away from the canvas controls so the form's key shortcuts apply again.
      ActiveControl = null;
    }

    // 矢印キーによる微調整
    void NudgeSelected(float dx, float dy) {
      // Each key press is its own undo step. The distance is in image pixels, not screen pixels.
      PushUndo();
      selected.Offset(dx, dy);
      Rebuild();
    }

    /// <summary>
    /// Handles the shortcuts before the focused control sees them.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      // While the text box has focus, every key except Escape and Ctrl+Enter goes to it, so
      // letters like V or A type text instead of switching tools.
      if (textBox != null && textBox.Focused) {
        if (keyData == Keys.Escape || keyData == (Keys.Enter | Keys.Control)) { EndTextEdit(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
      }
      if (selected != null) {
        // Shift moves by 10 instead of 1. Shift is masked out so that both plain and shifted
        // arrows match.
        float step = (keyData & Keys.Shift) != 0 ? 10f : 1f;
        switch (keyData & ~Keys.Shift) {
          case Keys.Left: NudgeSelected(-step, 0); return true;
          case Keys.Right: NudgeSelected(step, 0); return true;
          case Keys.Up: NudgeSelected(0, -step); return true;
          case Keys.Down: NudgeSelected(0, step); return true;
        }
      }
      // Only exact key combinations match. For example, Shift+V falls through to the base handling
      // instead of picking the Select tool.
      switch (keyData) {
        case Keys.Enter:
        case Keys.Control | Keys.S: Accept(); return true;
        case Keys.Escape:
          if (selected != null) { SetSelection(null); return true; }
          Close(); return true;
        case Keys.Delete:
        // Backspace also deletes the selection; with nothing selected, `DeleteSelected` does
        // nothing.
        case Keys.Back: DeleteSelected(); return true;
        case Keys.Control | Keys.C: CopyImage(); return true;
        case Keys.Control | Keys.D: DuplicateSelected(); return true;
        case Keys.V: SelectTool(Tool.Select); return true;
        case Keys.A: SelectTool(Tool.Arrow); return true;
        case Keys.R: SelectTool(Tool.Rect); return true;
        case Keys.P: SelectTool(Tool.Pen); return true;
        case Keys.T: SelectTool(Tool.Text); return true;
        case Keys.M: SelectTool(Tool.Mosaic); return true;
        case Keys.D1: SelectWidth(0); return true;
        case Keys.D2: SelectWidth(1); return true;
        case Keys.D3: SelectWidth(2); return true;
        case Keys.Control | Keys.Z: Undo(); return true;
        case Keys.Control | Keys.Y:
        case Keys.Control | Keys.Shift | Keys.Z: Redo(); return true;
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Setting `TopMost` and then clearing it brings the window forward once without keeping it
    /// always on top.
    /// </summary>
    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // 他のウィンドウの裏に隠れないよう前面に出す
      TopMost = true; Activate(); TopMost = false;
    }

    /// <summary>
    /// `EndTextEdit` runs first so that pending text is counted in `shapes.Count`. The question is
    /// asked only for unsaved drawings.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
      EndTextEdit();
      // `confirmedClose` keeps the question from being asked again if closing starts a second time
      // after the user agreed.
      if (!accepted && !confirmedClose && shapes.Count > 0) {
        var r = MessageBox.Show(this, "編集内容を破棄して閉じますか？", "Cappy",
          MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) { e.Cancel = true; return; }
        confirmedClose = true;
      }
      base.OnFormClosing(e);
    }

    /// <summary>
    /// Frees the two bitmaps this form made: its copy of the image and the last composed layer.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        source.Dispose();
        if (layer != null) layer.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
