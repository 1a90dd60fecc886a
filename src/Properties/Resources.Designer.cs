using System.Drawing;
using System.Resources;

namespace LambdaGUI.Properties
{
    /// <summary>
    /// Typed access to the images of Resources.resx (written by hand, in the shape the resource
    /// generator gives; "namespace" is a keyword, hence _namespace).
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager =>
            resourceMan ??= new ResourceManager("LambdaGUI.Properties.Resources", typeof(Resources).Assembly);

        private static Bitmap GetBitmap(string name) => (Bitmap)ResourceManager.GetObject(name);

        internal static Bitmap _namespace => GetBitmap("namespace");

        internal static Bitmap variable => GetBitmap("variable");

        internal static Bitmap lightning => GetBitmap("lightning");

        internal static Bitmap bulb => GetBitmap("bulb");

        internal static Bitmap literal => GetBitmap("literal");
    }
}
