/*
 * Tests the image viewer opened from the file list: stepping through a folder's images, marking on
 * close, showing pictures from inside a ZIP through a temporary copy, recovering from an
 * unreadable file, and what each key does. The constructor sets ConfigDir to a fresh root whose
 * ini starts both panes in its pics folder, and Dispose deletes that root. Tests through MainForm
 * find the ImageViewer with a timer and run their checks inside it. Others construct ImageViewer
 * directly with a callback that receives a direction and returns the neighbouring path or null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Nush
{
    [Collection("UI")]
    public class ImageViewerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "nush-iv-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly string dir;

        public ImageViewerTests()
        {
            dir = Path.Combine(root, "pics");
            Directory.CreateDirectory(dir);
            Settings.ConfigDir = root;
            // Left0 and Right0 make both panes of a new MainForm start in dir.
            File.WriteAllText(Path.Combine(root, "Nush.ini"), "[Pane]\r\nLeft0=" + dir + "\r\nRight0=" + dir + "\r\n");
        }

        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        static void Pic(string file, ImageFormat fmt, int w = 40, int h = 30)
        {
            // Every picture is filled red and is 40 by 30 by default; a Width of 40 shows that it
            // loaded.
            using (var b = new Bitmap(w, h)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(file, fmt); }
        }

        /// <summary>
        /// Searches the control tree depth first for the Pane whose Active is set, and returns null
        /// if there is none.
        /// </summary>
        static Pane ActivePane(Control c)
        {
            foreach (Control k in c.Controls)
            {
                var p = k as Pane;
                if (p != null && p.Active) return p;
                p = ActivePane(k);
                if (p != null) return p;
            }
            return null;
        }

        // Presses key on the main window; once the (modal) viewer is up, inside runs on it.
        static void WithViewer(MainForm main, Keys key, Action<ImageViewer> inside)
        {
            Exception err = null; bool seen = false;
            // The checks run from a timer tick that finds the open viewer, so they happen while
            // the viewer is up, before ForwardKey below returns.
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                var iv = Application.OpenForms.OfType<ImageViewer>().FirstOrDefault();
                if (iv == null) return;
                t.Stop(); seen = true;
                try { inside(iv); } catch (Exception ex) { err = ex; }
                // The viewer is closed here if inside did not close it, so ForwardKey can return.
                if (!iv.IsDisposed && iv.Visible) iv.Close();
            };
            t.Start();
            main.ForwardKey(key);
            // Stopping the timer again covers the case where no viewer ever appeared.
            t.Stop(); t.Dispose();
            Assert.True(seen, "viewer did not open");
            if (err != null) throw new Exception("inside the viewer", err);
        }

        [Fact]
        public void ViewWalksFolderImagesAndMarksOnClose()
        {
            // c.txt sits between the images and must be skipped when stepping.
            Pic(Path.Combine(dir, "a.png"), ImageFormat.Png);
            Pic(Path.Combine(dir, "b.jpg"), ImageFormat.Jpeg);
            File.WriteAllText(Path.Combine(dir, "c.txt"), "x");
            Pic(Path.Combine(dir, "d.gif"), ImageFormat.Gif);
            Pic(Path.Combine(dir, "e.bmp"), ImageFormat.Bmp);
            using (var main = new MainForm())
            {
                main.Show();
                Pane p = ActivePane(main);
                p.SetCursor(p.Items.FindIndex(x => x.Name == "a.png"));
                WithViewer(main, Keys.V, iv =>
                {
                    Assert.Equal(40, iv.img.Width);
                    Assert.Equal(main.RectangleToScreen(main.ClientRectangle), iv.Bounds);   // 主窓の上いっぱい
                    foreach (string n in new[] { "b.jpg", "d.gif", "e.bmp" })
                    {
                        // Right steps to the next image, skipping c.txt, and moves the pane cursor
                        // with it.
                        iv.ForwardKey(Keys.Right);
                        Assert.Equal(n, p.Current.Name);
                        Assert.Equal(Path.Combine(dir, n), iv.path);
                        Assert.NotNull(iv.img);
                    }
                    iv.ForwardKey(Keys.Right);   // 最後: そのまま
                    Assert.Equal("e.bmp", p.Current.Name);
                    // Back and Left each step back one image: from e.bmp to d.gif, then to b.jpg.
                    iv.ForwardKey(Keys.Back);
                    iv.ForwardKey(Keys.Left);
                    Assert.Equal("b.jpg", p.Current.Name);
                    // Shift+Space closes the viewer, marks b.jpg and moves the cursor up to a.png.
                    iv.ForwardKey(Keys.Shift | Keys.Space);
                });
                Assert.True(p.Items.First(x => x.Name == "b.jpg").Marked);
                Assert.Equal("a.png", p.Current.Name);
                // Enter on an image opens it too.
                WithViewer(main, Keys.Return, iv => Assert.Equal(Path.Combine(dir, "a.png"), iv.path));
                // This viewer was closed by the helper, not by a key, so nothing is marked and the
                // cursor stays.
                Assert.Equal("a.png", p.Current.Name);
                Assert.False(p.Current.Marked);
            }
        }

        [Fact]
        public void ImageInsideZipIsShownFromTempCopyWithoutNeighbours()
        {
            string src = Path.Combine(root, "p.png");
            Pic(src, ImageFormat.Png);
            using (var z = ZipFile.Open(Path.Combine(dir, "z.zip"), ZipArchiveMode.Create))
            { z.CreateEntryFromFile(src, "p.png"); z.CreateEntryFromFile(src, "q.png"); }
            using (var main = new MainForm())
            {
                main.Show();
                Pane p = ActivePane(main);
                p.SetCursor(p.Items.FindIndex(x => x.Name == "z.zip"));
                main.ForwardKey(Keys.Return);
                Assert.True(p.InArchive);
                p.SetCursor(p.Items.FindIndex(x => x.Name == "p.png"));
                WithViewer(main, Keys.V, iv =>
                {
                    // An image in a zip is opened from a copy under Archive.TempRoot.
                    Assert.StartsWith(Archive.TempRoot, iv.path);
                    Assert.Equal(40, iv.img.Width);
                    // Right finds no neighbour inside the archive, so the viewer keeps its temp
                    // copy and the pane stays on p.png.
                    iv.ForwardKey(Keys.Right);
                    Assert.StartsWith(Archive.TempRoot, iv.path);
                    Assert.Equal("p.png", p.Current.Name);
                });
            }
        }

        [Fact]
        public void BrokenImageSaysSoAndNextOneShows()
        {
            string bad = Path.Combine(dir, "bad.png"), good = Path.Combine(dir, "good.bmp");
            File.WriteAllText(bad, "not a picture");
            Pic(good, ImageFormat.Bmp);
            string next = good;
            using (var f = SystemFonts.DefaultFont)
            using (var iv = new ImageViewer(bad, f, new Rectangle(0, 0, 300, 200), d => { string r = next; next = null; return r; }))
            {
                // An unreadable file leaves img null and sets error instead of throwing.
                Assert.Null(iv.img);
                Assert.Contains("画像を読めません", iv.error);
                iv.ForwardKey(Keys.PageDown);
                // Moving to a readable image clears the error.
                Assert.Null(iv.error);
                Assert.NotNull(iv.img);
                iv.ForwardKey(Keys.PageDown);   // 先が無い: 今の画像のまま
                Assert.Equal(good, iv.path);
            }
        }

        [Fact]
        public void KeysCloseMarkAndStep()
        {
            string file = Path.Combine(dir, "k.gif");
            Pic(file, ImageFormat.Gif);
            // move is the expected MarkMove: Space marks and steps forward, Shift+Space marks and
            // steps back, and the other closing keys give 0. The arrow and page keys ask the
            // callback for a neighbour, and the viewer stays open because it returns null.
            var cases = new[] {
                new { k = Keys.Space, move = 1, closes = true }, new { k = Keys.Shift | Keys.Space, move = -1, closes = true },
                new { k = Keys.Escape, move = 0, closes = true }, new { k = Keys.Q, move = 0, closes = true },
                new { k = Keys.Return, move = 0, closes = true }, new { k = Keys.Z, move = 0, closes = false },
                new { k = Keys.Left, move = 0, closes = false }, new { k = Keys.Up, move = 0, closes = false },
                new { k = Keys.PageUp, move = 0, closes = false }, new { k = Keys.Right, move = 0, closes = false },
                new { k = Keys.Down, move = 0, closes = false } };
            foreach (var c in cases)
            {
                int asked = 0, z = 0;
                // asked records the direction passed to the callback, and returning null means
                // there is no neighbour.
                using (var iv = new ImageViewer(file, SystemFonts.DefaultFont, new Rectangle(0, 0, 200, 150), d => { asked = d; return null; }))
                {
                    // ZPressed counts Z presses; Z is handled but does not close the viewer.
                    iv.ZPressed = () => z++;
                    iv.Show();
                    // Every key in the table must be reported as handled.
                    Assert.True(iv.ForwardKey(c.k));
                    Assert.Equal(c.move, iv.MarkMove);
                    Assert.Equal(c.closes, iv.IsDisposed || !iv.Visible);
                    Assert.Equal(c.k == Keys.Z ? 1 : 0, z);
                    // Left, Up and PageUp ask for -1, Right and Down ask for +1, and the other
                    // keys never call the callback, which leaves 0.
                    int dir = c.k == Keys.Left || c.k == Keys.Up || c.k == Keys.PageUp ? -1 : c.k == Keys.Right || c.k == Keys.Down ? 1 : 0;
                    Assert.Equal(dir, asked);
                }
            }
        }

        [Fact]
        public void IsImageIgnoresCaseAndNeedsTheExtension()
        {
            // Matching ignores case and accepts long forms such as .jpeg and .tiff.
            Assert.True(ImageViewer.IsImage("X.JPEG") && ImageViewer.IsImage("a.tiff") && ImageViewer.IsImage("i.ico"));
            // Only the real extension counts, so a.png.txt is not an image and a bare "png" has no
            // extension.
            Assert.False(ImageViewer.IsImage("a.png.txt") || ImageViewer.IsImage("png"));
        }
    }
}
