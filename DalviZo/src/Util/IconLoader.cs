/*
 * Loads a component icon embedded in the assembly by file name, and returns null when the resource
 * is missing or cannot be read as an image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace DalviZo.Util
{
    public static class IconLoader
    {
        public static Bitmap LoadIcon(string iconFileName)
        {
            try
            {
                // For "Icon_DiffPreview.png" the name becomes
                // "DalviZo.Resources.Icons.Icon_DiffPreview.png", which must match the embedded
                // resource name exactly.
                string resourceName = $"DalviZo.Resources.Icons.{iconFileName}";
                var assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null!;
                    // Copying into a new Bitmap detaches the image from the stream, which GDI+
                    // otherwise needs kept open, so both the stream and the temporary image can be
                    // disposed here.
                    using (var image = new Bitmap(stream))
                        return new Bitmap(image);
                }
            }
            catch (Exception)
            {
                return null!;
            }
        }
    }
}
