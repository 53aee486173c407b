using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace TransferConnector.Utils
{
    /// <summary>
    /// Icon to and from base64 PNG text for sending across the connection.
    /// </summary>
    public static class IconConvert
    {
        public static string ToBase64(this Icon icon)
        {
            using (var stream = new MemoryStream())
            {
                // PNG keeps the bitmap's transparency.
                using (var bitmap = icon.ToBitmap())
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static Icon FromBase64(string rdiIcon)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(rdiIcon)))
            {
                // GetHicon copies the pixels into a new icon handle, which is cloned into the
                // returned Icon and then destroyed, as is the decoded Bitmap.
                return IconService.GetIconFromBitmap((Bitmap)System.Drawing.Image.FromStream(stream));
            }
        }
    }
}
