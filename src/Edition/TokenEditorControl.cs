/*
 * A WinForms control that draws a coloured string of code on a fixed character grid and lets a
 * sub-range of it, the edition, be edited with a caret and a selection. All state lives in one
 * data property holding the code plus optional edition info. Every other public property is a
 * projection of it, and every write replaces that data value as a whole. The data setter refreshes
 * the character cache, resizes the control, restarts the caret blink, notifies listeners and
 * repaints. CharCache splits the text, with a trailing '\0', into lines and maps indexes to
 * line/column, while the geometry methods map those positions to pixel rectangles and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using LambdaGUI.LambdaTokens;
using LambdaGUI.Utils;
using Utilities;
using WinForms.WindowsFuckupsWorkarounds;
using Clipboard = WinForms.WindowsFuckupsWorkarounds.Clipboard;

namespace LambdaGUI.Edition
{
	public class TokenEditorControl : UserControl
	{
		// How much extra "empty" space to show while editing so that there is always some empty space.
		// Also needed for the VisibleLines calculations to work right.
		private const int EXTRA_LINES = 12;

		/// <summary>
		/// Holds the line and character layout of the current code; its private Update method is
		/// handed back through the constructor callback and stored in UpdateCache.
		/// </summary>
		private readonly CharCache Cache;


		// Following are public fields because an EventHandler for these members wouldn't make sense after Select (they would remove their event listeners).
		// Following rule is used for readonly fields (to avoid accidental assignment in future): if a readonly field is accessed directly inside the class instead of through its Property,
		// the field begins with underscore (_). If the field is accessed through its property, no underscore is used. Properties are also accessed directly when they're not readonly.

		private readonly IProperty<TokenEditorControlData> _DataProperty; // Needs explicit type to avoid type inference (which crashes because it'd be type inference in the property assignment that uses the property)
		public IPropertySource<TokenEditorControlData> DataProperty { get { return _DataProperty; } }
		/// <summary>
		/// Writes go through the set handler of _DataProperty, which rejects null and ignores an
		/// unchanged value.
		/// </summary>
		public TokenEditorControlData Data { get { return _DataProperty.Value; } set { _DataProperty.Value = value; } }

		public readonly IProperty<ColoredString> CodeProperty;
		/// <summary>
		/// Setting Code replaces the data with the new code and no edition info, so any editing
		/// ends.
		/// </summary>
		public ColoredString Code { get { return CodeProperty.Value; } set { CodeProperty.Value = value; } }
		public readonly IProperty<IMaybe<EditionInfo>> EditionInfoProperty;
		/// <summary>
		/// Setting this keeps the current code; assigning Nothing ends editing.
		/// </summary>
		public IMaybe<EditionInfo> EditionInfo { get { return EditionInfoProperty.Value; } set { EditionInfoProperty.Value = value; } }

		public readonly IPropertySource<bool> EditingProperty;
		public bool Editing { get { return EditingProperty.Value; } }
		public readonly IPropertySource<IMaybe<Range>> EditionProperty;
		public IMaybe<Range> Edition { get { return EditionProperty.Value; } }
		public readonly IPropertySource<IMaybe<Range>> SelectionProperty;
		public IMaybe<Range> Selection { get { return SelectionProperty.Value; } }
		public readonly IPropertySource<ColoredString> EditedTextProperty; // Note: returns null if not editing
		public ColoredString EditedText { get { return EditedTextProperty.Value; } }
		public readonly IPropertySource<ColoredString> SelectedTextProperty; // Note: returns null if not editing
		public ColoredString SelectedText { get { return SelectedTextProperty.Value; } }

		public Size FontSize { get; private set; }

		public CharInfos Chars { get { return Cache.Chars; } }
		public ICountable<LineInfo> Lines { get { return Cache.Lines; } }
		public int LongestLine { get { return Cache.LongestLine; } }

		// Note: does not have row/column margin! Rows and columns are calculated without that margin (and it's hidden from edition).
		public string HighlightedText { get { return Highlight.Substring(Code); } }

		/// <summary>
		/// Disposed only from Dispose(true), and only when the designer container exists.
		/// </summary>
		private readonly DisposableSet Disposables = new DisposableSet();

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer caretTimer;

		#region Properties

		/// <summary>
		/// The brushes start transparent and get their real colours from SetDefaults through the
		/// colour properties, each of which repaints on change.
		/// </summary>
		private readonly SolidBrush _HighlightBrush = new SolidBrush(Color.Transparent);
		private readonly SolidBrush _EditionBrush = new SolidBrush(Color.Transparent);
		private readonly SolidBrush _SelectionBrush = new SolidBrush(Color.Transparent);
		private readonly SolidBrush _InactiveSelectionBrush = new SolidBrush(Color.Transparent);

		private Range _Highlight = Range.Empty;
		[Browsable(false)]
		public Range Highlight { get { return _Highlight; } set { SetHighlight(value); } }
		public Color HighlightColor { get { return _HighlightBrush.Color; } set { _HighlightBrush.Color = value; Invalidate(); } }
		public Color EditionColor { get { return _EditionBrush.Color; } set { _EditionBrush.Color = value; Invalidate(); } }
		public Color SelectionColor { get { return _SelectionBrush.Color; } set { _SelectionBrush.Color = value; Invalidate(); } }
		public Color InactiveSelectionColor { get { return _InactiveSelectionBrush.Color; } set { _InactiveSelectionBrush.Color = value; Invalidate(); } }

		private int _LineSpacing;
		public int LineSpacing { get { return _LineSpacing; } set { SetLineSpacing(value); } }

		/// <summary>
		/// Rebuilt from the current Font in UpdateSizes and used only for placeholder-coloured
		/// blocks.
		/// </summary>
		private Font BoldItalic;

		IReadOnlyList<Color> _Palette;
		public IReadOnlyList<Color> Palette { get { return _Palette; } set { SetPalette(value); } }

		/// <summary>
		/// Must have run at least once before Lines or Chars are read, because the cache is empty
		/// until then.
		/// </summary>
		private Action<ColoredString> UpdateCache;

		#endregion

		#region Ctor/Dtor

		public TokenEditorControl()
		{
			InitializeComponent();

			// CharCache calls the lambda from its own constructor, so UpdateCache is assigned by
			// the time this line completes.
			Cache = new CharCache(update => UpdateCache = update);

			SetDefaults();

			DoubleBuffered = true;
			Font = new Font("Consolas", 14);
			// The timer only counts ticks into CaretBlink; the paint code turns that count into
			// caret visibility.
			caretTimer.Interval = SystemInformation.CaretBlinkTime;
			caretTimer.Tick += caretTimer_Tick;
			caretTimer.Start();

			// The cache and size are refreshed only when the Code comparison finds a difference.
			// CaretBlink is reset on any change so the caret shows at once after an edit, and
			// listeners are notified before the repaint is requested.
			_DataProperty = Property.FromValue(new TokenEditorControlData(ColoredString.Empty, Maybe.Nothing<EditionInfo>()), set =>
			{
				if (set.DesiredValue == null) throw new ArgumentNullException("Data");
				if (set.CurrentValue != set.DesiredValue)
				{
					set.Set(set.DesiredValue);
					if (set.CurrentValue.Code != set.DesiredValue.Code)
					{
						UpdateCache(set.DesiredValue.Code);
						UpdateSize();
					}
					CaretBlink = 0;
					set.Notify();
					Invalidate();
				}
			});
			// Reads project Data.Code; writes build new data with no edition info.
			CodeProperty = Property.Create
			(
				PropertySource.Select(_DataProperty, (TokenEditorControlData data) => data.Code),
				(ColoredString code) => { _DataProperty.Value = new TokenEditorControlData(code, Maybe.Nothing<EditionInfo>()); }
			);
			// Writes keep the current code and swap only the edition info.
			EditionInfoProperty = Property.Create
			(
				PropertySource.Select(_DataProperty, (TokenEditorControlData data) => data.EditionInfo),
				(IMaybe<EditionInfo> editionInfo) => { _DataProperty.Value = new TokenEditorControlData(_DataProperty.Value.Code, editionInfo); }
			);

			// Read-only projections of the edition info; the edition and selection are Nothing
			// when not editing.
			EditingProperty = PropertySource.Select(EditionInfoProperty, (IMaybe<EditionInfo> maybeInfo) => maybeInfo.HasValue);
			EditionProperty = PropertySource.Select(EditionInfoProperty, (IMaybe<EditionInfo> maybeInfo) => Maybe.Select(maybeInfo, info => info.Edition));
			SelectionProperty = PropertySource.Select(EditionInfoProperty, (IMaybe<EditionInfo> maybeInfo) => Maybe.Select(maybeInfo, info => info.Selection));
			// Both texts are cut from the same data snapshot, so code and ranges always agree;
			// ElseNull turns "not editing" into null.
			EditedTextProperty = PropertySource.Select(_DataProperty, (TokenEditorControlData data) => Maybe.Select(data.EditionInfo, info => info.Edition.Substring(data.Code)).ElseNull());
			SelectedTextProperty = PropertySource.Select(_DataProperty, (TokenEditorControlData data) => Maybe.Select(data.EditionInfo, info => info.Selection.Substring(data.Code)).ElseNull());

			UpdateCache(Code); // "_DataProperty.Value = Data;" also calls this, but causes an Invalidate() which calls UpdateSize, which crashes if UpdateCache was not called first (because it needs Lines to be initialized).
		}

		private void SetDefaults()
		{
			// The palette needs at least one entry because the caret is painted with Palette[0].
			Palette = new[] { Color.Black };
			HighlightColor = Color.LightBlue;
			EditionColor = Color.LightGray;
			SelectionColor = SystemColors.Highlight;
			InactiveSelectionColor = Color.Gray;
			BackColor = Color.White;
		}

		private void DoDispose()
		{
			Disposables.Dispose();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
				DoDispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The caret timer is owned by the components container, so disposing the container also
		/// disposes the timer.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			caretTimer = new System.Windows.Forms.Timer(components);
			SuspendLayout();
			Name = "TokenEditorControl";
			Size = new Size(625, 420);
			ResumeLayout(false);
		}

		/// <summary>
		/// The spacing is added above and below each line (see UpdateFontSize), so the sizes and
		/// font objects are rebuilt on every change.
		/// </summary>
		private void SetLineSpacing(int value)
		{
			if (_LineSpacing != value)
			{
				_LineSpacing = value;
				UpdateSizes();
			}
		}

		/// <summary>
		/// Assigning the same list is a no-op; a null or empty list throws and leaves the old
		/// palette in place. No repaint is requested here.
		/// </summary>
		private void SetPalette(IReadOnlyList<Color> value)
		{
			if (_Palette != value)
			{
				if (value == null) throw new ArgumentNullException("Palette");
				if (value.Count == 0) throw new ArgumentException("Palette length cannot be zero.");
				_Palette = value;
			}
		}

		/// <summary>
		/// The column of the range's first character. Text of the range to the left of this column
		/// is treated as indentation margin. Example: an edition starting at column 4 gives a
		/// margin of 4.
		/// </summary>
		public int GetRangeMargin(Range range)
		{
			return Chars[range.Left].Pos.Column;
		}

		#endregion

		#region Code

		#region GUI

		/// <summary>
		/// 0 right after a data change, then incremented per tick. The caret is visible at 0 and on
		/// odd counts, so it shows for two periods after an edit: 0 visible, 1 visible, 2 hidden, 3
		/// visible.
		/// </summary>
		int CaretBlink;

		private bool CaretIsVisible { get { return CaretBlink == 0 || CaretBlink % 2 == 1; } }
		private void caretTimer_Tick(object sender, EventArgs e)
		{
			CaretBlink++;
			// Repaints only while editing, and Invalidate(false) leaves child controls alone.
			Maybe.Do(EditionInfo, () => Invalidate(false));
		}

		private void SetHighlight(Range value)
		{
			if (!_Highlight.Equals(value))
			{
				_Highlight = value;
				Invalidate();
			}
		}

		private void UpdateFontSize()
		{
			var max = new Size(int.MaxValue, int.MaxValue);
			const string sampleChars = "XXXXXXXXXXXX"; // TextRenderer.MeasureText rounds the result to an integer, which is not enough precision to rely on. Therefore we'll read the width of many chars at once.
			Size size;
			using (var graphics = CreateGraphics())
				size = TextRenderer.MeasureText(graphics, sampleChars, Font, max, TextFormatFlags.NoPadding);
			// Example: 12 chars measuring 101 px give 101/12 = 8.42, rounded to 8 px per column. A
			// text height of 22 with LineSpacing 3 gives a row height of 22 + 6 = 28.
			FontSize = new Size(Convert.ToInt32((double)size.Width / sampleChars.Length), size.Height + _LineSpacing * 2); // There doesn't usually seem to be a width difference between chars though. I don't know if system can actually have a non-monowidth font. Even so, there may be a difference in the width of a character in different positions depending on RenderingHint.
		}

		private void UpdateSize()
		{
			// Example: 3 lines with a row height of 28 and no padding give 28 * (3 + 12) = 420 px.
			Height = FontSize.Height * (Lines.Count + EXTRA_LINES) + Padding.Vertical;
			// LongestLine counts each line's trailing '\n' or '\0', so the width includes one
			// extra cell for the caret at a line end.
			Width = FontSize.Width * LongestLine + Padding.Horizontal;
		}

		/// <summary>
		/// Font metrics must be measured before UpdateSize, which multiplies by FontSize.
		/// </summary>
		private void UpdateSizes()
		{
			UpdateFontSize();
			UpdateSize();
			Invalidate();
			// This is rebuilt on every font or spacing change so that placeholder blocks follow the
			// current font.
			BoldItalic?.Dispose();
			BoldItalic = new Font(Font, FontStyle.Bold | FontStyle.Italic);
		}

		/// <summary>
		/// Throws when not editing, and yields Nothing for an empty selection so Copy and Cut do
		/// nothing. The selected text loses the edition's indentation margin and gets platform line
		/// breaks.
		/// </summary>
		IMaybe<string> GetCopyString()
		{
			return Maybe.Select(EditionInfo, info => info.Selection.IntLength == 0
				? Maybe.Nothing<string>()
				: Maybe.Just(TrimMargin(info.Edition, info.Selection).Replace("\n", Environment.NewLine))).ElseThrow(() => new InvalidOperationException("Not editing."));
		}

		/// <summary>
		/// Null or whitespace-only text is ignored. Other text gets the edition margin after each
		/// newline so pasted lines line up under the edition's first column, then replaces the
		/// selection through Type.
		/// </summary>
		void Paste(string text)
		{
			Maybe.Do(EditionInfo, info =>
			{
				if (!string.IsNullOrWhiteSpace(text)) Type(AddMargin(info.Edition, text));
			}).ElseThrow(() => new InvalidOperationException("Not editing."));
		}

		protected override void OnFontChanged(EventArgs e)
		{
			UpdateSizes();
			base.OnFontChanged(e);
		}

		#endregion

		public string TrimEditionMargin()
		{
			if (!EditionInfo.HasValue) throw new InvalidOperationException("Not editing.");
			var edition = EditionInfo.Value.Edition;
			return TrimMargin(edition, edition);
		}

		/// <summary>
		/// Drops '\r' and then removes exactly margin spaces after each '\n'. Example: margin 4 and
		/// "a\n    b" give "a\nb". A line indented by fewer than margin spaces is left unchanged.
		/// </summary>
		public string TrimMargin(Range container, Range content)
		{
			var margin = GetRangeMargin(container);
			return content.Substring(Code).Text.Replace("\r", "").Replace("\n" + new string(' ', margin), "\n");
		}

		/// <summary>
		/// Inverse of TrimMargin. Example: margin 4 and "a\r\nb" give "a\n    b".
		/// </summary>
		public string AddMargin(Range container, string content)
		{
			var margin = GetRangeMargin(container);
			return content.Replace("\r", "").Replace("\n", "\n" + new string(' ', margin));
		}

		#region Actions

		/// <summary>
		/// rangeInEdition is relative to the edition start and is shifted to absolute indexes. When
		/// not editing, EditionInfo stays Nothing.
		/// </summary>
		public void Select(Range rangeInEdition)
		{
			EditionInfo = Maybe.Select(EditionInfo, info => new EditionInfo(info.Edition, rangeInEdition + info.Edition.Left));
		}

		public void Copy()
		{
			Maybe.Do(GetCopyString(), Clipboard.TrySetText);
		}

		/// <summary>
		/// The text is placed on the clipboard before Type("") removes the selection.
		/// </summary>
		public void Cut()
		{
			Maybe.Do(GetCopyString(), text =>
			{
				Clipboard.TrySetText(text);
				Type("");
			});
		}

		public void Paste()
		{
			Paste(Clipboard.TryGetText());
		}

		/// <summary>
		/// With an empty selection, the selection is first widened one step in the direction,
		/// honouring the edition bounds and margin, and then cleared by Type(""). Example: caret 10
		/// and Left give a selection from 9 to 10. At an edition boundary the step returns the same
		/// index, so nothing is removed.
		/// </summary>
		public void Delete(HorizontalDirection direction)
		{
			Maybe.Do(EditionInfo, info =>
			{
				if (info.Selection.IntLength == 0)
				{
					int removeIndex = MoveHorizontally(info.Selection.Start, direction, info.Edition).Index;
					EditionInfo = Maybe.Just(info.SetSelection(Range.StartToEnd(removeIndex, info.Selection.Start)));
				}
				Type("");
			}).ElseThrow(() => new InvalidOperationException("Not editing."));
		}

		/// <summary>
		/// Clamp keeps the old selection inside the new edition. Left and Right collapse it to one
		/// end. AllToLeft and AllToRight select the whole edition, with the caret (End) on the left
		/// or on the right.
		/// </summary>
		public Range FixSelection(Range edition, Range selection, FixSelectionMode selectionMode)
		{
			switch (selectionMode)
			{
				case FixSelectionMode.Clamp: return edition.Clamp(selection);
				case FixSelectionMode.Left: return new Range(edition.Left, 0);
				case FixSelectionMode.Right: return new Range(edition.Right, 0);
				case FixSelectionMode.AllToLeft: return Range.StartToEnd(edition.Right, edition.Left);
				case FixSelectionMode.AllToRight: return Range.StartToEnd(edition.Left, edition.Right);
				default: throw new ArgumentException("Unexpected SelectionMode.");
			}
		}

		/// <summary>
		/// Replaces the whole edition with uncoloured text (colour 0). The new edition covers
		/// exactly that text, and code and selection change in a single data assignment, so
		/// listeners see one change.
		/// </summary>
		public void SetEditedText(string text, FixSelectionMode selectionMode)
		{
			Maybe.Do(EditionInfo, info =>
			{
				var newCode = Code.ToBuilder();
				if (info.Edition.IntLength != 0) newCode.Remove(info.Edition.Left, info.Edition.Length);
				newCode.Insert(info.Edition.Left, new ColoredString(text, 0));
				var newEdition = new Range(info.Edition.Left, text.Length);
				_DataProperty.Value = new TokenEditorControlData(newCode.ToImmutable(), Maybe.Just(new EditionInfo(newEdition, FixSelection(newEdition, info.Selection, selectionMode))));
			}).ElseThrow(() => new InvalidOperationException("Not editing."));
		}

		/// <summary>
		/// Replaces the selection and collapses the caret after the inserted text. Example: edition
		/// (5, 10), selection (8, 2) and "abc": two chars at 8 are removed and three inserted, the
		/// edition becomes (5, 11) and the caret sits at 11.
		/// </summary>
		public void Type(string text)
		{
			Maybe.Do(EditionInfo, info =>
			{
				var newCode = Code.ToBuilder();
				if (info.Selection.IntLength != 0) newCode.Remove(info.Selection.Left, info.Selection.Length);
				newCode.Insert(info.Selection.Left, new ColoredString(text, 0));
				_DataProperty.Value = new TokenEditorControlData(newCode.ToImmutable(), Maybe.Just(new EditionInfo(new Range(info.Edition.Left, info.Edition.Length + text.Length - info.Selection.Length), new Range(info.Selection.Left + text.Length, 0))));
			}).ElseThrow(() => new InvalidOperationException("Not editing."));
		}

		/// <summary>
		/// The row is clamped to the rows the range spans. The column is kept and then clamped by
		/// GetCharAt to the target line's length; the margin is not applied here.
		/// </summary>
		public CharInfo MoveVertically(int currentIndex, VerticalDirection direction, Range range)
		{
			int minRow = Chars[range.Left].Pos.Line;
			int maxRow = Chars[range.Right].Pos.Line;
			var pos = Chars[currentIndex].Pos;
			int newRow = (pos.Line + (int)direction).Clamp(minRow, maxRow);
			return GetCharAt(newRow, pos.Column);
		}

		/// <summary>
		/// A left step into the margin jumps to the last char of the previous line, which is its
		/// '\n', because GetCharAt clamps int.MaxValue. A right step into the margin lands on the
		/// margin column of that line.
		/// </summary>
		public CharInfo MoveHorizontally(int currentIndex, HorizontalDirection direction, Range range)
		{
			// Move
			int moveTo = currentIndex + (int)direction;
			if (moveTo < range.Left || moveTo > range.Right) return Chars[currentIndex]; // If moved out of bounds, don't move
			var newChar = Chars[moveTo];

			// Skip past edition margin
			int margin = GetRangeMargin(range);
			if (newChar.Pos.Column < margin) // If moving to an illegal position...
			{
				if (direction == HorizontalDirection.Left) newChar = GetCharAt(newChar.Pos.Line - 1, int.MaxValue); // Move to the right edge of the previous line
				else newChar = GetCharAt(newChar.Pos.Line, margin); // Move to the left edge of the same/next line
			}
			return newChar;
		}

		/// <summary>
		/// The line contents run from the margin column to the line's last char (its '\n' or '\0')
		/// and are then clamped to the range, so a partial first or last line stops at the range
		/// end.
		/// </summary>
		public CharInfo MoveToEndHorizontally(int currentIndex, HorizontalDirection direction, Range range)
		{
			var pos = Chars[currentIndex].Pos;
			var line = Lines[pos.Line];

			int margin = GetRangeMargin(range);
			// A range for the contents of a line, ignoring the edition margin
			Range lineContents = Range.StartToEnd(line.Index + margin, line.Index + line.Text.Length - 1).Clamp(range);
			return direction == HorizontalDirection.Left ? Chars[lineContents.Left] : Chars[lineContents.Right];
		}

		/// <summary>
		/// With add, the selection's Start stays as the anchor and End moves to newIndex; otherwise
		/// the selection collapses to newIndex.
		/// </summary>
		public void ModifySelection(int newIndex, bool add)
		{
			Maybe.Do(EditionInfo, info => EditionInfo = Maybe.Just(info.SetSelection(add ? Range.StartToEnd(info.Selection.Start, newIndex) : new Range(newIndex, 0))))
				.ElseThrow(() => new InvalidOperationException("Can only modify selection when editing."));
		}

		public void MoveSelectionVertically(VerticalDirection direction, bool addToSelection)
		{
			Maybe.Do(EditionInfo, info =>
			{
				ModifySelection(MoveVertically(info.Selection.End, direction, info.Edition).Index, addToSelection);
			}).ElseThrow(() => new InvalidOperationException("Can only modify selection when editing."));
		}

		public void MoveSelectionHorizontally(HorizontalDirection direction, bool addToSelection)
		{
			Maybe.Do(EditionInfo, info =>
			{
				ModifySelection(MoveHorizontally(info.Selection.End, direction, info.Edition).Index, addToSelection);
			}).ElseThrow(() => new InvalidOperationException("Can only modify selection when editing."));
		}

		public void MoveSelectionToEndHorizontally(HorizontalDirection direction, bool addToSelection)
		{
			Maybe.Do(EditionInfo, info =>
			{
				ModifySelection(MoveToEndHorizontally(info.Selection.End, direction, info.Edition).Index, addToSelection);
			}).ElseThrow(() => new InvalidOperationException("Can only modify selection when editing."));
		}

		/// <summary>
		/// start is relative to the edition and the result is clamped inside it. Unlike the other
		/// actions, this does nothing instead of throwing when not editing.
		/// </summary>
		public void SetSelection(int start, int length)
		{
			Maybe.Do(Edition, edition =>
			{
				var selection = edition.Clamp(new Range(edition.Start + start, length));
				EditionInfo = Maybe.Just(new EditionInfo(edition, selection));
			});
		}

		#endregion

		#region Geometry

		/// <summary>
		/// A lazy iterator: each block's chars are yielded before its text is drawn, so the fills
		/// the caller makes per char end up under the text. The text is drawn only as the caller
		/// enumerates.
		/// </summary>
		IEnumerable<CharInfo> PaintCharLoop(Graphics graphics)
		{
			foreach (var block in Cache.ZeroedText.ColorBlocks)
			{
				foreach (int index in block.Range.Indexes)
					yield return Chars[index];

				// Draw whole block at once because it's much faster than drawing each individually
				var charInfo = Chars[block.Range.Start];
				var charRect = GetCharRect(charInfo);
				var point = new Point(charRect.Left, charRect.Top + _LineSpacing);
				// Each block colour is used as an index into Palette.
				var color = _Palette[block.Color];
				// The placeholder colour is drawn with the bold italic font. Every block colour must be a
				// valid index into Palette.
				var font = block.Color == (byte)LambdaColor.Placeholder ? BoldItalic : Font;
				TextFormatFlags format = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding; // NoPrefix is needed to keep the strings intact, since otherwise ampersands ('&') would be treated as hotkey prefixes and not drawn
				TextRenderer.DrawText(graphics, Cache.ZeroedText.Text.Substring(block.Range.Start, block.Range.Length), font, point, color, format);
			}
		}

		/// <summary>
		/// While editing, this draws the edition and selection boxes right of the margin and the
		/// caret; otherwise it draws only the highlight.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

			Maybe.Do(EditionInfo, info =>
			{
				foreach (var ch in PaintCharLoop(e.Graphics))
				{
					if (ch.Pos.Column >= GetRangeMargin(info.Edition))
					{
						var visibleCharRect = GetVisibleCharRect(ch);
						// An empty edition still gets one box at its start so its position stays
						// visible.
						if (info.Edition.Contains(ch.Index) || info.Edition.IntLength == 0 && info.Edition.Start == ch.Index) e.Graphics.FillRectangle(_EditionBrush, visibleCharRect);
						// The active selection colour is used when this control or its parent has
						// focus.
						if (info.Selection.Contains(ch.Index)) e.Graphics.FillRectangle(Focused || Parent != null && Parent.Focused ? _SelectionBrush : _InactiveSelectionBrush, visibleCharRect);
					}
					if (info.Selection.End.Equals(ch.Index)) // Note: this is drawn after the boxes above so that it wouldn't get hidden by them
					{
						if (CaretIsVisible)
						{
							using (var caretBrush = new SolidBrush(Palette[0]))
								e.Graphics.FillRectangle(caretBrush, GetCursorRect(ch.Pos));
						}
					}
				}
			}).ElseDo(() => // Draw highlight separately so it won't draw over the other things
			{
				foreach (var ch in PaintCharLoop(e.Graphics))
				{
					if (RangeSquareContains(Highlight, ch.Index))
					{
						var visibleCharRect = GetVisibleCharRect(ch);
						e.Graphics.FillRectangle(_HighlightBrush, visibleCharRect);
					}
				}
			});

			base.OnPaint(e);
		}

		public Rectangle GetCursorRect(CharPos pos)
		{
			var charRect = GetCharRect(pos);
			return new Rectangle(charRect.X, charRect.Y, SystemInformation.CaretWidth, charRect.Height);
		}
		/// <summary>
		/// A '\n' or '\0' cell is narrowed to four caret widths, except on a line holding only that
		/// char, where the full cell keeps an empty line visible.
		/// </summary>
		public Rectangle GetVisibleCharRect(CharInfo ch)
		{
			var charRect = GetCharRect(ch);
			return Lines[ch.Pos.Line].Text.Length == 1 || CharHasWidth(ch.Char) ? charRect : new Rectangle(charRect.X, charRect.Y, SystemInformation.CaretWidth * 4, charRect.Height);
		}
		public Rectangle GetCharRect(CharPos pos)
		{
			// Padding.Left is a special case which needs a separate calculation. Everything else gets aligned with the rest of the calculations.
			return new Rectangle(Padding.Left + pos.Column * FontSize.Width, Padding.Top + pos.Line * FontSize.Height, FontSize.Width, FontSize.Height);
		}
		public Rectangle GetCharRect(CharInfo charInfo)
		{
			return GetCharRect(charInfo.Pos);
		}
		/// <summary>
		/// The rectangle ends at the cell one past the line's last char. Line numbers outside Lines
		/// use column 0, which gives a single-cell width.
		/// </summary>
		public Rectangle GetLineRect(int line)
		{
			// First letter
			var first = GetCharRect(new CharPos(line, 0));
			// Last letter
			var last = GetCharRect(new CharPos(line, line >= 0 && line < Lines.Count ? Lines[line].Text.Length : 0));

			return new Rectangle(first.X, first.Y, last.Right - first.Left, last.Bottom - first.Top);
		}

		#endregion

		#region Converters

		#region Char

		/// <summary>Chars that don't have width on screen.</summary>
		public static bool CharHasWidth(char ch) { return ch != '\n' && ch != '\0'; }

		#endregion

		#region CharPos

		/// <summary>
		/// Every line ends in '\n' or the trailing '\0', so line.Count is at least 1 and the column
		/// clamp cannot go below 0.
		/// </summary>
		public CharInfo GetCharAt(CharPos pos)
		{
			// Clamp between 0 and end, in both line and col
			int clampedRow = pos.Line.Clamp(0, Lines.Count - 1);
			var line = Lines[clampedRow];
			int clampedCol = pos.Column.Clamp(0, line.Count - 1);
			return line[clampedCol];
		}

		public CharInfo GetCharAt(int line, int column)
		{
			return GetCharAt(new CharPos(line, column));
		}

		#endregion

		#region Point

		/// <summary>
		/// Points inside the top or left padding divide to row or column 0 (integer division
		/// truncates toward zero), and the result is clamped anyway.
		/// </summary>
		public CharInfo GetCharAt(Point point)
		{
			point -= new Size(Padding.Left, Padding.Top);
			var pos = new CharPos(point.Y / FontSize.Height, point.X / FontSize.Width);
			return GetCharAt(pos);
		}

		/// <summary>
		/// A point on a '\n' or '\0' past the text is moved to the previous char on the same line.
		/// Since the point lies right of that char's middle, it usually counts as the right half,
		/// and AveragedIndex then lands on the line end.
		/// </summary>
		public SidedCharInfo GetSidedCharAt(Point point)
		{
			var ch = GetCharAt(point);
			if (!CharHasWidth(ch.Char) && ch.Pos.Column > 0) ch = Chars[ch.Index - 1];
			var rect = GetCharRect(ch);
			bool isRightHalf = CharHasWidth(ch.Char) && point.X > rect.Left + rect.Width / 2;

			return new SidedCharInfo(ch, isRightHalf);
		}

		#endregion

		#region Range

		/// <param name="index">An index in Chars</param>
		public bool RangeSquareContains(Range range, int index)
		{
			var ch = Chars[index];
			return range.Contains(index) && ch.Pos.Column >= GetRangeMargin(range);
		}

		/// <param name="index">An index in Chars</param>
		public int ClampToRangeSquare(Range range, int index)
		{
			var margin = GetRangeMargin(range);
			var clamped = Chars[range.Clamp(index)];
			return GetCharAt(clamped.Pos.Line, Math.Max(margin, clamped.Pos.Column)).Index;
		}

		/// <summary>
		/// False when not editing.
		/// </summary>
		public bool EditionContains(int index)
		{
			return EditionInfo.Select(info => RangeSquareContains(info.Edition, index)).Else(false);
		}

		#endregion

		#endregion

		#endregion

		#region Type CharPos

		[System.Diagnostics.DebuggerDisplay("Line: {Line}, Column: {Column}")]
		public struct CharPos
		{
			public readonly int Line;
			public readonly int Column;
			public CharPos(int line, int column) { Line = line; Column = column; }
			public Point CalculateTopLeft(Size fontSize) { return new Point(Column * fontSize.Width, Line * fontSize.Height); }

			public static CharPos operator +(CharPos left, CharPos right) { return new CharPos(left.Line + right.Line, left.Column + right.Column); }
			public static CharPos operator -(CharPos left, CharPos right) { return new CharPos(left.Line - right.Line, left.Column - right.Column); }
			public static CharPos operator -(CharPos pos) { return new CharPos(-pos.Line, -pos.Column); }
		}

		#endregion

		#region Type CharInfo

		[System.Diagnostics.DebuggerDisplay("Index: {Index}, Char: {Char}, Line: {Pos.Line}, Column: {Pos.Column}")]
		public struct CharInfo
		{
			public readonly int Index;
			public readonly ColoredChar Char;
			public readonly CharPos Pos;
			public CharInfo(int index, ColoredChar _char, CharPos pos) { Index = index; Char = _char; Pos = pos; }
			public override string ToString() { return $"Index: {Index}, Char: {Char}, Line: {Pos.Line}, Column: {Pos.Column}"; }
		}

		#endregion

		#region Type SidedCharInfo

		[System.Diagnostics.DebuggerDisplay("Index: {Info.Index}, Char: {Info.Char}, RightHalf: {RightHalf}, Line: {Info.Pos.Line}, Column: {Info.Pos.Column}")]
		public struct SidedCharInfo
		{
			public readonly CharInfo Info;
			public readonly bool RightHalf;
			/// <summary>
			/// Converts a click on a char into an insertion index: the right half means after the
			/// char.
			/// </summary>
			public int AveragedIndex { get { return RightHalf ? Info.Index + 1 : Info.Index; } }
			public SidedCharInfo(CharInfo info, bool rightHalf) { Info = info; RightHalf = rightHalf; }
			public override string ToString() { return $"Index: {Info.Index}, Char: {Info.Char}, RightHalf: {RightHalf}, Line: {Info.Pos.Line}, Column: {Info.Pos.Column}"; }
		}

		#endregion

		#region Type LineInfo

		/// <summary>
		/// Index is the absolute index of the line's first char, and Text includes the line's
		/// trailing '\n' or '\0'.
		/// </summary>
		public class LineInfo : ICountable<CharInfo>
		{
			public readonly int Line;
			public readonly int Index;
			public readonly ColoredString Text;

			public CharInfo this[int column] { get { return CharAt(column); } }
			public int Count { get { return Text.Length; } }

			public LineInfo(int line, int index, ColoredString text)
			{
				Line = line; Index = index; Text = text;
			}
			private CharInfo CharAt(int column)
			{
				if (column >= Text.Length) throw new ArgumentOutOfRangeException("column");
				var pos = new CharPos(Line, column);
				return new CharInfo(Index + column, Text[column], pos);
			}
			public IEnumerator<CharInfo> GetEnumerator()
			{
				for (int col = 0; col < Count; col++)
					yield return new CharInfo(Index + col, Text[col], new CharPos(Line, col));
			}
			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}

		#endregion

		#region Type CharInfos

		/// <summary>
		/// A live view over the cache, so it always reflects the last Update.
		/// </summary>
		public class CharInfos : ICountable<CharInfo>
		{
			readonly CharCache Cache;

			public int Count { get { return Cache.CharCount; } }
			public CharInfo this[int index] { get { return Cache.CharAt(index); } }

			public CharInfos(CharCache cache)
			{
				Cache = cache;
			}

			public IEnumerator<CharInfo> GetEnumerator()
			{
				return Cache.EnumerateChars();
			}
			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}

		#endregion

		#region Type CharCache

		public class CharCache
		{
			private readonly List<LineInfo> _Lines = new List<LineInfo>();
			public readonly ICountable<LineInfo> Lines;
			private readonly List<int> IndexToLine = new List<int>();
			public readonly CharInfos Chars;
			public int LongestLine { get; private set; }

			public ColoredString ZeroedText { get; private set; }
			public int CharCount { get { return ZeroedText.Length; } }

			public CharCache(Action<Action<ColoredString>> receiveUpdate)
			{
				Lines = _Lines.AsCountable();
				Chars = new CharInfos(this);

				receiveUpdate(Update);
			}

			/// <summary>
			/// Example: "ab\nc" becomes ZeroedText "ab\nc\0", with lines (0, index 0, "ab\n") and
			/// (1, index 3, "c\0"), IndexToLine [0,0,0,1,1] and LongestLine 3. Empty text gives a
			/// single line "\0".
			/// </summary>
			private void Update(ColoredString text)
			{
				LongestLine = 0;
				// The trailing '\0' gives the caret a cell after the last char and makes sure the
				// last line is never empty.
				ZeroedText = text + new ColoredString('\0', 0); // Zeroed

				_Lines.Clear();
				IndexToLine.Clear();
				var lineText = ColoredString.CreateBuilder();
				int lineStart = 0;
				for (int index = 0; index < ZeroedText.Length; index++)
				{
					var c = ZeroedText[index];
					lineText.Append(c);
					// The line number is recorded before the '\n' closes the line, so a newline
					// belongs to the line it ends.
					IndexToLine.Add(_Lines.Count);
					if (c == '\n')
					{
						LongestLine = Math.Max(LongestLine, lineText.Length);
						_Lines.Add(new LineInfo(_Lines.Count, lineStart, lineText.ToImmutable()));
						lineStart = index + 1;
						lineText.Clear();
					}
				}
				LongestLine = Math.Max(LongestLine, lineText.Length);
				_Lines.Add(new LineInfo(_Lines.Count, lineStart, lineText.ToImmutable()));
			}

			/// <summary>
			/// Constant-time lookup: IndexToLine gives the line, and the column is the offset from
			/// that line's start index.
			/// </summary>
			public CharInfo CharAt(int index)
			{
				if (index < 0 || index >= ZeroedText.Length) throw new ArgumentOutOfRangeException("index");
				int lineIndex = IndexToLine[index];
				int lineStart = Lines[lineIndex].Index;
				int column = index - lineStart;
				return new CharInfo(index, ZeroedText[index], new CharPos(lineIndex, column));
			}

			/// <summary>
			/// Recomputes positions in one pass without IndexToLine, using the same rule that a
			/// '\n' ends its own line.
			/// </summary>
			public IEnumerator<CharInfo> EnumerateChars()
			{
				int line = 0;
				int col = 0;
				for (int i = 0; i < ZeroedText.Length; i++)
				{
					var ch = ZeroedText[i];
					yield return new CharInfo(i, ch, new CharPos(line, col));
					col++;
					if (ch == '\n') { line++; col = 0; }
				}
			}
		}

		#endregion
	}
}
