/*
 * Renders a CODE_128 barcode to a temporary PNG with ZXing and SkiaSharp, hands that picture to
 * the phone's camera, and runs the Help page's barcode scan test against it. The unique-barcode
 * count must go from 0 to 1, and the scanned list must show the encoded value and its format.
 */
using System.IO;
using SkiaSharp;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>Barcode capture: the scanner page reads the code the camera sees.</summary>
    [Collection("Backend")]
    public class BarcodeTests
    {
        readonly BackendFixture backend;

        public BarcodeTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void CapturePageScansTheBarcodeTheCameraSees()
        {
            // Draws a 400 by 160 picture with a 20-pixel margin.
            var writer = new ZXing.BarcodeWriterPixelData
            {
                Format = ZXing.BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions { Width = 400, Height = 160, Margin = 20 }
            };
            ZXing.Rendering.PixelData pixels = writer.Write("TR-0042-7781");
            string picture = Path.Combine(Path.GetTempPath(), "barcode-" + System.Guid.NewGuid().ToString("N") + ".png");
            // The pixels are copied byte for byte, so the bitmap's 32-bit layout must match the
            // renderer's output.
            using (var bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul))
            {
                System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
                using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(picture, png.ToArray());
            }

            using var app = PaymentsTests.Open(backend, "HELP");
            app.Do("tap BARCODE SCAN TEST");
            app.WaitFor("alert \"Barcode Scanner Test\"");
            app.Do("choose Continue");
            app.WaitFor("label Unique barcodes captured: 0");
            // The photo command makes the camera see the picture file.
            app.Do("photo " + picture);
            app.Do("tap Scan Barcodes");
            // The count label must appear while the Barcode Scan page is still the one shown.
            Assert.Contains("== Barcode Scan ==", app.WaitFor("label Unique barcodes captured: 1"));
            app.Do("tap DONE");
            app.WaitFor("== Scan Test ==");
            app.Do("tap View Scanned Barcodes");
            string list = app.WaitFor("label TR-0042-7781");
            Assert.Contains("label Code128", list);
            // The file is deleted only if the scan got this far.
            File.Delete(picture);
            Assert.Empty(app.Crashes);
        }
    }
}
