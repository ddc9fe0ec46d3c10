using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalveMex.Growth
{
    /// <summary>
    /// Renders a <see cref="QrCode"/> matrix into an image.
    ///
    /// Kept apart from <see cref="QrCode"/>: that type only produces the matrix, and everything
    /// here - pixel buffers, WPF - belongs to the window.
    /// </summary>
    public static class QrImage
    {
        /// <summary>Blank modules kept free on every side by default.</summary>
        public const int Quiet = 2;

        /// <summary>
        /// A ready-to-bind, frozen image of <paramref name="text"/>, or null if it can't be encoded.
        ///
        /// Each module is drawn as an exact <paramref name="scale"/>x<paramref name="scale"/> block
        /// with no anti-aliasing, and the quiet margin is painted in the light colour. Frozen, so
        /// it can cross threads.
        /// </summary>
        public static BitmapSource Build(string text, int quiet = Quiet, int scale = 1)
        {
            QrCode qr = QrCode.Encode(text);
            if (qr is null)
                return null;

            // A missing resource gives default(Color). Its RGB is black, so if both keys are
            // missing the whole image is black.
            Color dark = Rgb("QrDarkBrush");
            Color light = Rgb("QrLightBrush");

            // A 21-module code at the defaults is (21 + 4) × 1 = 25 px. With Dump's quiet 4 and
            // scale 8 it is (21 + 8) × 8 = 232 px.
            int side = (qr.Size + quiet * 2) * scale;
            var pixels = new byte[side * side * 4];

            for (int y = 0; y < side; y++)
            {
                for (int x = 0; x < side; x++)
                {
                    // Integer division maps each scale-by-scale block to one module, so scale must
                    // be positive. A negative result or one at least Size is margin.
                    int mx = x / scale - quiet;
                    int my = y / scale - quiet;
                    // Bounds are tested before qr is indexed, so margin pixels never reach the
                    // indexer.
                    bool isDark = mx >= 0 && my >= 0 && mx < qr.Size && my < qr.Size && qr[mx, my];

                    // Bgra32 is blue first.
                    Color c = isDark ? dark : light;
                    // Rows are side * 4 bytes, the same stride passed to BitmapSource.Create.
                    int p = (y * side + x) * 4;
                    pixels[p] = c.B;
                    pixels[p + 1] = c.G;
                    pixels[p + 2] = c.R;
                    // Alpha is always 255, whatever the theme colour's own alpha.
                    pixels[p + 3] = 255;
                }
            }

            var image = BitmapSource.Create(side, side, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, side * 4);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Rasterizes <paramref name="text"/> to <paramref name="path"/> as a PNG, with a wider
        /// margin and a larger scale. Returns false if the text can't be encoded.
        /// </summary>
        public static bool Dump(string text, string path)
        {
            BitmapSource image = Build(text, quiet: 4, scale: 8);
            if (image == null)
                return false;

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using FileStream stream = File.Create(path);
            encoder.Save(stream);
            return true;
        }

        // Resource keys, not literals, so the colours follow the application's theme resources.
        private static Color Rgb(string key) =>
            Application.Current?.TryFindResource(key) is System.Windows.Media.SolidColorBrush brush
                ? brush.Color
                : default;
    }
}
