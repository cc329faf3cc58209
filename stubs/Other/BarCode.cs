// Stand-in for Aspose.BarCode (the package is not served here): QR codes only, drawn by QRCoder.
using System;
using System.Drawing;
using System.IO;
using Aspose.BarCode.Generation;
using QRCoder;

namespace Aspose.BarCode.Generation
{
    /// <summary>
    /// The symbologies the builder draws.
    /// </summary>
    public enum EncodeTypes
    {
        QR,
    }
}

namespace Aspose.BarCode
{
    /// <summary>
    /// The library's licence; no licence file can be valid here.
    /// </summary>
    public class License
    {
        /// <summary>
        /// Always refuses the licence.
        /// </summary>
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("The barcode licence '" + licenseName + "' is not valid.");
        }
    }

    /// <summary>
    /// Image formats the builder saves.
    /// </summary>
    public enum BarCodeImageFormat
    {
        Png,
    }

    /// <summary>
    /// Where the code text is written beside the code.
    /// </summary>
    public enum CodeLocation
    {
        None,
    }

    /// <summary>
    /// Space around the code.
    /// </summary>
    public class Margins
    {
        public float Top, Bottom, Left, Right;
    }

    /// <summary>
    /// Draws a QR code of the code text as a PNG; a quiet zone is drawn when any margin is set.
    /// </summary>
    public class BarCodeBuilder
    {
        public EncodeTypes EncodeType { get; set; }

        public string CodeText { get; set; }

        public Margins Margins { get; } = new Margins();

        /// <summary>
        /// Pixels per QR module.
        /// </summary>
        public float xDimension { get; set; } = 1;

        // Layout settings that the image drawn here does not depend on.
        public GraphicsUnit GraphicsUnit { get; set; }
        public bool BorderVisible { get; set; }
        public float BorderWidth { get; set; }
        public CodeLocation CodeLocation { get; set; }
        public bool AutoSize { get; set; }
        public float ImageHeight { get; set; }
        public float ImageWidth { get; set; }
        public float BarHeight { get; set; }

        public void Save(Stream stream, BarCodeImageFormat format)
        {
            using (var generator = new QRCodeGenerator())
            {
                var quietZone = Margins.Top + Margins.Bottom + Margins.Left + Margins.Right > 0;
                var png = new PngByteQRCode(generator.CreateQrCode(CodeText, QRCodeGenerator.ECCLevel.M)).GetGraphic((int)Math.Max(1, xDimension), quietZone);
                stream.Write(png, 0, png.Length);
            }
        }
    }
}
