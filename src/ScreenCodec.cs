/*
 * Encodes a screen capture as a JPEG no larger than 1280×2160, the most the viewer accepts, keeping
 * the aspect ratio.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Prirofen.Support
{
    public sealed class ScreenCodec
    {
        private readonly ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
        private readonly EncoderParameters quality = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(Encoder.Quality, 70L) } };

        /// <summary>
        /// GDI+ may seek while encoding, which a GZipStream cannot, so the JPEG is built in memory
        /// and then copied.
        /// </summary>
        public void Write(Bitmap capture, Stream output)
        {
            double scale = Math.Min(1, Math.Min(1280.0 / capture.Width, 2160.0 / capture.Height));
            using (Bitmap scaled = scale < 1 ? new Bitmap(capture, (int)(capture.Width * scale), (int)(capture.Height * scale)) : null)
            using (MemoryStream buffer = new MemoryStream())
            {
                (scaled ?? capture).Save(buffer, jpeg, quality);
                buffer.Position = 0; buffer.CopyTo(output);
            }
        }
    }
}
