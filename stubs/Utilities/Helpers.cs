// Replacement for the unavailable Utilities library: string and number helpers, comparers and direction enums.
using System;
using System.Collections.Generic;

namespace Utilities
{
    public enum HorizontalDirection
    {
        Left = -1,
        Right = 1
    }

    public enum VerticalDirection
    {
        Up = -1,
        Down = 1
    }

    public enum MoveDirection
    {
        Backward,
        Forward
    }

    public static class Strings
    {
        /// <summary>Joins the values with the separator (note the argument order).</summary>
        public static string Join(IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        /// <summary>Puts every line of the text on a new line that starts with the indent.</summary>
        public static string IndentDown(this string text, string indent)
        {
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            return string.Concat(Array.ConvertAll(lines, line => Environment.NewLine + indent + line));
        }

        public static int Clamp(this int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>A function that runs the action and returns Void.Instance.</summary>
        public static Func<Void> MakeVoidFunc(this Action action)
        {
            return () =>
            {
                action();
                return Void.Instance;
            };
        }
    }

    public static class MathUtils
    {
        public static int Max(params int[] values)
        {
            var max = int.MinValue;
            foreach (var value in values)
            {
                max = Math.Max(max, value);
            }
            return max;
        }
    }

    /// <summary>Orders strings character by character, letters before any other character.</summary>
    public sealed class AlphaFirstStringComparer : IComparer<string>
    {
        public static readonly AlphaFirstStringComparer CaseSensitive = new AlphaFirstStringComparer();

        private AlphaFirstStringComparer()
        {
        }

        public int Compare(string x, string y)
        {
            if (x == null || y == null)
            {
                return x == null ? (y == null ? 0 : -1) : 1;
            }
            for (var i = 0; i < x.Length && i < y.Length; i++)
            {
                var xLetter = char.IsLetter(x[i]);
                if (xLetter != char.IsLetter(y[i]))
                {
                    return xLetter ? -1 : 1;
                }
                if (x[i] != y[i])
                {
                    return x[i].CompareTo(y[i]);
                }
            }
            return x.Length.CompareTo(y.Length);
        }
    }
}
