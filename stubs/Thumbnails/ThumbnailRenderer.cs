// Stand-in for the system's thumbnail renderer (the shell's thumbnail cache that the hub asks on its own OS).
// It renders no picture: it gives a blank grey bitmap placeholder, 32 pixels square for size kind 0,
// doubling with each larger kind.
using System;
using System.IO;

namespace DeviceHub.Content
{
    public static class ThumbnailRenderer
    {
        /// <summary>
        /// filePath is never read: every file of one size kind gets the same bytes.
        /// </summary>
        public static byte[] Render(string filePath, int sizeKind)
        {
            int side = 32 << sizeKind;
            int pixelBytes = side * side * 3;

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                // BITMAPFILEHEADER
                writer.Write((byte)'B');
                writer.Write((byte)'M');
                writer.Write(54 + pixelBytes);
                writer.Write(0);
                writer.Write(54);
                // BITMAPINFOHEADER: 24 bits a pixel, no compression; rows need no padding as side * 3 is a multiple of 4
                writer.Write(40);
                writer.Write(side);
                writer.Write(side);
                writer.Write((short)1);
                writer.Write((short)24);
                writer.Write(0);
                writer.Write(pixelBytes);
                writer.Write(2835);
                writer.Write(2835);
                writer.Write(0);
                writer.Write(0);

                byte[] pixels = new byte[pixelBytes];
                Array.Fill(pixels, (byte)0xC0);
                writer.Write(pixels);
                writer.Flush();
                return ms.ToArray();
            }
        }
    }
}
