/*
 * Drives the screenshot editor through its private members by reflection, always on the shared UI
 * thread. `Call` and `Get` reach private instance methods and fields. `Drag` turns image
 * coordinates into screen positions with the editor's current scale and offset, then replays a
 * press, any moves and a release. The first test covers several paths against a local server: the
 * Pro gate, every drawing tool, moving and resizing, colour undo and redo, and the numbering of
 * saved copies. The other tests check hit testing and handle resizing on bare shapes, the bounds
 * of the mosaic, and that empty clicks are dropped while undo restores a moved shape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Cappy.Tests {
    public class EditorTests {
        /// <summary>
        /// Only instance members are found, so a private static method or field would come back
        /// null.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// A misspelt name makes `GetMethod` return null, and the test then fails with a
        /// NullReferenceException rather than a clear message.
        /// </summary>
        static object Call(Editor ed, string name, params object[] args) {
            return TestEnv.Ui(() => typeof(Editor).GetMethod(name, Private).Invoke(ed, args));
        }

        /// <summary>
        /// The cast unboxes value types, so T must be exactly the field's type: asking for a double
        /// from a float field throws.
        /// </summary>
        static T Get<T>(Editor ed, string name) { return TestEnv.Ui(() => (T)typeof(Editor).GetField(name, Private).GetValue(ed)); }

        static List<Shape> Shapes(Editor ed) { return Get<List<Shape>>(ed, "shapes"); }

        // Presses at the first image point, moves through the rest and lets go at the last, as the mouse would.
        static void Drag(Editor ed, params float[] xy) {
            // `UpdateView` runs first so that scale and offset match the current layout before any
            // point is converted.
            Call(ed, "UpdateView");
            float s = Get<float>(ed, "scale");
            var off = Get<PointF>(ed, "offset");
            // Screen = offset + image × scale, rounded half up by `Floor(v + 0.5)`. For example,
            // offset 10, scale 1.5 and image x 15 give 10 + 22.5 + 0.5 = 33, so 33.
            Func<int, MouseEventArgs> at = i => new MouseEventArgs(MouseButtons.Left, 1,
                (int)Math.Floor(off.X + xy[i] * s + 0.5f), (int)Math.Floor(off.Y + xy[i + 1] * s + 0.5f), 0);
            Call(ed, "CanvasMouseDown", null, at(0));
            for (int i = 2; i < xy.Length; i += 2) Call(ed, "CanvasMouseMove", null, at(i));
            // With a single pair there are no moves, and the press and release land on the same
            // pixel, which makes a plain click.
            Call(ed, "CanvasMouseUp", null, at(xy.Length - 2));
        }

        // Screen pixels are whole, so an image point comes back within one pixel of the one asked for.
        static void Near(float x, float y, PointF p) {
            Assert.InRange(p.X, x - 1, x + 1);
            Assert.InRange(p.Y, y - 1, y + 1);
        }

        /// <summary>
        /// Takes the last open Editor, on the basis that the one `OpenEditor` just showed is
        /// appended to `OpenForms`.
        /// </summary>
        static Editor Open(App app, string file) {
            return TestEnv.Ui(() => { app.OpenEditor(file); return Application.OpenForms.OfType<Editor>().Last(); });
        }

        /// <summary>
        /// Even-parity pixels are black and the rest carry x and y as red and green, so
        /// neighbouring pixels always differ. `Color.FromArgb` throws for channels above 255, so w
        /// and h must stay at or below 256.
        /// </summary>
        static Bitmap Checker(int w, int h) {
            var bmp = new Bitmap(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) bmp.SetPixel(x, y, (x + y) % 2 == 0 ? Color.Black : Color.FromArgb(x, y, 255));
            return bmp;
        }

        [Fact]
        public async Task EditJobBehindProDrawsAndSavesNumberedCopies() {
            using (var server = TestEnv.StartServer()) {
                string email = "editor@example.com";
                var signup = await ServerApi.Json(server.Url, "POST", "/api/signup", null, new { email, password = "password1" });
                // The signup token and a free plan make `OpenEditor` hit the Pro gate first;
                // `copy` is set to "none" here.
                TestEnv.FreshConfig(c => { c.server = server.Url; c.token = (string)signup["token"]; c.accountEmail = email; c.accountPlan = "free"; c.copy = "none"; });
                string dir = Path.Combine(TestEnv.Root, "edit-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "shot.png");
                using (var bmp = Checker(240, 160)) bmp.Save(file);
                App app = TestEnv.Ui(() => new App("tray"));

                // A free account gets the Pro prompt and no editor.
                Task prompt = TestEnv.UiAsync(() => app.OpenEditor(file));
                // `OpenEditor` is blocked in the modal UpgradeForm, which is why it was started
                // with `UiAsync`. Cancelling it lets the call and `prompt` finish.
                var upgrade = TestEnv.WaitForForm<UpgradeForm>();
                TestEnv.Ui(() => upgrade.DialogResult = DialogResult.Cancel);
                await prompt;
                Assert.False(TestEnv.Ui(() => Application.OpenForms.OfType<Editor>().Any()));

                server.SetPlan(email, "pro");
                TestEnv.Ui(() => app.Account.Refresh());
                // `IsPro` is polled because the refreshed plan may arrive after `Refresh` returns.
                Assert.True(TestEnv.WaitUntil(() => app.Account.IsPro));
                var ed = Open(app, file);
                Drag(ed, 20, 20, 50, 40, 80, 60);                      // arrow, the default tool
                Call(ed, "SelectTool", Tool.Rect); Drag(ed, 100, 20, 180, 80);
                Call(ed, "SelectTool", Tool.Pen); Drag(ed, 20, 100, 40, 120, 60, 100);
                Call(ed, "SelectTool", Tool.Mosaic); Drag(ed, 120, 100, 170, 150);
                Call(ed, "SelectTool", Tool.Text); Drag(ed, 200, 10);
                // The text tool's click leaves a TextBox open, and the shape exists only once
                // `EndTextEdit` commits what was typed.
                TestEnv.Ui(() => Get<TextBox>(ed, "textBox").Text = "メモ");
                Call(ed, "EndTextEdit");
                // Shapes are kept in drawing order, one per drag and one for the committed text.
                Assert.Equal(new[] { "ArrowShape", "RectShape", "PenShape", "MosaicShape", "TextShape" }, Shapes(ed).Select(s => s.GetType().Name));

                Call(ed, "SelectTool", Tool.Select);
                var rect = Shapes(ed)[1];
                // The rect drawn from (100,20) to (180,80) is dragged by (10,10) from inside, to
                // (110,30)-(190,90).
                Drag(ed, 140, 50, 150, 60);                             // move by its inside
                // Its bottom-right handle, now at (190,90), goes to (200,110): the location stays
                // (110,30) and the size becomes 90 × 80.
                Drag(ed, 190, 90, 200, 110);                            // bottom-right handle
                Near(110, 30, rect.Bounds.Location);
                Near(90, 80, new PointF(rect.Bounds.Width, rect.Bounds.Height));
                // Colour index 2 recolours the selected rect; undo brings back its earlier colour,
                // and redo applies the new one again.
                Call(ed, "SelectColor", 2);
                Call(ed, "Undo");
                Assert.Equal(Color.FromArgb(229, 57, 53), Shapes(ed)[1].Color);
                Call(ed, "Redo");
                Assert.Equal(Color.FromArgb(30, 136, 229), Shapes(ed)[1].Color);
                Call(ed, "Accept");
                // The edited image is saved beside the source with "-edit" before the extension.
                Assert.True(File.Exists(Path.Combine(dir, "shot-edit.png")));

                // Editing the file again numbers the copy; saving with nothing drawn writes nothing.
                ed = Open(app, file);
                Drag(ed, 10, 10, 60, 60);
                Call(ed, "Accept");
                ed = Open(app, file);
                Call(ed, "Accept");
                // The second save takes the suffix "-edit2", and the third Accept, with no shapes,
                // adds no file. The ordinal sort puts "shot-edit.png" before "shot-edit2.png"
                // because '.' sorts below '2'.
                Assert.Equal(new[] { "shot-edit.png", "shot-edit2.png", "shot.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                TestEnv.Close(app);
            }
        }

        [Fact]
        public void StrokeOrDirectHitAndHandleResize() {
            var box = new RectShape { Width = 4, P1 = new PointF(10, 10), P2 = new PointF(110, 90) };
            // The last argument lets a filled interior count as a hit; without it only the stroke
            // within tolerance 6 counts.
            Assert.True(box.HitTest(new PointF(60, 50), 6, true));
            Assert.False(box.HitTest(new PointF(60, 50), 6, false));      // room to draw inside
            // (15,50) is 5 from the left edge at x=10, inside tolerance 6.
            Assert.True(box.HitTest(new PointF(15, 50), 6, false));
            Assert.False(box.HitTest(new PointF(130, 50), 6, true));
            var arrow = new ArrowShape { Width = 4, A = new PointF(0, 0), B = new PointF(100, 100) };
            // (52,48) lies |52−48|/√2 ≈ 2.8 from the line y=x, so it hits; (80,20) lies about 42
            // away.
            Assert.True(arrow.HitTest(new PointF(52, 48), 6, true));
            Assert.False(arrow.HitTest(new PointF(80, 20), 6, true));

            var h = box.Handles().ToDictionary(k => k.Key, k => k.Value);
            // Handle 2 is the top-right corner and handle 7 the middle of the left edge.
            Assert.Equal(new PointF(110, 10), h[2]);
            Assert.Equal(new PointF(10, 50), h[7]);
            var origin = box.Clone();
            // Each resize starts from `origin`, so the first call to (150,200) leaves no trace.
            // Handle 4 sets the bottom-right to (130,120), giving 120 × 110 from (10,10).
            box.Resize(origin, 4, new PointF(150, 200));
            box.Resize(origin, 4, new PointF(130, 120));                  // from the origin, not the last step
            Assert.Equal(new RectangleF(10, 10, 120, 110), box.Bounds);
            // Handle 1 moves only the top edge to y=30, so the height becomes 90 − 30 = 60 and x
            // is ignored.
            box.Resize(origin, 1, new PointF(999, 30));                   // an edge moves one side only
            Assert.Equal(new RectangleF(10, 30, 100, 60), box.Bounds);
            // Handle 101 moves B to the point and leaves A at the origin.
            arrow.Resize(arrow.Clone(), 101, new PointF(50, 0));
            Assert.Equal(new PointF(0, 0), arrow.A);
            Assert.Equal(new PointF(50, 0), arrow.B);
            var text = new TextShape { Width = 5, Text = "abc" };
            var r = text.Bounds;
            text.Resize(text.Clone(), 4, new PointF(r.Right * 2, r.Bottom * 2));
            // Dragging corner handle 4 to twice the bounds' right and bottom changes
            // `EffectiveSize`, which is compared to one decimal place.
            Assert.Equal(62f, text.EffectiveSize, 1);
        }

        [Fact]
        public void MosaicChangesOnlyThePixelsUnderIt() {
            using (var source = Checker(60, 60))
            using (var result = new Bitmap(source)) {
                using (var g = Graphics.FromImage(result))
                    new MosaicShape { Width = 5, P1 = new PointF(30, 30), P2 = new PointF(10, 10) }.Draw(g, source);
                for (int y = 0; y < 60; y++)
                    for (int x = 0; x < 60; x++)
                        if (x < 10 || y < 10 || x >= 30 || y >= 30) Assert.Equal(source.GetPixel(x, y), result.GetPixel(x, y));
                Color cell = result.GetPixel(10, 10);
                // (10,10) and (19,19) fall in one mosaic cell and share its colour, which differs
                // from the source pixel.
                Assert.Equal(cell, result.GetPixel(19, 19));
                Assert.NotEqual(source.GetPixel(10, 10), cell);
            }
        }

        [Fact]
        public void EmptyClickDroppedAndUndoRestoresMovedShape() {
            Editor ed = TestEnv.Ui(() => { var e = new Editor(Checker(200, 150), "t"); e.Show(); return e; });
            // A click with the default arrow, and then one with the pen, draws nothing and pushes
            // nothing onto the undo stack.
            Drag(ed, 50, 50);
            Call(ed, "SelectTool", Tool.Pen); Drag(ed, 60, 60);
            Assert.Empty(Shapes(ed));
            Assert.Empty(Get<Stack<List<Shape>>>(ed, "undo"));

            Drag(ed, 20, 20, 40, 30, 60, 20);
            var drawn = ((PenShape)Shapes(ed)[0]).Points[0];
            // The press at (40,30) lands on the pen stroke, so even with the pen tool active the
            // shape moves by (50,50) instead of a new stroke being drawn.
            Drag(ed, 40, 30, 90, 80);                                     // any tool moves a shape by its stroke
            Near(drawn.X + 50, drawn.Y + 50, ((PenShape)Shapes(ed)[0]).Points[0]);
            Call(ed, "Undo");
            Assert.Equal(drawn, ((PenShape)Shapes(ed)[0]).Points[0]);
            TestEnv.Ui(() => { typeof(Editor).GetField("accepted", Private).SetValue(ed, true); ed.Close(); });
        }
    }
}
