/*
 * Describes a span by a start and a signed length, so a range can run backwards from Start. Left
 * and Right give its ordered bounds, and Length gives its size.
 */
using System;

using Utilities;

namespace LambdaGUI.Utils
{
    /// <summary>
    /// Used instead of tuple type.
    /// </summary>
    public struct Range
    {
        public readonly int Start;
        public readonly int IntLength;
        public int Length => Math.Abs(IntLength);
        public int End => Start + IntLength;
        public int Left => Math.Min(Start, End);
        public int Right => Math.Max(Start, End);
        public ICountable<int> Indexes => Countable.Range(Left, Length);

        public static readonly Range Empty = new Range(0, 0);

        public Range(int start, int intLength)
        {
            if (start < 0) throw new ArgumentOutOfRangeException(nameof(start));
            // Both ends must be non-negative: Range(2, -3) throws because End would be -1.
            if (start + intLength < 0) throw new InvalidOperationException("Start + Length must be non-negative");
            Start = start;
            IntLength = intLength;
        }

        public static Range StartToEnd(int start, int end) => new Range(start, end - start);

        public int Clamp(int number)
        {
            int left, right;
            // The bounds are ordered by the sign of IntLength: Range(5,-3) has left 2 and right 5,
            // so Clamp(7) returns 5.
            if (IntLength >= 0) { left = Start; right = End; }
            else { left = End; right = Start; }

            if (number <= left) return left;
            if (number >= right) return right;
            return number;
        }

        /// <summary>
        /// Clamps each end separately, which keeps content's direction.
        /// </summary>
        public Range Clamp(Range content) => StartToEnd(Clamp(content.Start), Clamp(content.End));

        /// <summary>
        /// Range(2,3) reversed has Start 5 and IntLength -3: the same cells in the opposite
        /// direction.
        /// </summary>
        public Range Reverse() => StartToEnd(End, Start);

        /// <summary>
        /// The range is half-open, so Right itself is excluded.
        /// </summary>
        public bool Contains(int index) => index >= Left && index < Right;

        public bool Contains(Range range) => Left <= range.Left && Right >= range.Right;

        /// <summary>
        /// Uses Left and Length, so a reversed range yields the same text.
        /// </summary>
        public string Substring(string text) => text.Substring(Left, Length);
        public ColoredString Substring(ColoredString text) => text.Substring(Left, Length);

        public override string ToString() => $"Start: {Start}, Length: {Length}";
        /// <summary>
        /// Shifts only Start; the constructor throws if the shifted range would reach below 0.
        /// </summary>
        public static Range operator +(Range range, int scalar) => new Range(range.Start + scalar, range.IntLength);
        public static Range operator -(Range range, int scalar) => new Range(range.Start - scalar, range.IntLength);
    }
}
