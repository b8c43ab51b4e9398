/*
 * Shows one file in a borderless viewer window and lets the user scroll, search, select, copy,
 * re-decode and, in limited cases, edit it. Open reads the bytes up to a size cap, and Decode
 * either turns them into a hex dump or guesses an encoding and splits the text into rawLines.
 * Expand then builds the tab-expanded display lines, Measure sizes the font cells, and Rewrap maps
 * each visual row to a logical line through the parallel lists vLine, vStart and vLen. PaintText
 * draws from those lists, and selection points (display column, logical line) are mapped back to
 * raw columns through tabMap when text is copied. ProcessCmdKey sends every key to a handler, and
 * StartEdit swaps in a TextBox that saves only when re-encoding gives back the original bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Nush
{
/// <summary>
/// Form with two buffered panels: canvas fills the window and is painted by hand, and bar is docked
/// at the bottom for the file name or a message plus encoding and line info.
/// </summary>
internal class TextViewer : Form
{
	/// <summary>
	/// The key handlers write to this shared prefs object (Tab, Wrap, LineSpace, CrMark, TabMark,
	/// LineNo), so the caller sees those changes too.
	/// </summary>
	private readonly ViewerPrefs vp;
	private readonly Panel canvas = new BufferedPanel();
	private readonly Panel bar = new BufferedPanel();
	/// <summary>
	/// Called with -1 or +1 on Alt+Up/Down; it returns the path of the previous or next file, or
	/// null when there is none.
	/// </summary>
	private readonly Func<int, string> neighbor;
	private readonly Action<string> openEditor;
	private string path;
	/// <summary>
	/// The bytes read, at most MaxMB megabytes; SaveEdit compares against them and replaces them.
	/// </summary>
	private byte[] raw;
	/// <summary>
	/// truncated is set when the file is longer than the cap; it blocks editing and shows " -" in
	/// the bar.
	/// </summary>
	private bool truncated, binary;
	private Encoding enc;
	private string encName;
	private List<string> lines = new List<string>();      // 表示用（Tab 展開）
	private List<string> rawLines = new List<string>();   // 検索・コピー用
	private List<int> vStart = new List<int>();           // 折返し行 → 論理行の開始位置
	/// <summary>
	/// vLine[vi] is the logical line of visual row vi, and its values never decrease, so FindIndex
	/// on it returns the first row of a line.
	/// </summary>
	private List<int> vLine = new List<int>();
	private List<int> vLen = new List<int>();
	/// <summary>
	/// top is the first visual row on screen; hscroll is the number of display characters skipped
	/// on the left when lines are not wrapped.
	/// </summary>
	private int top, hscroll;
	private Font font;
	/// <summary>
	/// cellW is the width of one digit, rowH the row height including LineSpace, and gutterW the
	/// line-number column width (0 when hidden or binary).
	/// </summary>
	private int cellW, rowH, gutterW;
	private string search;
	// 選択（文字単位・表示上の位置）
	private Point selA = new Point(-1, -1), selB = new Point(-1, -1);
	private bool selecting;
	/// <summary>
	/// Only lines containing a tab get an entry; each array has one more element than the expanded
	/// string, and the last element maps to the raw line length.
	/// </summary>
	private Dictionary<int, int[]> tabMap = new Dictionary<int, int[]>(); // 表示位置 → 元の位置
	public Action ZPressed;
	/// <summary>
	/// Decoded text without the BOM; it stays null for binary files, and StartEdit refuses to edit
	/// in that case.
	/// </summary>
	private string fullText;
	/// <summary>
	/// Number of BOM bytes at the start of raw; SaveEdit copies them back in front of the new body.
	/// </summary>
	private int bomBytes;
	private TextBox editor;
	private bool editing;
	private bool editDirty;
	/// <summary>
	/// Set after the first save so that the .bak copy is attempted only once per viewer.
	/// </summary>
	private bool backedUp;
	/// <summary>
	/// When set, this replaces the file name on the left of the bar; most keys clear it.
	/// </summary>
	private string message;
	/// <summary>
	/// Set to the path by Enter-with-Shift or E just before Close, so the caller can read it once
	/// the form has closed.
	/// </summary>
	public string EditorRequest;
	/// <summary>
	/// Line ending used when saving edits, chosen by StartEdit from the file's own newlines.
	/// </summary>
	private string eol = "\r\n";

	public TextViewer(string file, ViewerPrefs prefs, Font fallbackFont, Rectangle bounds,
		Func<int, string> neighbor, Action<string> openEditor)
	{
		// The font is created before Open because Decode calls Measure, which needs it to size
		// cells and the bar.
		vp = prefs; this.neighbor = neighbor; this.openEditor = openEditor;
		FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual; Bounds = bounds;
		KeyPreview = true; ImeMode = ImeMode.Disable;
		canvas.ImeMode = ImeMode.Disable;
		BackColor = Theme.ViewerBg;
		font = MakeFont(vp.FontName, vp.FontSize, fallbackFont);

		canvas.Dock = DockStyle.Fill; canvas.BackColor = Theme.ViewerBg;
		bar.Dock = DockStyle.Bottom; bar.BackColor = Theme.BgLog;
		canvas.Paint += PaintText; bar.Paint += PaintBar;
		// A positive wheel delta (rolling away from the user) scrolls up three rows, and a
		// negative one scrolls down three.
		canvas.MouseWheel += (s, e) => Scroll(e.Delta > 0 ? -3 : 3);
		canvas.Cursor = Cursors.IBeam;
		canvas.MouseDown += (s, e) => {
			if (e.Button != MouseButtons.Left) return;
			var p = PosAt(e.Location);
			if (p.Y < 0) return;
			// Shift-click moves only selB, which extends an existing selection; a plain click
			// collapses both ends to the clicked point.
			if ((ModifierKeys & Keys.Shift) != 0 && selA.Y >= 0) selB = p; else { selA = p; selB = p; }
			// Capturing the mouse keeps MouseMove coming when the pointer leaves the canvas, which
			// drag-scrolling below needs.
			selecting = true; canvas.Capture = true; canvas.Invalidate();
		};
		canvas.MouseMove += (s, e) => {
			if (!selecting) return;
			// Dragging above or below the canvas scrolls one row per move event, and PosAt clamps
			// the point to a row.
			if (e.Y < 0) Scroll(-1);
			else if (e.Y > canvas.ClientSize.Height) Scroll(1);
			var p = PosAt(e.Location);
			if (p.Y >= 0 && p != selB) { selB = p; canvas.Invalidate(); }
		};
		canvas.MouseUp += (s, e) => {
			if (!selecting) return; selecting = false; canvas.Capture = false;
			// A click without a drag leaves selA equal to selB, so HasSel is false and no hint is
			// shown.
			if (HasSel) { message = "Ctrl+C でコピー"; bar.Invalidate(); }
		};
		// The DoubleClick event carries no location, so the current cursor position is converted
		// instead.
		canvas.DoubleClick += (s, e) => SelectWordAt(canvas.PointToClient(Control.MousePosition));
		// Cols depends on the canvas width, so a resize has to rebuild the wrapped rows.
		canvas.Resize += (s, e) => { Rewrap(); canvas.Invalidate(); };
		Controls.Add(canvas); Controls.Add(bar);
		Open(file, null);
	}

	private static Font MakeFont(string name, float size, Font fallback)
	{
		// 指定のフォントがなければ代わりのフォントを使う
		if (!string.IsNullOrEmpty(name))
		{
			var f = new Font(name, size);
			// When the requested family is not installed, the created Font reports a different
			// Name, which is how a missing font is detected here.
			if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
			f.Dispose();
		}
		return new Font(fallback.FontFamily, size);
	}

	// ---- 読み込み ----------------------------------------------------
	private void Open(string file, Encoding force)
	{
		// path is set before reading so the bar and later edits have it even when the read fails.
		path = file;
		// The cast to long comes before multiplying; e.g. MaxMB 10 gives 10,485,760 bytes.
		long max = (long)vp.MaxMB * 1024 * 1024;
		try
		{
			// Sharing ReadWrite and Delete lets the file open while another process is writing or
			// deleting it.
			using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
				FileShare.ReadWrite | FileShare.Delete))
			{
				long len = fs.Length;
				int n = (int)Math.Min(len, max);
				raw = new byte[n];
				int got = 0;
				// Read can return fewer bytes than asked for, so the loop keeps going until n
				// bytes are in or Read returns 0.
				while (got < n)
				{
					int r = fs.Read(raw, got, n - got);
					if (r <= 0) break;
					got += r;
				}
				truncated = len > n;
			}
		}
		catch (Exception ex) { raw = new byte[0]; truncated = false; message = "読めません: " + ex.Message; }
		Decode(force);
	}

	private void Decode(Encoding force)
	{
		int bom; bool bin;
		// A forced encoding never treats the file as binary.
		if (force != null) { enc = force; bin = false; bom = 0; }
		else enc = Detect(raw, out bom, out bin);
		// With a forced encoding, a BOM is skipped only if it matches that code page; forcing
		// UTF-8 on a UTF-16 BOM file decodes the BOM bytes as text.
		if (force != null)
		{
			bom = 0;
			if (force.CodePage == 65001 && raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) bom = 3;
			else if (force.CodePage == 1200 && raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) bom = 2;
			else if (force.CodePage == 1201 && raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF) bom = 2;
		}

		rawLines = new List<string>();
		fullText = null; bomBytes = 0;

		// Binary content becomes hex-dump lines and fullText stays null, so it cannot be edited.
		if (bin)
		{
			encName = "バイナリ";
			HexDump();
		}
		else
		{
			encName = EncName(enc);
			string all;
			// Decoding starts after the BOM so no BOM character appears in the text.
			try { all = enc.GetString(raw, bom, raw.Length - bom); }
			catch { all = Encoding.Default.GetString(raw); }
			fullText = all; bomBytes = bom;
			int st = 0;
			// Lines are split on LF and the CR just before it is dropped; a lone CR stays in the
			// line. "a\r\nb\nc" gives "a","b","c", and a final newline adds no empty last line.
			for (int i = 0; i < all.Length; i++)
			{
				if (all[i] == '\n')
				{
					rawLines.Add(all.Substring(st, i > st && all[i - 1] == '\r' ? i - st - 1 : i - st));
					st = i + 1;
				}
			}
			if (st < all.Length) rawLines.Add(all.Substring(st).TrimEnd('\r'));
			// Empty input still produces one empty line, so later code can index rawLines[0].
			if (rawLines.Count == 0) rawLines.Add("");
		}
		// Expand does not read binary, but Measure and Rewrap do, so binary is assigned between
		// them.
		Expand();
		binary = bin;
		// Any previous scroll, hit and selection refer to the old content and are reset.
		top = 0; hscroll = 0; hitLine = -1; ClearSel();
		Measure(); Rewrap();
		Invalidate(true);
	}

	private void HexDump()
	{
		var sb = new StringBuilder();
		// Each row covers 16 bytes: an 8-digit hex offset, two spaces, 16 hex pairs with an extra
		// space after the eighth, a space, then ASCII with non-printables as '.'. A 20-byte file
		// gives rows at 00000000 and 00000010, the second holding 4 bytes.
		for (int i = 0; i < raw.Length; i += 16)
		{
			sb.Clear();
			sb.Append(i.ToString("X8")).Append("  ");
			for (int k = 0; k < 16; k++)
			{
				if (i + k < raw.Length) sb.Append(raw[i + k].ToString("X2")).Append(' ');
				else sb.Append("   ");
				if (k == 7) sb.Append(' ');
			}
			sb.Append(' ');
			for (int k = 0; k < 16 && i + k < raw.Length; k++)
			{
				byte c = raw[i + k];
				sb.Append(c >= 0x20 && c < 0x7F ? (char)c : '.');
			}
			rawLines.Add(sb.ToString());
		}
		if (rawLines.Count == 0) rawLines.Add("");
	}

	private static string EncName(Encoding e)
	{
		switch (e.CodePage)
		{
			case 65001: return "UTF-8";
			case 1200: return "UTF-16LE";
			case 1201: return "UTF-16BE";
			case 932: return "Shift_JIS";
			case 20932:
			case 51932: return "EUC-JP";
			case 50220:
			case 50222: return "JIS";
			// Code pages without a label here show the encoding's WebName.
			default: return e.WebName;
		}
	}

	private static Encoding Get(int cp)
	{
		// If the code page is unavailable, the system default encoding is used instead.
		try { return Encoding.GetEncoding(cp); }
		catch { return Encoding.Default; }
	}

	// 文字コードと形式の見当をつける
	private static Encoding Detect(byte[] b, out int bom, out bool binary)
	{
		// Checks run in order: BOMs, UTF-16 by zero-byte position, binary, ISO-2022-JP escapes,
		// strict UTF-8, then a Shift_JIS versus EUC-JP score. Only the first 64 KiB are examined.
		bom = 0; binary = false;
		if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) { bom = 3; return new UTF8Encoding(false); }
		if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) { bom = 2; return Encoding.Unicode; }
		if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) { bom = 2; return Encoding.BigEndianUnicode; }
		int n = Math.Min(b.Length, 65536);
		int zeroEven = 0, zeroOdd = 0, ctrl = 0;
		for (int i = 0; i < n; i++)
		{
			byte c = b[i];
			// Zero bytes are counted by even or odd position; other control bytes count as ctrl,
			// except TAB through CR and ESC.
			if (c == 0) { if ((i & 1) == 0) zeroEven++; else zeroOdd++; }
			else if (c < 0x09 || (c > 0x0D && c < 0x20 && c != 0x1B)) ctrl++;
		}
		// For ASCII text in UTF-16LE, each character's high byte 0 sits at an odd index, so
		// zeroOdd is about n/2, well above n/4.
		if (n >= 4 && zeroOdd > n / 4 && zeroEven < n / 50) return Encoding.Unicode;     // 0x00 が奇数番目に片寄る＝UTF-16LE
		if (n >= 4 && zeroEven > n / 4 && zeroOdd < n / 50) return Encoding.BigEndianUnicode;
		// Any zero byte that does not fit the UTF-16 pattern, or more than 5% control bytes (51 of
		// 1000), marks the file as binary.
		if (zeroEven + zeroOdd > 0 || ctrl > n / 20) { binary = true; return Encoding.ASCII; }
		// ISO-2022-JP（ESC $ や ESC ( を含む）
		for (int i = 0; i + 2 < n; i++)
			if (b[i] == 27 && (b[i + 1] == '$' || b[i + 1] == '(') ) return Get(50220);
		// UTF-8 として正しいか
		try { new UTF8Encoding(false, true).GetString(b, 0, n - TrailCut(b, n)); return new UTF8Encoding(false); }
		catch { }
		// Shift_JIS と EUC-JP のどちららしいか
		int sjis = 0, euc = 0;
		// Pairs are scored at every byte offset, so they overlap; a tie, including 0 to 0, picks
		// Shift_JIS.
		for (int i = 0; i + 1 < n; i++)
		{
			byte c = b[i], d = b[i + 1];
			if ((c >= 0x81 && c <= 0x9F || c >= 0xE0 && c <= 0xFC) && ((d >= 0x40 && d <= 0x7E) || (d >= 0x80 && d <= 0xFC))) sjis++;
			if (c >= 0xA1 && c <= 0xFE && d >= 0xA1 && d <= 0xFE) euc++;
			if (c == 0x8E && d >= 0xA1 && d <= 0xDF) euc++;
		}
		return euc > sjis ? Get(51932) : Get(932);
	}

	// 末尾が途中で切れた多バイト文字は UTF-8 の判定から外す
	private static int TrailCut(byte[] b, int n)
	{
		// Walks back over up to four bytes. At the first byte that is not a continuation
		// (10xxxxxx), its high bits give the sequence length, and the function returns how many
		// trailing bytes to drop if the sequence is incomplete. Ending E3 81 gives need 3, cut 2,
		// so 2; ending E3 81 82 gives 0.
		int cut = 0;
		for (int i = n - 1; i >= 0 && i >= n - 4; i--)
		{
			cut++;
			if ((b[i] & 0xC0) != 0x80)
			{
				int need = (b[i] & 0xE0) == 0xC0 ? 2 : (b[i] & 0xF0) == 0xE0 ? 3 : (b[i] & 0xF8) == 0xF0 ? 4 : 1;
				return need > cut ? cut : 0;
			}
		}
		return 0;
	}

	// Tab 展開と表示位置 → 元の位置の対応
	private void Expand()
	{
		lines = new List<string>(rawLines.Count);
		tabMap.Clear();
		var sb = new StringBuilder();
		var map = new List<int>();
		for (int li = 0; li < rawLines.Count; li++)
		{
			string s = rawLines[li];
			// Lines without a tab keep display index equal to raw index and get no tabMap entry.
			if (s.IndexOf('\t') < 0) { lines.Add(s); continue; }
			sb.Clear(); map.Clear();
			int col = 0;
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\t')
				{
					// Width to the next tab stop; with Tab 4 at column 5, n is 3, reaching column
					// 8.
					int n = vp.Tab - col % vp.Tab;
					if (vp.TabMark) { sb.Append('›'); sb.Append(' ', n - 1); } else sb.Append(' ', n);
					// Every cell produced by a tab maps back to the tab's raw index, so a click
					// anywhere in the gap lands on the tab.
					for (int k = 0; k < n; k++) map.Add(i);
					col += n;
				}
				else
				{
					sb.Append(c); map.Add(i);
					// Wide characters advance two cells, so tab stops line up with what is drawn. The
					// low half of a surrogate pair adds none, as in Rewrap.
					col += Wide(c) ? 2 : char.IsLowSurrogate(c) ? 0 : 1;
				}
			}
			// The extra entry maps the end-of-line position to the raw length.
			map.Add(s.Length);
			tabMap[li] = map.ToArray();
			lines.Add(sb.ToString());
		}
	}

	private static bool Wide(char c)
	{
		// Characters in these ranges take two cells. A high surrogate counts as wide, so a
		// surrogate pair takes two cells in total.
		return (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
			|| (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60)
			|| (c >= 0xFFE0 && c <= 0xFFE6) || (c >= 0xD800 && c <= 0xDBFF);
	}

	// ---- 折り返し ----------------------------------------------------
	private void Measure()
	{
		var flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
		// cellW is the average width of ten zeros, at least 1; rowH measures Latin and CJK samples
		// together, adds LineSpace, and is at least 6.
		cellW = Math.Max(1, TextRenderer.MeasureText("0000000000", font, Size.Empty, flags).Width / 10);
		rowH = Math.Max(6, TextRenderer.MeasureText("Ag漢あ", font, Size.Empty, flags).Height + vp.LineSpace);
		// The gutter is the digit count of the line total (at least 4) plus 2 cells; 12345 lines
		// give 7 * cellW.
		gutterW = vp.LineNo && !binary ? (Math.Max(4, lines.Count.ToString().Length) + 2) * cellW : 0;
		bar.Height = TextRenderer.MeasureText("Ag", font).Height + 6;
	}

	/// <summary>
	/// Whole cells between the gutter and an 8 px margin, at least 10.
	/// </summary>
	private int Cols { get { return Math.Max(10, (canvas.ClientSize.Width - gutterW - 8) / cellW); } }
	private int Rows { get { return rowH <= 0 ? 1 : Math.Max(1, canvas.ClientSize.Height / rowH); } }

	private void Rewrap()
	{
		// Nothing can be laid out until Measure has set the cell sizes.
		if (cellW <= 0 || rowH <= 0) return;
		// The logical line at the top is remembered so the view stays on it after the rows are
		// rebuilt.
		int keep = vLine.Count > 0 && top < vLine.Count ? vLine[top] : 0;
		vStart.Clear(); vLine.Clear(); vLen.Clear();
		int cols = Cols;
		bool w = vp.Wrap && !binary;
		for (int li = 0; li < lines.Count; li++)
		{
			string s = lines[li];
			if (!w || s.Length == 0) { vLine.Add(li); vStart.Add(0); vLen.Add(s.Length); continue; }
			int st = 0, width = 0;
			for (int i = 0; i < s.Length; i++)
			{
				int cw = Wide(s[i]) ? 2 : 1;
				// A row breaks before a character that would overflow, but always keeps at least
				// one character; with 10 columns of wide characters, each row holds 5.
				if (width + cw > cols && i > st) { vLine.Add(li); vStart.Add(st); vLen.Add(i - st); st = i; width = 0; }
				width += cw;
				// The low surrogate is skipped so a pair is never split across rows.
				if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length) i++;
			}
			vLine.Add(li); vStart.Add(st); vLen.Add(s.Length - st);
		}
		// FindIndex gives the first row of the remembered line, or -1, which becomes 0.
		top = Math.Max(0, vLine.FindIndex(x => x >= keep));
		ClampTop();
	}

	private void ClampTop()
	{
		// Keeps top within 0 to (rows - visible); with 100 rows and 30 visible the maximum is 70.
		// The End keys rely on this by setting top to vLine.Count.
		top = Math.Max(0, Math.Min(top, Math.Max(0, vLine.Count - Rows)));
	}

	private void Scroll(int d) { top += d; ClampTop(); canvas.Invalidate(); bar.Invalidate(); }

	// ---- 描画 --------------------------------------------------------
	private int hitLine = -1;

	private void PaintText(object s, PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(Theme.ViewerBg);
		if (rowH <= 0 || lines == null) return;
		var flags = TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
		// One extra row is drawn so a partly visible bottom row still appears.
		int rows = Rows + 1, textX = gutterW + 4;
		for (int r = 0; r < rows; r++)
		{
			int vi = top + r;
			if (vi >= vLine.Count) break;
			int li = vLine[vi];
			int y = r * rowH;
			// Every row of the current search-hit line gets a full-width background.
			if (li == hitLine)
			{
				using (var b = new SolidBrush(Theme.MarkBg)) g.FillRectangle(b, 0, y, canvas.Width, rowH);
			}
			if (gutterW > 0 && vStart[vi] == 0)   // 行番号は折り返しの 2 行目以降には付けない
			{
				string num = (li + 1).ToString();
				int w = TextRenderer.MeasureText(g, num, font, Size.Empty, flags).Width;
				// The number is right-aligned so it ends one cell before the gutter edge.
				TextRenderer.DrawText(g, num, font, new Point(gutterW - cellW - w, y), Theme.ViewerLineNo, flags);
			}
			string txt = lines[li].Substring(vStart[vi], vLen[vi]);
			int hx = vp.Wrap && !binary ? 0 : hscroll;   // 横スクロール量（折り返して見ているときは 0）
			if (hx > 0) txt = hx < txt.Length ? txt.Substring(hx) : "";
			// The selection is filled before the text is drawn so the text stays on top.
			DrawSel(g, vi, li, hx, textX, y);
			if (txt.Length > 0)
				TextRenderer.DrawText(g, txt, font, new Point(textX, y), Theme.ViewerText, flags);
			// Matches are searched for only within this row's visible text.
			if (!string.IsNullOrEmpty(search) && txt.Length > 0) DrawHits(g, txt, textX, y);
			if (vp.CrMark && !binary)
			{
				// The return mark goes only on the last visual row of a logical line.
				bool eol = vi + 1 >= vLine.Count || vLine[vi + 1] != li;
				if (eol)
				{
					int w = TextRenderer.MeasureText(g, txt, font, Size.Empty, flags).Width;
					if (txt.Length == 0) w = 0;
					TextRenderer.DrawText(g, "↵", font, new Point(textX + w + 2, y), Theme.ViewerLineNo, flags);
				}
			}
		}
		if (gutterW > 0)
		{
			using (var p = new Pen(Theme.Divider))
				g.DrawLine(p, gutterW - cellW / 2, 0, gutterW - cellW / 2, canvas.Height);
		}
	}

	// ---- 選択 --------------------------------------------------------
	private bool HasSel { get { return selA.Y >= 0 && selA != selB; } }
	private void ClearSel() { selA = selB = new Point(-1, -1); selecting = false; }

	/// <summary>
	/// Orders points by line first, then by column.
	/// </summary>
	private static bool Before(Point a, Point b) { return a.Y < b.Y || (a.Y == b.Y && a.X < b.X); }
	private void SelRange(out Point s, out Point e)
	{
		if (Before(selB, selA)) { s = selB; e = selA; } else { s = selA; e = selB; }
	}

	private int TextW(Graphics g, string t)
	{
		if (string.IsNullOrEmpty(t)) return 0;
		return TextRenderer.MeasureText(g, t, font, Size.Empty,
			TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
	}

	// 座標 → 表示行・表示位置（1 行を越えた所は行末、Tab を過ぎた所はその文字の後）
	private Point PosAt(Point pt)
	{
		if (rowH <= 0 || vLine.Count == 0) return new Point(-1, -1);
		// A point above the canvas maps to the row above top; the result is clamped to existing
		// rows.
		int vi = top + (pt.Y < 0 ? -1 : pt.Y / rowH);
		vi = Math.Max(0, Math.Min(vLine.Count - 1, vi));
		int li = vLine[vi], st = vStart[vi], len = vLen[vi];
		int hx = vp.Wrap && !binary ? 0 : Math.Min(hscroll, len);
		int x = pt.X - (gutterW + 4);
		// Points left of the text area map to the start of the visible part of the row.
		if (x <= 0) return new Point(st + hx, li);
		string txt = lines[li].Substring(st, len);
		using (var g = canvas.CreateGraphics())
		{
			int prev = 0;
			// Prefix widths grow one character at a time, and the result is the nearest character
			// boundary. At 10 px per character and x = 14: i=1 checks 14 < 5, false; i=2 checks 14
			// < 15, true, so the index is st+1.
			for (int i = hx + 1; i <= len; i++)
			{
				int wdt = TextW(g, txt.Substring(hx, i - hx));
				if (x < (prev + wdt) / 2) return new Point(st + i - 1, li);
				prev = wdt;
			}
		}
		return new Point(st + len, li);
	}

	private void DrawSel(Graphics g, int vi, int li, int hx, int x0, int y)
	{
		if (!HasSel) return;
		Point s, e; SelRange(out s, out e);
		if (li < s.Y || li > e.Y) return;
		int st = vStart[vi], len = vLen[vi];
		hx = Math.Min(hx, len);
		// from and to are clipped to the part of the line this row shows.
		int from = li == s.Y ? Math.Max(s.X, st) : st;
		int to = li == e.Y ? Math.Min(e.X, st + len) : st + len;
		bool last = !(vi + 1 < vLine.Count && vLine[vi + 1] == li);
		// When the selection goes past this line's end, the fill is extended half a cell to show
		// the newline as selected.
		bool nl = li < e.Y && last;
		if (to < from || (to == from && !nl)) return;
		string txt = lines[li].Substring(st, len);
		// Offsets are clamped at hx so text scrolled off to the left is never measured.
		int a = Math.Max(from - st, hx), b = Math.Max(to - st, hx);
		int x1 = x0 + TextW(g, txt.Substring(hx, a - hx));
		int x2 = x0 + TextW(g, txt.Substring(hx, b - hx)) + (nl ? cellW / 2 : 0);
		using (var br = new SolidBrush(Theme.CursorAct))
			g.FillRectangle(br, x1, y, Math.Max(1, x2 - x1), rowH);
	}

	// 単語を選ぶ（英数字・_・-・. のかたまり。それ以外の文字ならこの 1 文字だけ）
	private void SelectWordAt(Point pt)
	{
		Point p = PosAt(pt);
		if (p.Y < 0) return;
		string s = lines[p.Y];
		Func<char, bool> word = c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.';
		int i = Math.Min(p.X, s.Length), j = i;
		// On a non-word character only that character is selected; on a word character, or at line
		// end, the range grows both ways over word characters.
		if (i < s.Length && !word(s[i])) { j = i + 1; }
		else
		{
			while (i > 0 && word(s[i - 1])) i--;
			while (j < s.Length && word(s[j])) j++;
		}
		selA = new Point(i, p.Y); selB = new Point(j, p.Y);
		selecting = false; canvas.Invalidate();
	}

	private int RawCol(int li, int col)
	{
		int[] m;
		// Without a tab map, display and raw indexes are the same and the column is clamped to the
		// line length.
		if (binary || !tabMap.TryGetValue(li, out m)) return Math.Min(col, rawLines[li].Length);
		// For raw "a\tb" with Tab 4, the display is "a   b" and the map is [0,1,1,1,2,3], so
		// display column 4 maps to raw 2 ('b').
		return m[Math.Max(0, Math.Min(m.Length - 1, col))];
	}

	private string SelText()
	{
		Point s, e; SelRange(out s, out e);
		var sb = new StringBuilder();
		for (int li = s.Y; li <= e.Y; li++)
		{
			string t = rawLines[li];
			int from = li == s.Y ? RawCol(li, s.X) : 0;
			int to = li == e.Y ? RawCol(li, e.X) : t.Length;
			if (to > from) sb.Append(t, from, to - from);
			// Lines are always joined with CRLF, whatever the file itself uses; the end column is
			// exclusive.
			if (li < e.Y) sb.Append("\r\n");
		}
		return sb.ToString();
	}

	// 他のウィンドウで受けたキー（ビューを開いたままの一覧の操作）をここで処理する
	public bool ForwardKey(Keys k)
	{
		var m = new Message();
		// An empty Message is passed because the viewer keys only look at keyData.
		return ProcessCmdKey(ref m, k);
	}

	private void DrawHits(Graphics g, string txt, int x0, int y)
	{
		var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
		int start = 0, i;
		// Case-insensitive and non-overlapping; each match is refilled in the accent colour and
		// its text redrawn over it.
		while ((i = txt.IndexOf(search, start, StringComparison.OrdinalIgnoreCase)) >= 0)
		{
			int x = x0 + (i == 0 ? 0 : TextRenderer.MeasureText(g, txt.Substring(0, i), font, Size.Empty, flags).Width);
			int w = TextRenderer.MeasureText(g, txt.Substring(i, search.Length), font, Size.Empty, flags).Width;
			using (var b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, x, y, w, rowH);
			TextRenderer.DrawText(g, txt.Substring(i, search.Length), font, new Point(x, y), Theme.CursorText, flags);
			start = i + search.Length;
		}
	}

	private void PaintBar(object s, PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(Theme.BgLog);
		if (raw == null) return;
		var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
		// The current line shown in the bar is the 1-based logical line of the top row.
		int curLine = vLine.Count > 0 ? vLine[Math.Min(top, vLine.Count - 1)] + 1 : 0;
		string info = encName + "　"
			+ (binary ? raw.Length + " バイト" : curLine + " / " + lines.Count + " 行")
			+ (truncated ? " -" : "")
			+ (binary ? "" : "　TAB " + vp.Tab)
			+ (vp.Wrap || binary ? "" : "　折り返しなし");
		// The info text on the right gets the space it measures plus 20 px; the file name or
		// message gets the rest, shortened with a path ellipsis.
		int infoW = TextRenderer.MeasureText(info, font).Width + 20;
		string left = message ?? Path.GetFileName(path);
		TextRenderer.DrawText(g, left, font,
			new Rectangle(10, 0, bar.Width - infoW - 20, bar.Height), message != null ? Theme.Busy : Theme.HeaderAct,
			flags | TextFormatFlags.PathEllipsis);
		TextRenderer.DrawText(g, info, font, new Rectangle(bar.Width - infoW, 0, infoW - 10, bar.Height),
			Theme.Dim, flags | TextFormatFlags.Right);
	}

	// ---- 移動・検索 --------------------------------------------------
	private void AskSearch(int dir)
	{
		string v = Dlg.Input(this, "検索", dir > 0 ? "下方向に検索する文字列" : "上方向に検索する文字列", search ?? "");
		Activate(); canvas.Focus();
		// An empty or cancelled input leaves the previous search string in place.
		if (string.IsNullOrEmpty(v)) return;
		search = v;
		// fromCurrent lets the line at the top be tested first when no match has been found yet.
		FindNext(dir, true);
	}

	private void FindNext(int dir, bool fromCurrent = false)
	{
		// With no search string set, this asks for one, and AskSearch calls back here with it.
		if (string.IsNullOrEmpty(search)) { AskSearch(dir); return; }
		int start = hitLine >= 0 ? hitLine : (vLine.Count > 0 ? vLine[top] : 0);
		// The start steps past the previous hit. With no previous hit, a search from the prompt
		// tests the top line itself, while Space or L starts at the next line. The scan stops at
		// either end and does not wrap around.
		if (!fromCurrent || hitLine >= 0) start += dir;
		for (int li = start; li >= 0 && li < lines.Count; li += dir)
		{
			if (lines[li].IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				hitLine = li;
				ShowLine(li);
				message = null;
				return;
			}
		}
		message = "見つかりません: " + search;
		canvas.Invalidate(); bar.Invalidate();
	}

	private void ShowLine(int li)
	{
		int vi = vLine.FindIndex(x => x == li);
		if (vi < 0) return;
		// The view scrolls only when the line is off screen, and then puts it about a third of the
		// way down.
		if (vi < top || vi >= top + Rows) top = Math.Max(0, vi - Rows / 3);
		ClampTop();
		// 横に切れていれば、見えるところまで送る
		if (!vp.Wrap || binary)
		{
			if (!string.IsNullOrEmpty(search))
			{
				int p = lines[li].IndexOf(search, StringComparison.OrdinalIgnoreCase);
				// Without wrapping, when the match starts left of the view or does not fit, the
				// view scrolls so it begins 8 columns in.
				if (p >= 0 && (p < hscroll || p > hscroll + Cols - search.Length)) hscroll = Math.Max(0, p - 8);
			}
		}
		canvas.Invalidate(); bar.Invalidate();
	}

	private void JumpLine()
	{
		string v = Dlg.Input(this, "行番号ジャンプ", "移動する行番号（1〜" + lines.Count + "）", "");
		Activate(); canvas.Focus();
		int n;
		if (v == null || !int.TryParse(v.Trim(), out n)) return;
		n = Math.Max(1, Math.Min(lines.Count, n));
		int vi = vLine.FindIndex(x => x == n - 1);
		if (vi >= 0) { top = vi; ClampTop(); canvas.Invalidate(); bar.Invalidate(); }
	}

	/// <summary>
	/// Display columns change with tab, wrap and spacing settings, so the selection is cleared
	/// instead of being kept with shifted meaning.
	/// </summary>
	private void Refit() { Expand(); Measure(); Rewrap(); ClearSel(); canvas.Invalidate(); bar.Invalidate(); }

	private void Recode(int cp, string label)
	{
		Encoding e = cp == 65001 ? new UTF8Encoding(false) : Get(cp);
		binary = false;
		Decode(e);
		// The label is set after Decode so it stays in the bar.
		message = label + " で表示";
	}

	// ---- 編集（I）-----------------------------------------------------
	// 保存できるもの（形式・文字コードが正しく読めていると判ったもの）だけを開く。
	// ZIP の中・途中までしか読んでいないもの（大きすぎるファイル）はここでは編集しない。
	private void StartEdit()
	{
		string why = null;
		// The first refusal that applies is the one reported.
		if (binary) why = "バイナリ（16進表示）のファイルは編集できません";
		else if (truncated) why = "大きすぎて全体を読み込んでいないため、編集できません";
		else if (fullText == null) why = "このファイルは編集できません";
		else if (path.StartsWith(Archive.TempRoot, StringComparison.OrdinalIgnoreCase))
			why = "ZIP の中のファイルは編集できません（C で取り出してから編集してください）";
		else
		{
			try { if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) why = "読み取り専用のファイルは編集できません"; }
			catch { why = "ファイルを確認できません"; }
		}
		if (why == null)
		{
			// 判定した文字コードに戻して、表示したものと同じになるか（1 つでも違えば保存しない）
			byte[] back;
			// The decoded text must re-encode to exactly the bytes after the BOM, or saving would
			// change bytes the user never touched.
			try { back = enc.GetBytes(fullText); } catch { back = null; }
			bool same = back != null && back.Length == raw.Length - bomBytes;
			for (int i = 0; same && i < back.Length; i++) if (back[i] != raw[bomBytes + i]) same = false;
			if (!same) why = "文字コードを正しく読めていない可能性があるため、編集できません（このまま保存すると壊れるおそれがあります）";
		}
		// 改行を数える（CRLF・LF だけ・CR だけ）
		int both = 0, lfOnly = 0, crLone = 0;
		if (why == null)
		{
			for (int i = 0; i < fullText.Length; i++)
			{
				// CRLF counts as one pair; any lone CR or mixed CRLF and LF blocks editing.
				if (fullText[i] == '\r') { if (i + 1 < fullText.Length && fullText[i + 1] == '\n') { both++; i++; } else crLone++; }
				else if (fullText[i] == '\n') lfOnly++;
			}
			if (crLone > 0 || (both > 0 && lfOnly > 0)) why = "改行の形が混ざっているため、編集できません";
		}
		if (why != null) { message = why; bar.Invalidate(); return; }
		// An LF-only file saves with LF; CRLF files and files without newlines save with CRLF.
		eol = lfOnly > 0 ? "\n" : "\r\n";

		editor = new TextBox
		{
			Multiline = true, AcceptsReturn = true, AcceptsTab = true, WordWrap = vp.Wrap,
			ScrollBars = vp.Wrap ? ScrollBars.Vertical : ScrollBars.Both, BorderStyle = BorderStyle.None,
			Font = font, BackColor = Theme.ViewerBg, ForeColor = Theme.ViewerText, Dock = DockStyle.Fill,
			MaxLength = 0, ImeMode = ImeMode.NoControl
		};
		editor.Text = eol == "\n" ? fullText.Replace("\n", "\r\n") : fullText;   // TextBox は LF を CRLF として扱う
		// Only the first change sets the dirty flag and updates the message.
		editor.TextChanged += (s, e) => { if (!editDirty) { editDirty = true; message = "編集中（未保存）：Ctrl+S 保存　Esc 編集をやめる"; bar.Invalidate(); } };
		Controls.Add(editor);
		editor.BringToFront();
		canvas.Visible = false;
		editing = true;
		editDirty = false;
		int li = vLine.Count > 0 && top < vLine.Count ? vLine[top] : 0;   // 見ていた所から編集を始める
		// If the line cannot be found, the caret stays at the start of the text.
		try { int p = editor.GetFirstCharIndexFromLine(li); if (p >= 0) { editor.SelectionStart = p; editor.ScrollToCaret(); } }
		catch { }
		editor.Focus();
		message = "編集中：Ctrl+S 保存　Esc 編集をやめる";
		bar.Invalidate();
	}

	private bool SaveEdit()
	{
		string t = editor.Text;
		// CRLF from the TextBox is turned back into LF for LF-only files before encoding.
		if (eol == "\n") t = t.Replace("\r\n", "\n");
		byte[] body;
		try { body = enc.GetBytes(t); }
		catch (Exception ex) { message = "保存できません: " + ex.Message; bar.Invalidate(); return false; }
		// Characters the encoding cannot represent do not survive the round trip, so the save is
		// refused instead of writing substitutes.
		if (enc.GetString(body) != t)
		{
			message = "この文字コード（" + encName + "）で表せない文字が含まれています。保存しませんでした";
			bar.Invalidate();
			return false;
		}
		var all = new byte[bomBytes + body.Length];
		// The original BOM bytes are copied back in front of the new body.
		Array.Copy(raw, 0, all, 0, bomBytes);
		Array.Copy(body, 0, all, bomBytes, body.Length);
		try
		{
			string bak = path + ".bak";
			// A .bak is written only on the first save, and only if none exists. backedUp is set
			// even when one existed already, so later saves skip this.
			if (!backedUp && !File.Exists(bak)) File.Copy(path, bak);   // 最初の 1 回だけ残す
			backedUp = true;
			string tmp = path + ".nush-tmp";                              // 同じ場所（同じドライブ）に書いてから置き換える
			File.WriteAllBytes(tmp, all);
			// File.Replace swaps the temp file in; if it fails, the original is deleted and the
			// temp file renamed.
			try { File.Replace(tmp, path, null); }
			catch (Exception)
			{
				File.Delete(path);
				File.Move(tmp, path);
			}
			// Updating raw and fullText keeps later saves and the BOM prefix in line with what is
			// on disk.
			raw = all; fullText = t; editDirty = false;
			message = "保存しました（元のファイルは " + Path.GetFileName(bak) + "）";
			bar.Invalidate();
			return true;
		}
		catch (Exception ex) { message = "保存できません: " + ex.Message; bar.Invalidate(); return false; }
	}

	private bool EndEdit()
	{
		if (!editing) return true;
		// Returns false and keeps editing if the user keeps the unsaved changes.
		if (editDirty && !Dlg.Confirm(this, "編集", "保存していない変更があります。変更を捨てて編集をやめますか？")) { editor.Focus(); return false; }
		editing = false;
		Controls.Remove(editor);
		editor.Dispose(); editor = null;
		canvas.Visible = true;
		Open(path, enc);   // 保存し直した内容を表示する（文字コードはそのまま）
		message = null;
		canvas.Focus();
		bar.Invalidate();
		return true;
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// Closing is cancelled when there are unsaved edits and the user does not confirm
		// discarding them.
		if (editing && editDirty && !Dlg.Confirm(this, "編集", "保存していない変更があります。変更を捨てて閉じますか？"))
		{ e.Cancel = true; return; }
		base.OnFormClosing(e);
	}

	// ---- キー --------------------------------------------------------
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		if (editing)   // 編集中は入力をテキスト編集へ渡し、保存・やめる・すべて選択だけ受け取る
		{
			var k = keyData & Keys.KeyCode;
			bool ctrl = (keyData & Keys.Control) != 0;
			if (k == Keys.Escape) { EndEdit(); return true; }
			if (ctrl && k == Keys.S) { SaveEdit(); return true; }
			if (ctrl && k == Keys.A) { editor.SelectAll(); return true; }
			// Other keys go to the base handler so the TextBox receives normal typing.
			return base.ProcessCmdKey(ref msg, keyData);
		}
		var key = keyData & Keys.KeyCode;
		bool shift = (keyData & Keys.Shift) != 0, ctrl2 = (keyData & Keys.Control) != 0, alt = (keyData & Keys.Alt) != 0;
		// Viewer keys clear the message first, so handlers that show one set it afterwards.
		message = null;
		// A page is one row less than the screen so one row stays in view.
		int page = Math.Max(1, Rows - 1);
		if (alt)
		{
			if (key == Keys.Up || key == Keys.Down)
			{
				string o = neighbor != null ? neighbor(key == Keys.Up ? -1 : 1) : null;
				if (o != null) Open(o, null);
				else { message = "前後に表示できるファイルがありません"; bar.Invalidate(); }
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
		// Ctrl+PageUp/Down・←→ = 先頭・最後
		if (ctrl2 && (key == Keys.PageUp || key == Keys.Left)) { top = 0; Scroll(0); return true; }
		// Scroll clamps this to the last full page.
		if (ctrl2 && (key == Keys.PageDown || key == Keys.Right)) { top = vLine.Count; Scroll(0); return true; }
		// Ctrl+A/C/Ins は画面の文字コピー（選択範囲・なければ全文）
		if (ctrl2 && key == Keys.A)
		{
			// Selects from the start to the end of the last display line.
			if (lines.Count > 0) { selA = new Point(0, 0); selB = new Point(lines[lines.Count - 1].Length, lines.Count - 1); }
			message = "すべて選択（Ctrl+C でコピー）";
			canvas.Invalidate(); bar.Invalidate();
			return true;
		}
		if (ctrl2 && (key == Keys.C || key == Keys.Insert))
		{
			try
			{
				if (HasSel)
				{
					string t = SelText();
					if (t.Length > 0) Clipboard.SetText(t);
					message = "選択した部分をコピーしました（" + t.Length + " 文字）";
				}
				else
				{
					// With no selection the raw lines are copied; for a binary file this is the
					// hex dump text.
					Clipboard.SetText(string.Join("\r\n", rawLines.ToArray()));
					message = "全文をコピーしました";
				}
			}
			catch (Exception ex) { message = "クリップボードに送れません: " + ex.Message; }
			bar.Invalidate();
			return true;
		}
		// Other Ctrl combinations are swallowed.
		if (ctrl2) return true;
		switch (key)
		{
			// Esc first clears a selection, then a search, and only then closes.
			case Keys.Escape:
				if (HasSel) { ClearSel(); message = null; canvas.Invalidate(); bar.Invalidate(); return true; }
				if (!string.IsNullOrEmpty(search) || hitLine >= 0) { search = null; hitLine = -1; message = "検索を解除しました"; canvas.Invalidate(); bar.Invalidate(); return true; }
				Close(); return true;
			case Keys.Q: Close(); return true;
			case Keys.Z: if (ZPressed != null) ZPressed(); return true;
			case Keys.Return:
				// Shift+Enter asks the caller to open an editor; plain Enter just closes.
				if (shift) EditorRequest = path;
				Close();
				return true;
			case Keys.E:
				if (shift) { Recode(51932, "EUC-JP"); return true; }
				EditorRequest = path; Close(); return true;
			case Keys.Up: Scroll(-1); return true;
			case Keys.Down: Scroll(1); return true;
			case Keys.PageUp: Scroll(-page); return true;
			case Keys.PageDown: Scroll(page); return true;
			case Keys.Left:
				// Shift+Left/Right scroll sideways by 8 only when lines are not wrapped; otherwise
				// they page like plain Left/Right.
				if (shift && (!vp.Wrap || binary)) { hscroll = Math.Max(0, hscroll - 8); canvas.Invalidate(); return true; }
				Scroll(-page); return true;
			case Keys.Right:
				if (shift && (!vp.Wrap || binary)) { hscroll += 8; canvas.Invalidate(); return true; }
				Scroll(page); return true;
			case Keys.Home: case Keys.F1: top = 0; Scroll(0); return true;
			case Keys.End: case Keys.F2: top = vLine.Count; Scroll(0); return true;

			case Keys.D2: vp.Tab = 2; Refit(); return true;
			case Keys.D4: vp.Tab = 4; Refit(); return true;
			case Keys.D8: vp.Tab = 8; Refit(); return true;

			case Keys.J:
				if (shift) { Recode(50220, "JIS"); return true; }   // Shift+J = JIS
				JumpLine(); return true;
			case Keys.F3: JumpLine(); return true;
			case Keys.F: case Keys.F4: AskSearch(shift ? -1 : 1); return true;
			case Keys.B: AskSearch(-1); return true;
			case Keys.Space: case Keys.F5: FindNext(shift ? -1 : 1); return true;
			case Keys.L: FindNext(shift ? -1 : 1); return true;
			case Keys.H: FindNext(-1); return true;
			case Keys.W:
				vp.Wrap = !vp.Wrap; hscroll = 0;
				Refit(); message = vp.Wrap ? "折り返しあり" : "折り返しなし（Shift+←→ で横スクロール）";
				return true;
			// Line spacing is clamped between -8 and 20.
			case Keys.Insert: if (shift) { vp.LineSpace = Math.Max(-8, vp.LineSpace - 1); Refit(); } return true;
			case Keys.Delete: if (shift) { vp.LineSpace = Math.Min(20, vp.LineSpace + 1); Refit(); } return true;
			case Keys.C:
				if (shift) { vp.CrMark = !vp.CrMark; canvas.Invalidate(); }
				return true;
			case Keys.T:       // Tab 記号の表示
				if (shift) { vp.TabMark = !vp.TabMark; Refit(); }
				return true;
			case Keys.N:
				if (shift) { vp.LineNo = !vp.LineNo; Refit(); message = vp.LineNo ? "行番号あり" : "行番号なし"; }
				return true;
			case Keys.S: if (shift) Recode(932, "Shift_JIS"); return true;
			case Keys.O: if (shift) Recode(65001, "UTF-8"); return true;
			case Keys.U: if (shift) Recode(1200, "UTF-16LE"); return true;
			case Keys.I:
				if (shift) Recode(1201, "UTF-16BE");
				else StartEdit();
				return true;
		}
		// Unhandled keys are swallowed as well, so none reach the form's default handling.
		return true;
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Activating and focusing the canvas on first display makes the viewer receive keys at
		// once.
		Activate();
		canvas.Focus();
	}
}
}
