/*
 * Converts a Vision barcode detection into the shared SurveyBarcode model. AsUnifiedBarcode copies
 * the format and raw value and picks the text wrapper whose barcode has the same raw value. It
 * then passes the barcode box and each recognized text box through Normalize, which divides pixel
 * coordinates by the frame size so that bounds become fractions of the frame. Only the barcode box
 * is shifted by the crop offset; text boxes use an offset of 0.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Gms.Vision.Barcodes;
using Survey.Helper;
using talraRel.Controls;

namespace talraRel.Android
{
    /// <summary>
    /// Turns a Vision barcode into the shared SurveyBarcode, with bounds as fractions of the
    /// upright frame.
    /// </summary>
    public static class BarcodeHelper
    {
        public static SurveyBarcode AsUnifiedBarcode(Barcode barcode, int frameWidth, int frameHeight, int croppedY, List<BarcodeTextWrapper> texts)
        {
            // The barcode was found in the cropped band, so its box moves down by the band's offset;
            // the text was read on the whole frame.
            var wrapper = texts.AsNotNull().LastOrDefault(x => x?.barcode?.RawValue == barcode.RawValue);
            // When several wrappers share the raw value, the last one wins. With no match the
            // null-conditional chain stops early, so both ImageName and RecognizedText stay null.
            return new SurveyBarcode
            {
                Symbology = AsSymbology(barcode.Format),
                Data = barcode.RawValue,
                ImageName = wrapper?.image_name,
                Bounds = Normalize(barcode.BoundingBox, frameWidth, frameHeight, croppedY),
                RecognizedText = wrapper?.texts.AsNotNull()
                    .Select(x => new SurveyTextRecognition { Value = x.Value, Bounds = Normalize(x.BoundingBox, frameWidth, frameHeight, 0), Image = wrapper.image_name })
                    .ToList()
            };
        }

        /// <summary>
        /// Example: a box at x=100, y=50, 200 wide and 100 high, in a 1000 by 500 frame with
        /// offsetY 150, becomes (0.1, 0.4, 0.2, 0.2), since (50 + 150) / 500 = 0.4.
        /// </summary>
        static Xamarin.Forms.Rectangle Normalize(global::Android.Graphics.Rect rect, int frameWidth, int frameHeight, int offsetY)
        {
            // A missing box or a frame size of zero or less gives Rectangle.Zero and avoids
            // dividing by zero.
            if (rect == null || frameWidth <= 0 || frameHeight <= 0)
                return Xamarin.Forms.Rectangle.Zero;
            var r = rect.ToFormsRectangle();
            return new Xamarin.Forms.Rectangle(r.X / frameWidth, (r.Y + offsetY) / frameHeight, r.Width / frameWidth, r.Height / frameHeight);
        }

        /// <summary>
        /// Itf maps to Interleaved2Of5, and any format not listed here, including ones added later,
        /// maps to Unknown.
        /// </summary>
        static SurveySymbology AsSymbology(BarcodeFormat format)
        {
            switch (format)
            {
                case BarcodeFormat.Code128: return SurveySymbology.Code128;
                case BarcodeFormat.Code39: return SurveySymbology.Code39;
                case BarcodeFormat.Code93: return SurveySymbology.Code93;
                case BarcodeFormat.Codabar: return SurveySymbology.Codabar;
                case BarcodeFormat.DataMatrix: return SurveySymbology.DataMatrix;
                case BarcodeFormat.Ean13: return SurveySymbology.Ean13;
                case BarcodeFormat.Ean8: return SurveySymbology.Ean8;
                case BarcodeFormat.Itf: return SurveySymbology.Interleaved2Of5;
                case BarcodeFormat.QrCode: return SurveySymbology.Qr;
                case BarcodeFormat.UpcA: return SurveySymbology.Upca;
                case BarcodeFormat.UpcE: return SurveySymbology.Upce;
                case BarcodeFormat.Pdf417: return SurveySymbology.Pdf417;
                case BarcodeFormat.Aztec: return SurveySymbology.Aztec;
                default: return SurveySymbology.Unknown;
            }
        }
    }
}
