/*
 * Stores colours as strings, one slot per LambdaColor value, and reads or writes them as XML with
 * XmlSerializer. LambdaColors.ApplyTheme turns these strings into colours.
 */
using System.IO;
using System.Xml.Serialization;

namespace LambdaGUI.LambdaTokens
{
    public class LambdaTheme
    {
        /// <summary>
        /// Public so that XmlSerializer includes it. An unset slot stays null, and ApplyTheme skips
        /// it.
        /// </summary>
        public string[] Colors = new string[System.Enum.GetValues(typeof(LambdaColor)).Length];

        public void SetDefault(string color)
        {
            foreach (var v in System.Enum.GetValues(typeof(LambdaColor)))
                if (v.Equals(Utils.LambdaHighlighter.GetColor(Utils.LambdaHighlighter.ColorIndex.Default)))
                    SetColor((LambdaColor)v, color);
        }

        public void SetColor(LambdaColor colorIndex, string color)
        {
            Colors[(byte)colorIndex] = color;
        }

        public string GetColor(LambdaColor color)
        {
            return Colors[(byte)color];
        }

        /// <summary>
        /// Throws if the file cannot be opened or does not deserialize as a LambdaTheme.
        /// </summary>
        public static LambdaTheme Load(string path)
        {
            var serializer = new XmlSerializer(typeof(LambdaTheme));
            using (var stream = File.OpenRead(path))
                return (LambdaTheme)serializer.Deserialize(stream);
        }

        public void Save(string path)
        {
            var serializer = new XmlSerializer(typeof(LambdaTheme));
            // Create truncates, so no bytes of a longer old file are left at the end.
            using (var stream = File.Create(path))
                serializer.Serialize(stream, this);
        }
    }
}
