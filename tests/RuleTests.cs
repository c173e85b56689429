/*
 * Checks two helpers without opening a window: Program.Quote, and CadWindow.ClipboardPng, which
 * turns clipboard data into a reply whose "ok" and "image" fields are read through the JSON round
 * trip of ReplyFields.Get. The DIB cases build a 40-byte bitmap info header by hand, put it on a
 * DataObject as a stream, and decode the returned PNG data URL back into a Bitmap so single pixels
 * can be compared.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LorroNo.Tests
{
    public class RuleTests
    {
        [Fact]
        public void QuoteFollowsTheWindowsCommandLineRules()
        {
            // The verbatim input is a\"b: the backslash before the quote is doubled and the quote
            // escaped, so the result is "a\\\"b" in quotes.
            Assert.Equal(@"""a\\\""b""", Program.Quote(@"a\""b"));
            // A trailing backslash is doubled so that it does not escape the closing quote: C:\x\
            // becomes "C:\x\\".
            Assert.Equal(@"""C:\x\\""", Program.Quote(@"C:\x\"));
        }

        static object Clipboard(string format, byte[] content)
        {
            var data = new DataObject();
            data.SetData(format, false, new MemoryStream(content));
            return CadWindow.ClipboardPng(data);
        }

        /// <summary>
        /// Header fields at their BITMAPINFOHEADER offsets: size at 0, width at 4, height at 8
        /// (negative means top-down rows), one plane at 12, bits per pixel at 14, compression at
        /// 16, colours used at 32.
        /// </summary>
        static byte[] Dib(int width, int height, int bits, byte[] pixels, int headerSize = 40, int compression = 0, int colors = 0)
        {
            var header = new byte[40];
            BitConverter.GetBytes(headerSize).CopyTo(header, 0); BitConverter.GetBytes(width).CopyTo(header, 4); BitConverter.GetBytes(height).CopyTo(header, 8);
            header[12] = 1; header[14] = (byte)bits; BitConverter.GetBytes(compression).CopyTo(header, 16); BitConverter.GetBytes(colors).CopyTo(header, 32);
            return header.Concat(pixels).ToArray();
        }

        static Bitmap Image(object reply)
        {
            Assert.Equal(true, reply.Get("ok"));
            string url = (string)reply.Get("image");
            Assert.StartsWith("data:image/png;base64,", url);
            // 22 is the length of the "data:image/png;base64," prefix checked above.
            return new Bitmap(new MemoryStream(Convert.FromBase64String(url.Substring(22))));
        }

        [Fact]
        public void ClipboardPngComesBackAsItIs()
        {
            var png = new MemoryStream();
            using (var picture = new Bitmap(2, 1)) { picture.SetPixel(1, 0, Color.Red); picture.Save(png, ImageFormat.Png); }
            // A PNG put on the clipboard is expected back byte for byte, not decoded and
            // re-encoded.
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png.ToArray()), Clipboard("PNG", png.ToArray()).Get("image"));
        }

        [Fact]
        public void BottomUp24BitDibKeepsRowOrderAndSkipsPadding()
        {
            // Width 3 at 24 bits: 9 bytes of pixels and 3 of padding a row. The first stored row is the bottom one.
            byte[] bottom = { 255, 0, 0, 0, 0, 0, 0, 0, 0, 7, 7, 7 }, top = { 0, 0, 255, 0, 0, 0, 0, 255, 0, 7, 7, 7 };
            // Pixels are stored as blue, green, red: the bottom row's first pixel 255,0,0 is blue
            // at (0,1), and the top row holds red at (0,0) and lime at (2,0); the 7s are padding
            // and must not appear.
            using (var image = Image(Clipboard(DataFormats.Dib, Dib(3, 2, 24, bottom.Concat(top).ToArray()))))
            {
                Assert.Equal(new[] { Color.Red.ToArgb(), Color.Lime.ToArgb(), Color.Blue.ToArgb() }, new[] { image.GetPixel(0, 0).ToArgb(), image.GetPixel(2, 0).ToArgb(), image.GetPixel(0, 1).ToArgb() });
            }
        }

        [Fact]
        public void TopDown32BitDibDropsTheFourthByte()
        {
            byte[] pixels = { 10, 20, 30, 99, 0, 0, 0, 0, 0, 0, 0, 0, 40, 50, 60, 0 };
            // Height -2 makes the first stored row the top one; 10,20,30 is pixel (0,0) as red 30,
            // green 20, blue 10, and the 99 in the fourth byte is expected to leave it opaque.
            using (var image = Image(Clipboard(DataFormats.Dib, Dib(2, -2, 32, pixels))))
            {
                Assert.Equal(new[] { Color.FromArgb(30, 20, 10).ToArgb(), Color.FromArgb(60, 50, 40).ToArgb() }, new[] { image.GetPixel(0, 0).ToArgb(), image.GetPixel(1, 1).ToArgb() });
            }
        }

        [Fact]
        public void DibsThatCannotBeCopiedDirectlyAreRefused()
        {
            byte[] row = new byte[8];
            // Refused in turn: a 124-byte header, nonzero compression, a colour table, 16 bits per
            // pixel, and a height of 2 with only one 8-byte row of pixel data.
            foreach (var dib in new[] { Dib(2, 1, 24, row, headerSize: 124), Dib(2, 1, 24, row, compression: 1), Dib(2, 1, 24, row, colors: 2), Dib(2, 1, 16, row), Dib(2, 2, 24, row) })
                Assert.Equal(false, Clipboard(DataFormats.Dib, dib).Get("ok"));
            // An empty DataObject, with no image format at all, is refused too.
            Assert.Equal(false, CadWindow.ClipboardPng(new DataObject()).Get("ok"));
        }
    }
}
