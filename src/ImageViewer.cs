/*
 * Shows one image in a borderless window covering the given bounds, scaled down to fit. A bottom
 * bar shows the file name, pixel size, zoom and file size. Open loads a file into memory and
 * replaces the current image; Step asks the neighbor callback for the next or previous path and
 * opens it. ProcessCmdKey maps keys to closing, stepping or showing hints, and the owner reads
 * MarkMove after the window closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Nush
{
internal class ImageViewer : Form
{
	private readonly Panel canvas = new BufferedPanel();
	private readonly Panel bar = new BufferedPanel();
	/// <summary>
	/// Given -1 or 1, returns the path of the previous or next image, or null when there is none.
	/// </summary>
	private readonly Func<int, string> neighbor;
	private readonly Font font;
	internal string path, error;   // error: 読めなかった理由（画面に出す）
	internal Image img;
	private long size;
	private string message;
	public Action ZPressed;
	public int MarkMove;   // Space = 1、Shift+Space = -1（閉じた後に MainForm がマークして動かす）

	// 設定画面の「画像」と同じ並び
	private static readonly string[] exts = { ".bmp", ".jpg", ".jpeg", ".png", ".gif", ".tif", ".tiff", ".ico" };

	public static bool IsImage(string name)
	{
		// The comparison uses the lowercased extension, so "PHOTO.JPG" matches.
		return Array.IndexOf(exts, Path.GetExtension(name ?? "").ToLowerInvariant()) >= 0;
	}

	public ImageViewer(string file, Font font, Rectangle bounds, Func<int, string> neighbor)
	{
		this.font = font; this.neighbor = neighbor;
		FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual; Bounds = bounds;
		KeyPreview = true; ImeMode = ImeMode.Disable;
		BackColor = Theme.ViewerBg;
		canvas.Dock = DockStyle.Fill; canvas.BackColor = Theme.ViewerBg;
		bar.Dock = DockStyle.Bottom; bar.BackColor = Theme.BgLog;
		// The bar height follows the font, plus a 6-pixel margin.
		bar.Height = TextRenderer.MeasureText("Ag", font).Height + 6;
		canvas.Paint += PaintImage; bar.Paint += PaintBar;
		canvas.Resize += (s, e) => bar.Invalidate();   // 倍率の表示が変わる
		Controls.Add(canvas); Controls.Add(bar);
		Open(file);
	}

	// ---- 読み込み ----------------------------------------------------
	private void Open(string file)
	{
		path = file; error = null; size = 0;
		// The previous image is released before loading, even if the new load then fails.
		if (img != null) { img.Dispose(); img = null; }
		// Any failure leaves img null with the reason in error, which PaintImage then draws in
		// place of the image.
		try
		{
			// The bytes are read into memory first, so the file is not kept locked while shown.
			var ms = new MemoryStream();
			// Other programs may still write or delete the file while it is being read.
			using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				fs.CopyTo(ms);
			size = ms.Length;
			ms.Position = 0;
			// Image.FromStream needs its stream for the image's lifetime; copying into a new
			// Bitmap detaches the result, so the temporary image can be disposed.
			using (var im = Image.FromStream(ms)) img = new Bitmap(im);
		}
		catch (Exception ex) { error = "画像を読めません: " + ex.Message; }
		canvas.Invalidate(); bar.Invalidate();
	}

	private void Step(int d)
	{
		string o = neighbor != null ? neighbor(d) : null;
		// A successful step clears the notice; a failed step keeps the current image and shows the
		// notice.
		if (o != null) { message = null; Open(o); }
		else { message = "前後に表示できる画像がありません"; bar.Invalidate(); }
	}

	// 窓に収まる大きさ（拡大はしない）で中央に置く
	private static Rectangle Fit(Size im, Size area)
	{
		// The scale is capped at 1, so small images stay at actual size. A 4000×3000 image in a
		// 1000×700 area gets 0.2333, becoming 933×700 placed at 33,0; Max(1, …) guards against
		// zero dimensions.
		double k = Math.Min(1.0, Math.Min((double)area.Width / Math.Max(1, im.Width), (double)area.Height / Math.Max(1, im.Height)));
		int w = Math.Max(1, (int)Math.Round(im.Width * k)), h = Math.Max(1, (int)Math.Round(im.Height * k));
		return new Rectangle((area.Width - w) / 2, (area.Height - h) / 2, w, h);
	}

	// ---- 描画 --------------------------------------------------------
	private void PaintImage(object s, PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(Theme.ViewerBg);
		if (img == null)
		{
			TextRenderer.DrawText(g, error ?? "", font, canvas.ClientRectangle, Theme.Err,
				TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			return;
		}
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		g.PixelOffsetMode = PixelOffsetMode.HighQuality;
		g.DrawImage(img, Fit(img.Size, canvas.ClientSize));
	}

	private void PaintBar(object s, PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(Theme.BgLog);
		var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
		// Zoom is the fitted width over the real width, so the example above shows 23%.
		string info = (img != null ? img.Width + " × " + img.Height + "　"
			+ Fit(img.Size, canvas.ClientSize).Width * 100 / Math.Max(1, img.Width) + "%　" : "")
			+ Pane.FormatSize(size);
		int infoW = TextRenderer.MeasureText(info, font).Width + 20;
		string left = message ?? Path.GetFileName(path);
		TextRenderer.DrawText(g, left, font,
			new Rectangle(10, 0, bar.Width - infoW - 20, bar.Height), message != null ? Theme.Busy : Theme.HeaderAct,
			flags | TextFormatFlags.PathEllipsis);
		TextRenderer.DrawText(g, info, font, new Rectangle(bar.Width - infoW, 0, infoW - 10, bar.Height),
			Theme.Dim, flags | TextFormatFlags.Right);
	}

	// ---- キー --------------------------------------------------------
	// ヒントから渡されたキーも、ここで処理する
	public bool ForwardKey(Keys k)
	{
		var m = new Message();
		// Runs the same key handling as keys pressed in this window.
		return ProcessCmdKey(ref m, k);
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		var key = keyData & Keys.KeyCode;
		bool shift = (keyData & Keys.Shift) != 0;
		// Alt combinations (Alt+F4) go on as usual; Ctrl ones are swallowed.
		if ((keyData & Keys.Alt) != 0) return base.ProcessCmdKey(ref msg, keyData);
		// Ctrl chords do nothing but are reported as handled.
		if ((keyData & Keys.Control) != 0) return true;
		switch (key)
		{
			case Keys.Escape: case Keys.Q: case Keys.Return: Close(); return true;
			case Keys.Space: MarkMove = shift ? -1 : 1; Close(); return true;
			case Keys.Z: if (ZPressed != null) ZPressed(); return true;
			case Keys.Left: case Keys.Up: case Keys.PageUp: case Keys.Back: Step(-1); return true;
			case Keys.Right: case Keys.Down: case Keys.PageDown: Step(1); return true;
		}
		// Unhandled keys are swallowed, as in TextViewer.
		return true;
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Activates the window and focuses the canvas so the first key press reaches this window.
		Activate();
		canvas.Focus();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && img != null) { img.Dispose(); img = null; }
		base.Dispose(disposing);
	}
}
}
