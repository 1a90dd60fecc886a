/*
 * Pairs one character with a byte color; it converts implicitly to its char and can be wrapped as
 * a one-character ColoredString.
 */
namespace LambdaGUI.Utils
{
    public struct ColoredChar
    {
        public readonly char Char;
        public readonly byte Color;
        public ColoredChar(char ch, byte color)
        {
            Char = ch; Color = color;
        }
        public override string ToString() => Char.ToString();
        public ColoredString ToColoredString() => new ColoredString(this);

        public static implicit operator char(ColoredChar ch) => ch.Char;
    }
}
