/*
 * Fills WinForms image lists with nine device icons, plus greyed, faded "disabled" variants, under
 * keys such as "icon3.png" and "icon3-disabled.png". Each of the three public methods resets its
 * list to 32-bit colour at the list's own size and clears it before adding images. LoadIcon finds
 * each image through a fallback chain of icon numbers and scales it with ResizeIcon.
 * CreateDisabledIcon then derives the disabled look from that scaled bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MeshCentralRouter
{
    public static class ElneNiaDeviceIcons
    {
        private const int IconCount = 9;

        public static void ApplyAlternating(ImageList imageList)
        {
            if (imageList == null) return;

            Size imageSize = GetImageSize(imageList);
            imageList.ColorDepth = ColorDepth.Depth32Bit;
            imageList.ImageSize = imageSize;
            imageList.Images.Clear();

            // Each icon adds its active and disabled entries back to back, so icon n sits at index
            // 2n-2 and its disabled form at 2n-1; icon 3, for example, lands at indices 4 and 5.
            for (int iconNumber = 1; iconNumber <= IconCount; iconNumber++)
            {
                using (Bitmap icon = LoadIcon(iconNumber, imageSize))
                {
                    // A copy is added because `icon` is disposed when its using block ends.
                    imageList.Images.Add("icon" + iconNumber + ".png", new Bitmap(icon));
                    using (Bitmap disabled = CreateDisabledIcon(icon))
                    {
                        imageList.Images.Add("icon" + iconNumber + "-disabled.png", new Bitmap(disabled));
                    }
                }
            }
        }

        public static void ApplySeparate(ImageList activeImageList, ImageList disabledImageList)
        {
            // The active list is filled even when there is no disabled list; each icon is loaded
            // and scaled again for the second list.
            ApplyActive(activeImageList);
            if (disabledImageList == null) return;

            Size imageSize = GetImageSize(disabledImageList);
            disabledImageList.ColorDepth = ColorDepth.Depth32Bit;
            disabledImageList.ImageSize = imageSize;
            disabledImageList.Images.Clear();

            for (int iconNumber = 1; iconNumber <= IconCount; iconNumber++)
            {
                using (Bitmap icon = LoadIcon(iconNumber, imageSize))
                using (Bitmap disabled = CreateDisabledIcon(icon))
                {
                    disabledImageList.Images.Add("icon" + iconNumber + "-disabled.png", new Bitmap(disabled));
                }
            }
        }

        public static void ApplyActive(ImageList imageList)
        {
            if (imageList == null) return;

            Size imageSize = GetImageSize(imageList);
            imageList.ColorDepth = ColorDepth.Depth32Bit;
            imageList.ImageSize = imageSize;
            imageList.Images.Clear();

            for (int iconNumber = 1; iconNumber <= IconCount; iconNumber++)
            {
                using (Bitmap icon = LoadIcon(iconNumber, imageSize))
                {
                    imageList.Images.Add("icon" + iconNumber + ".png", new Bitmap(icon));
                }
            }
        }

        private static Size GetImageSize(ImageList imageList)
        {
            // A list with a zero width or height falls back to 32x32.
            if (imageList.ImageSize.Width > 0 && imageList.ImageSize.Height > 0)
            {
                return imageList.ImageSize;
            }
            return new Size(32, 32);
        }

        private static Bitmap LoadIcon(int iconNumber, Size size)
        {
            // For each candidate, the embedded resource is tried before the file under
            // assets/elnenia/device-icons.
            foreach (int candidate in IconCandidates(iconNumber))
            {
                using (var stream = OpenEmbeddedIconStream(candidate))
                {
                    if (stream != null)
                    {
                        using (var source = new Bitmap(stream))
                        {
                            return ResizeIcon(source, size);
                        }
                    }
                }

                var iconPath = GetIconPath(candidate);
                if (File.Exists(iconPath))
                {
                    using (var source = new Bitmap(iconPath))
                    {
                        return ResizeIcon(source, size);
                    }
                }
            }

            // No candidate was found, so a blank, fully transparent bitmap keeps the list at nine
            // entries per pass.
            return new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        }

        private static int[] IconCandidates(int iconNumber)
        {
            // With IconCount at 9, only icon 9 takes this branch, trying 9, then 8, then 1. Icon 5
            // tries 5, then 1, and anything below 1 uses icon 1 alone.
            if (iconNumber > 8)
            {
                return new[] { iconNumber, 8, 1 };
            }
            if (iconNumber < 1)
            {
                return new[] { 1 };
            }
            return new[] { iconNumber, 1 };
        }

        private static Stream OpenEmbeddedIconStream(int iconNumber)
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null) return null;

            // The leading dot anchors the match, so ".icon1.png" does not match a name ending in
            // "icon11.png". Any namespace prefix is accepted, and the first matching name wins,
            // ignoring case.
            string suffix = ".icon" + iconNumber + ".png";
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                if (resourceName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return assembly.GetManifestResourceStream(resourceName);
                }
            }
            return null;
        }

        private static string GetIconPath(int iconNumber)
        {
            var assembly = Assembly.GetEntryAssembly();
            // A hosted process has no entry assembly, as OpenEmbeddedIconStream allows for; there
            // is no install folder to look in then.
            if (assembly == null) return null;
            var baseDirectory = Path.GetDirectoryName(assembly.Location);
            return Path.Combine(baseDirectory, "assets", "elnenia", "device-icons", "icon" + iconNumber + ".png");
        }

        private static Bitmap ResizeIcon(Bitmap source, Size size)
        {
            // The source is stretched to exactly the target size, so a non-square source loses its
            // aspect ratio.
            var output = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(output))
            {
                // Clearing to transparent keeps the source's transparent areas transparent after
                // SourceOver drawing.
                g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceOver;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.DrawImage(source, new Rectangle(0, 0, size.Width, size.Height));
            }
            return output;
        }

        private static Bitmap CreateDisabledIcon(Bitmap source)
        {
            var output = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            // Rows weight the red, green and blue inputs; each output channel gets the same
            // luminance plus a 0.35 offset, giving a light grey, and alpha is scaled to 0.45. Pure
            // opaque red gives 0.30 + 0.35 = 0.65, about 166 per channel, at alpha about 115.
            // Black becomes about 89, and white clamps to 255.
            var matrix = new ColorMatrix(new[]
            {
                new[] { 0.30f, 0.30f, 0.30f, 0f, 0f },
                new[] { 0.59f, 0.59f, 0.59f, 0f, 0f },
                new[] { 0.11f, 0.11f, 0.11f, 0f, 0f },
                new[] { 0f,    0f,    0f,    0.45f, 0f },
                new[] { 0.35f, 0.35f, 0.35f, 0f, 1f }
            });

            using (var g = Graphics.FromImage(output))
            using (var attrs = new ImageAttributes())
            {
                g.Clear(Color.Transparent);
                attrs.SetColorMatrix(matrix);
                g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height),
                    0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attrs);
            }
            return output;
        }
    }
}
