/*
 * Holds one display colour per LambdaColor value, filled from the theme file when the class is
 * first used, except inside a designer. Reload and ApplyTheme overwrite palette entries in place,
 * and GetColor reads them by the enum's numeric value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace LambdaGUI.LambdaTokens
{
    public static class LambdaColors
    {
        /// <summary>
        /// Sized to the enum's member count, so indexing by the (byte) value assumes the values run
        /// from zero without gaps.
        /// </summary>
        private static readonly Color[] _Palette = new Color[System.Enum.GetValues(typeof(LambdaColor)).Length];
        private static readonly string ThemePath = "Contents\\LambdaTheme.xml";
        public static IReadOnlyList<Color> Palette => _Palette;
        static LambdaColors()
        {
            // LicenseManager reports Designtime while a designer hosts the code, so no theme file
            // is read there.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
                ApplyTheme(LambdaTheme.Load(ThemePath));
        }

        public static void Reload()
        {
            ApplyTheme(LambdaTheme.Load(ThemePath));
        }

        public static void ApplyTheme(LambdaTheme theme)
        {
            try
            {
                for (int i = 0; i < theme.Colors.Length; i++)
                {
                    var themeColor = theme.Colors[i];

                    // An empty theme entry keeps the current colour, so a theme can override only
                    // some colours. An entry that ColorTranslator cannot parse becomes red.
                    if (!string.IsNullOrEmpty(themeColor))
                    {
                        try
                        {
                            _Palette[i] = ColorTranslator.FromHtml(themeColor);
                        }
                        catch
                        {
                            _Palette[i] = Color.Red;
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private static void SetDefault(Color color)
        {
            foreach (var v in System.Enum.GetValues(typeof(LambdaColor)))
            {
                if (v.Equals(Utils.LambdaHighlighter.GetColor(Utils.LambdaHighlighter.ColorIndex.Default)))
                    SetColor((LambdaColor)v, color);
            }
        }

        private static void SetColor(LambdaColor colorIndex, Color color)
        {
            _Palette[(byte)colorIndex] = color;
        }

        public static Color GetColor(LambdaColor color)
        {
            return Palette[(byte)color];
        }
    }
}
