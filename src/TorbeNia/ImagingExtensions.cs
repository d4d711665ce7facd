using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorbeNia
{
    internal static class ImagingExtensions
    {
        /// <summary>
        /// Loads an image built as a resource into callingType's assembly; relativePath is relative
        /// to that assembly's root.
        /// </summary>
        public static void FromBitmapResource(this System.Windows.Controls.Image image, Type callingType, string relativePath)
        {
            var assemblyName = callingType.Assembly.GetName().Name;
            var bitmap = new BitmapImage(new Uri(
                String.Format("pack://application:,,,/{0};component/{1}",
                    assemblyName, // Example: SomeLibrary
                    relativePath // Example: Assets/SomeImage.png
                ),
                UriKind.RelativeOrAbsolute));

            image.Source = bitmap;
        }

        // Capture an image of the given element
        public static System.Windows.Controls.Image CaptureImage(this FrameworkElement me, bool ensureSize = false)
        {
            // Elements need a size before they can be rendered, so a zero size is raised to 1.
            int widthActual = Convert.ToInt32(me.ActualWidth);
            // Convert.ToInt32 rounds to nearest, so a width of 0.4 becomes 0 and is then raised to
            // 1.
            widthActual = 0 == widthActual ? 1 : widthActual;
            int heightActual = Convert.ToInt32(me.ActualHeight);
            heightActual = 0 == heightActual ? 1 : heightActual;

            // Render the image.
            RenderTargetBitmap rtb = new RenderTargetBitmap(widthActual, heightActual, 96, 96, PixelFormats.Default);
            // At 96 DPI one bitmap pixel equals one device-independent unit, so the bitmap matches
            // the element's size.
            rtb.Render(me);

            // With ensureSize a 100x50 capture is shown as 99x49; the bitmap itself keeps its full
            // size.
            return new System.Windows.Controls.Image
            {
                Source = rtb,
                //Have to set the width/height -1 to get rid of the white box (else it has AntiAliasing issues)
                Stretch = Stretch.None, // This will ensure exact size, and keep the image sharp
                Width = widthActual - (ensureSize ? 1 : 0),
                Height = heightActual - (ensureSize ? 1 : 0),
            };
        }
    }
}
