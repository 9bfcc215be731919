/*
 * Loads PNG images embedded as manifest resources in this assembly, matching them by name suffix,
 * and returns frozen bitmaps, or null when a resource is absent.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace TorsaNix.UI
{
    internal static class ResourceLoader
    {
        private static readonly Assembly Asm = Assembly.GetExecutingAssembly();

        // Find the manifest resource name that ends with ".Resources.<fileName>" (case-insensitive)
        private static string Find(string fileName)
        {
            // If several resources share the suffix, the first name returned wins.
            return Asm.GetManifestResourceNames()
                      .FirstOrDefault(n => n.EndsWith(".Resources." + fileName, StringComparison.OrdinalIgnoreCase));
        }

        public static ImageSource LoadPng(string fileName)
        {
            var key = Find(fileName);
            if (key == null) return null; // Resource not found

            using (var s = Asm.GetManifestResourceStream(key))
            {
                if (s == null) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, which lets the using block dispose
                // the stream. Freeze makes the bitmap read-only and usable across threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = s;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }
    }
}
