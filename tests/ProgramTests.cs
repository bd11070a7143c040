/*
 * Runs the built helper under mono as its own process on drawings assembled in memory, then checks
 * the bitmap file it leaves. Each test gets a fresh temporary folder holding the drawing, an empty
 * config folder and the output folder. Run first writes "old" to the output, so a kept, replaced
 * or deleted file can be told apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DwgThumbnailHelper.Tests
{
    public class ProgramTests
    {
        // A 3 x 2 PNG.
        static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR42mM4IScHQQxwFgBBAAYZ1ETuGQAAAABJRU5ErkJggg==");

        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        readonly string dwg, bmp;

        public ProgramTests()
        {
            dwg = Path.Combine(folder, "drawing.dwg");
            bmp = Path.Combine(folder, "out", "drawing.bmp");
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            Directory.CreateDirectory(Path.GetDirectoryName(bmp));
        }

        // The preview block's address at byte 13; at that address + 30 the image code, start and size.
        static byte[] Drawing(byte code, byte[] image)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // MemoryStream fills skipped bytes with zeros. The Png therefore lands at 128, with
            // its code at 94, its start at 95 and its size at 99.
            stream.Seek(13, SeekOrigin.Begin);
            writer.Write(64);
            stream.Seek(64 + 30, SeekOrigin.Begin);
            writer.Write(code);
            writer.Write(128);
            writer.Write(image.Length);
            stream.Seek(128, SeekOrigin.Begin);
            writer.Write(image);
            return stream.ToArray();
        }

        // An 8-bit BMP without its file header: BITMAPINFOHEADER, 256 palette entries, pixels.
        static byte[] Dib(int width, int height)
        {
            // Rows round up to a multiple of four bytes. Width 33 gives stride 36, so 36 × 47 =
            // 1692 pixel bytes follow the 40-byte header and 1024-byte palette.
            int stride = (width + 3) & ~3;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(40); writer.Write(width); writer.Write(height);
            writer.Write((short)1); writer.Write((short)8);
            // Zeroes the six remaining 4-byte header fields.
            writer.Write(new byte[24]);
            for (int i = 0; i < 256; i++) writer.Write(i * 0x010203);
            for (int i = 0; i < stride * height; i++) writer.Write((byte)i);
            return stream.ToArray();
        }

        // Starts the program as its caller does and returns the bitmap it leaves, or null.
        byte[] Run(byte[] drawing, params string[] args)
        {
            File.WriteAllBytes(dwg, drawing);
            File.WriteAllText(bmp, "old");
            var start = new ProcessStartInfo("mono") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "DwgThumbnailHelper.exe") } };
            // Any configuration the program reads under XDG_CONFIG_HOME then comes from the empty
            // per-test folder.
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, "config");
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            Process.Start(start).WaitForExit();
            return File.Exists(bmp) ? File.ReadAllBytes(bmp) : null;
        }

        static void AssertBitmap(byte[] bitmap, int width, int height)
        {
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bitmap, 0, 2));
            // Width and height sit at 18 and 22, after the 14-byte file header and the info
            // header's 4-byte size field.
            Assert.Equal(width, BitConverter.ToInt32(bitmap, 18));
            Assert.Equal(height, BitConverter.ToInt32(bitmap, 22));
        }

        [Fact]
        public void PngPreviewGivesBitmapOfItsSize()
        {
            AssertBitmap(Run(Drawing(6, Png), dwg, bmp, "Autodesk"), 3, 2);
        }

        [Fact]
        public void BmpPreviewGivesBitmapOfItsSize()
        {
            AssertBitmap(Run(Drawing(2, Dib(33, 47)), dwg, bmp, "Autodesk"), 33, 47);
        }

        [Fact]
        public void RefusalsAndFailuresWriteNoBitmap()
        {
            byte[] drawing = Drawing(6, Png);
            // A third argument other than "Autodesk", or none at all, leaves the seeded "old"
            // output untouched.
            Assert.Equal("old"u8.ToArray(), Run(drawing, dwg, bmp, "Someone"));
            Assert.Equal("old"u8.ToArray(), Run(drawing, dwg, bmp));
            // Forty bytes end before address 64, where the preview block should be, and the output
            // is expected to be gone rather than kept.
            Assert.Null(Run(drawing[..40], dwg, bmp, "Autodesk"));
        }
    }
}
