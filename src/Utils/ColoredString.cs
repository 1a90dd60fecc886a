/*
 * Pairs a string with one color byte per character and treats the pair as an immutable value. Each
 * edit (Append, Insert, Remove, Replace, Substring) returns a new instance and applies the same
 * change to Text and to the ByteArray of colors, so the two keep the same length. The nested
 * Builder keeps a StringBuilder and a List<byte> in step for repeated edits, and ToImmutable turns
 * them into a ColoredString. ColorBlocks walks the text and splits it into runs of one color that
 * also end after each newline.
 */
using Utilities;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace LambdaGUI.Utils
{

    public class ColoredString : IEnumerable<ColoredChar>, IEquatable<ColoredString>
    {
        public readonly string Text;
        /// <summary>
        /// Although this is a public field, ByteArray has no mutators, so the colors cannot change
        /// after construction; entry i is the color of Text[i].
        /// </summary>
        public readonly ByteArray _Colors;
        public IReadOnlyList<byte> Colors => _Colors;
        public int Length => Text.Length;
        /// <summary>
        /// Builds a new pair on each access; the index is checked by both Text and _Colors.
        /// </summary>
        public ColoredChar this[int index] => new ColoredChar(Text[index], _Colors[index]);
        /// <summary>
        /// Recomputed lazily on every enumeration; nothing is cached.
        /// </summary>
        public IEnumerable<ColorBlock> ColorBlocks => GetColorBlocks();

        public static readonly ColoredString Empty = new ColoredString("", ByteArray.Empty);

        #region Constructors
        /// <summary>
        /// Does not check that colors has Text.Length entries; the public constructors and edits
        /// below pass matching lengths.
        /// </summary>
        private ColoredString(string text, ByteArray colors)
        {
            Text = text;
            _Colors = colors;
        }

        public ColoredString(char ch, byte color) : this(ch.ToString(), new ByteArray(color)) { }
        public ColoredString(ColoredChar ch) : this(ch.Char, ch.Color) { }
        /// <summary>
        /// Repeats color Text.Length times through ByteArray's repeating constructor; empty text
        /// gets no colors.
        /// </summary>
        public ColoredString(string text, byte color) : this(text, new ByteArray(color, text.Length)) { }
        #endregion

        #region ColorBlockEnumeration

        public struct ColorBlock
        {
            public readonly byte Color;
            /// <summary>
            /// The block covers Start up to End, with End exclusive.
            /// </summary>
            public readonly Range Range;
            public ColorBlock(byte color, Range range)
            {
                Color = color;
                Range = range;
            }
            public override string ToString() => $"Color: {Color}, Range: {Range}";
        }

        private ColorBlock CreateColorBlock(int start, int end)
        {
            // The block's color is taken from its first character.
            return new ColorBlock(_Colors[start], Range.StartToEnd(start, end));
        }

        /// <summary>
        /// Trace for Text "ab\nc" with colors {1,1,2,2}: at i=2 the newline emits block [0,3) with
        /// color 1; the loop then ends with startingIndex 3, and the final check emits [3,4) with
        /// color 2.
        /// </summary>
        private IEnumerable<ColorBlock> GetColorBlocks()
        {
            if (Length == 0) yield break;

            var startingIndex = 0;
            var i = 0;

            while (i < Length)
            {
                // A newline closes the current block and belongs to it whatever its own color, so
                // a block never spans two lines.
                if (Text[i] == '\n')
                {
                    yield return CreateColorBlock(startingIndex, i + 1);
                    startingIndex = i + 1;
                }
                else if (_Colors[i] != _Colors[startingIndex])
                {
                    // A color change closes the block just before i, and the new block starts at
                    // i.
                    yield return CreateColorBlock(startingIndex, i);
                    startingIndex = i;
                }
                i++;
            }
            // Emits the trailing block; this is false when the text ends with a newline, which has
            // already closed its block.
            if (i > startingIndex)
            {
                yield return CreateColorBlock(startingIndex, i);
            }
        }
        #endregion

        #region Functional manipulation
        public ColoredString Append(ColoredString cs) => new ColoredString(Text + cs.Text, _Colors.Append(cs._Colors));

        public ColoredString Insert(int index, ColoredString cs)
        {
            // Arguments are evaluated left to right, so Text.Insert rejects a bad index before the
            // colors are touched.
            return new ColoredString(Text.Insert(index, cs.Text), _Colors.Insert(index, cs._Colors));
        }

        public ColoredString Remove(int index, int length)
        {
            return new ColoredString(Text.Remove(index, length), _Colors.Remove(index, length));
        }

        public ColoredString Replace(int startIndex, int length, ColoredString cs)
        {
            // Removes and then inserts at the same index: replacing 2 characters at 1 in "abcd"
            // with "X" gives "ad" and then "aXd".
            return Remove(startIndex, length).Insert(startIndex, cs);
        }
        #endregion

        #region ToStrings
        public override string ToString() => Text;
        public Builder ToBuilder() => new Builder(this);
        #endregion

        #region Other manipulation

        public ColoredString Substring(int startIndex, int length)
        {
            return new ColoredString(
                Text.Substring(startIndex, length),
                _Colors.GetRange(startIndex, length)
            );
        }
        #endregion

        #region Operators

        public static ColoredString operator +(ColoredString left, ColoredString right) => left.Append(right);
        /// <summary>
        /// Converting to string drops the colors.
        /// </summary>
        public static implicit operator string(ColoredString cs) => cs.Text;
        /// <summary>
        /// Lets a (text, color) tuple stand in for a ColoredString, with every character given the
        /// same color.
        /// </summary>
        public static implicit operator ColoredString((string text, byte color) tuple) =>
            new ColoredString(tuple.text, tuple.color);

        public static ColoredString Concat(IEnumerable<ColoredString> coloredStrings)
        {
            // One Builder accumulates everything, so each piece is copied into it once instead of
            // the whole result being copied on every Append.
            var builder = new Builder();
            foreach (var cs in coloredStrings)
            {
                builder.Append(cs);
            }
            return builder.ToImmutable();
        }

        public static ColoredString Concat(params ColoredString[] coloredStrings)
            => Concat((IEnumerable<ColoredString>)coloredStrings);

        #endregion

        #region Builder
        public class Builder
        {
            /// <summary>
            /// Text and Colors are parallel buffers: every mutator changes both at the same index,
            /// so Colors.Count stays equal to Text.Length.
            /// </summary>
            private readonly StringBuilder Text;
            private readonly List<byte> Colors;

            public int Length => Text.Length;
            public ColoredChar this[int index]
            {
                get { return new ColoredChar(Text[index], Colors[index]); }
                // The setter replaces the character and its color together at an existing index.
                set { Text[index] = value.Char; Colors[index] = value.Color; }
            }

            internal Builder(ColoredString copy)
            {
                Text = new StringBuilder(copy.Text);
                // ToList gives the builder its own list, so builder edits never reach the source's
                // bytes.
                Colors = copy._Colors.ToList();
            }
            /// <summary>
            /// Starts from Empty, with no text and no colors.
            /// </summary>
            internal Builder() : this(Empty) { }

            public void Append(ColoredString cs)
            {
                Text.Append(cs.Text);
                Colors.AddRange(cs._Colors);
            }
            public void Append(ColoredChar cc)
            {
                Text.Append(cc.Char);
                Colors.Add(cc.Color);
            }
            public void Append(string text, byte color) => Append(new ColoredString(text, color));
            public void Append(char ch, byte color) => Append(new ColoredString(ch, color));

            public void Insert(int index, ColoredString cs)
            {
                Text.Insert(index, cs.Text);
                Colors.InsertRange(index, cs._Colors);
            }

            public void Remove(int index, int length)
            {
                Text.Remove(index, length);
                Colors.RemoveRange(index, length);
            }

            public void Replace(int startIndex, int length, ColoredString cs)
            {
                Remove(startIndex, length);
                Insert(startIndex, cs);
            }

            public void Clear()
            {
                Text.Clear(); Colors.Clear();
            }

            /// <summary>
            /// Both buffers are copied, so the builder can keep being edited without affecting the
            /// returned value.
            /// </summary>
            public ColoredString ToImmutable() => new ColoredString(Text.ToString(), new ByteArray(Colors));
            public override string ToString() => Text.ToString();
        }
        public static Builder CreateBuilder() => new Builder();
        #endregion

        #region IEnumerable<ColoredChar> implementation, Equals and operators
        public IEnumerator<ColoredChar> GetEnumerator()
        {
            for (var i = 0; i < Text.Length; i++)
            {
                yield return this[i];
            }
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static bool AreEqual(ColoredString a, ColoredString b)
        {
            // The length check is a cheap early exit; after it the text must match ordinally and
            // every color byte must match.
            if (a.Text.Length != b.Text.Length) return false;
            else return a.Text.Equals(b.Text) && a._Colors.Equals(b._Colors);
        }

        public bool Equals(ColoredString other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return AreEqual(this, other);
        }

        public override bool Equals(object obj) => Equals(obj as ColoredString);

        /// <summary>
        /// Only Text is hashed, so texts that differ only in color share a hash; this stays
        /// consistent with Equals because equal values have equal text.
        /// </summary>
        public override int GetHashCode() => Text.GetHashCode();

        public static bool operator ==(ColoredString a, ColoredString b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return AreEqual(a, b);
        }

        public static bool operator !=(ColoredString a, ColoredString b) => !(a == b);
        #endregion
    }
}
