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
                // PNG keeps the bitmap's transparency; the temporary bitmap from ToBitmap is not
                // disposed.
                icon.ToBitmap().Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static Icon FromBase64(string rdiIcon)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(rdiIcon)))
            {
                // The Bitmap is decoded from a stream disposed right after, but GetHicon copies
                // the pixels into a new icon handle first.
                return Icon.FromHandle(((Bitmap)System.Drawing.Image.FromStream(stream)).GetHicon());
            }
        }
    }
}
