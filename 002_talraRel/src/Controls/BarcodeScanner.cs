using System;
using Xamarin.Forms;

namespace talraRel.Controls
{
    /// <summary>
    /// Callback for barcode scanner
    /// </summary>
    public interface IBarcodeScanCallback
    {
        void OnBarcodeScan(SurveyScanSession scan);
    }

    /// <summary>
    /// Platform scanner view; each start request carries its own scan settings.
    /// </summary>
    public interface IBarcodeView
    {
        bool IsScanning();

        void RequestStartScan(BarcodeScanSettings scanSettings);

        void RequestStopScan();
    }

    /// <summary>
    /// Explicit values, so reordering the members keeps their numbers.
    /// </summary>
    public enum BarcodeScanType
    {
        Single = 0,
        Matrix = 1
    }

    /// <summary>
    /// A camera capture control to scan barcodes.
    /// </summary>
    public class BarcodeControl : View
    {
        public IBarcodeScanCallback callback;

        /// <summary>
        /// This event is called when the page is closed externally
        /// </summary>
        public Action Close;

        /// <summary>
        /// Nothing in this class assigns it, so it stays null until it is set from outside.
        /// </summary>
        public IBarcodeView barcodeView;

        /// <summary>
        /// Single unless the caller changes it.
        /// </summary>
        public BarcodeScanType scanType = BarcodeScanType.Single;

        /// <summary>
        /// Only the callback is set here; Close and barcodeView start out null.
        /// </summary>
        public BarcodeControl(IBarcodeScanCallback callback)
        {
            this.callback = callback;
        }
    }

    /// <summary>
    /// Supported symbology are listed based on zxing library. Some work on both Android and iOS and some might work on one or the other.
    /// See https://developer.android.com/reference/com/google/zxing/BarcodeFormat
    /// and https://zxing.github.io/zxing/apidocs/com/google/zxing/BarcodeFormat.html for specifications.
    /// </summary>
    public enum SurveySymbology : uint
    {
        //1D Barcodes
        Unknown = 0,
        /// <summary>
        /// Each member is one distinct bit, so values can be or-ed into a mask. The next free bit
        /// is 1 &lt;&lt; 26, and uint leaves room up to 1 &lt;&lt; 31. Without [Flags], a combined
        /// value prints as a number. Renaming a member changes the symbology text stored in
        /// BarcodeAnswer.
        /// </summary>
        Ean13 = 1 << 0,
        Ean8 = 1 << 1,
        Upca = 1 << 2,
        Upce = 1 << 3,
        Code128 = 1 << 4,
        Code39 = 1 << 5,
        Code93 = 1 << 6,
        Interleaved2Of5 = 1 << 7,
        Qr = 1 << 8,

        //2D Barcodes
        DataMatrix = 1 << 9,
        Pdf417 = 1 << 10,
        MsiPlessey = 1 << 11,
        Gs1Databar = 1 << 12,
        Gs1DatabarExpanded = 1 << 13,
        Codabar = 1 << 14,
        Aztec = 1 << 15,

        //Supplemental Barcodes
        TwoDigitAddOn = 1 << 16,
        FiveDigitAddOn = 1 << 17,

        //New in ZXING
        MaxiCode = 1 << 18,
        Code11 = 1 << 19,
        Gs1DatabarLimited = 1 << 20,
        Code25 = 1 << 21,
        MicroPdf417 = 1 << 22,
        Rm4scc = 1 << 23,
        Kix = 1 << 24,
        DotCode = 1 << 25
    }

    /// <summary>
    /// Returned by IDeviceInfoHelper.ScanTest.
    /// </summary>
    public class BarcodeScanTestModel
    {
        public string result_string { get; set; }
        /// <summary>
        /// Any logs to throw up for investigation
        /// </summary>
        public string logs { get; set; }

        /// <summary>
        /// Is this scanner sized properly to perform barcode scans
        /// </summary>
        public bool isOperational { get; set; }
    }
}
