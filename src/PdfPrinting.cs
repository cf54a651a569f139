using System.Drawing;
using System.Drawing.Printing;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace CalveLor;

// Ticket met label: TorveNo levert PDF aan, de host print het.
// PDFium (Docnet) is de renderer; GDI+ PrintDocument stuurt de pagina naar de driver.
// Daarom werkt dit met élke Windows-printer die de OS-driver heeft — ook virtuele PDF-drivers.

internal static class PdfPrinting
{
    // 200 DPI: een 1×1" label is 200×200 px.
    private const double RenderDpi = 200.0;

    /// <summary>Rendert de PDF en print hem. Geeft het uitgeprinte bestand terug bij een
    /// print-naar-bestand driver ("Microsoft Print to PDF"), anders null.</summary>
    public static string? PrintPdf(string printerName, byte[] pdfBytes)
    {
        // PDF units are 72 per inch, so the scale is about 2.78; a 1-inch page becomes 200 px.
        double scale = RenderDpi / 72.0;
        var pages = new List<Bitmap>();

        try
        {
            // All pages are rendered before printing, so a render failure prints nothing.
            using (var reader = DocLib.Instance.GetDocReader(pdfBytes, new PageDimensions(scale)))
            {
                int count = reader.GetPageCount();
                for (int i = 0; i < count; i++)
                {
                    using var page = reader.GetPageReader(i);
                    pages.Add(ToBitmap(page));
                }
            }

            if (pages.Count == 0)
            {
                throw new InvalidOperationException("PDF bevat geen pagina's");
            }

            using var printDoc = new PrintDocument();
            printDoc.PrinterSettings.PrinterName = printerName;
            // An unknown printer name makes the settings invalid; checked before any job is sent.
            if (!printDoc.PrinterSettings.IsValid)
            {
                throw new ArgumentException($"onbekende printer: '{printerName}'");
            }

            printDoc.DocumentName = "TorveNo Ticket";

            // Print-naar-bestand drivers vragen normaal een pad via een systeemdialoog;
            // daarom geven we het pad vooraf mee.
            string? previewFile = null;
            // Any printer whose name contains PDF is treated as print-to-file and written to a
            // timestamped file in the temp folder; the Guid keeps two jobs in the same second apart.
            if (printerName.Contains("PDF", StringComparison.OrdinalIgnoreCase))
            {
                previewFile = Path.Combine(
                    Path.GetTempPath(), $"TorveNo-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.pdf");
                printDoc.PrinterSettings.PrintToFile = true;
                printDoc.PrinterSettings.PrintFileName = previewFile;
            }

            int pageIndex = 0;
            printDoc.PrintPage += (_, e) =>
            {
                // PrintPage runs once per page; pageIndex moves through the rendered bitmaps in
                // order.
                var bitmap = pages[pageIndex];
                var bounds = e.MarginBounds;

                e.Graphics!.Clear(Color.White);

                // Ticket precies op marge passend halen (zelden echt nodig, maar maat is maat).
                float factor = Math.Min((float)bounds.Width / bitmap.Width, (float)bounds.Height / bitmap.Height);
                e.Graphics.DrawImage(bitmap, bounds.Left, bounds.Top, bitmap.Width * factor, bitmap.Height * factor);

                pageIndex++;
                e.HasMorePages = pageIndex < pages.Count;
            };

            printDoc.Print();
            return previewFile;
        }
        finally
        {
            // Bitmaps are disposed after printing or on failure.
            foreach (var bitmap in pages)
            {
                bitmap.Dispose();
            }
        }
    }

    private static Bitmap ToBitmap(IPageReader pageReader)
    {
        int width = pageReader.GetPageWidth();
        int height = pageReader.GetPageHeight();
        byte[] bgra = pageReader.GetImage(); // BGRA

        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Source rows are packed at width×4 bytes, while bitmap rows may be padded to Stride,
            // so each row is copied separately.
            int rowBytes = width * 4;
            for (int y = 0; y < height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(
                    bgra, y * rowBytes, data.Scan0 + y * data.Stride, rowBytes);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        // Tags the bitmap with the render DPI so its physical size is recorded.
        bitmap.SetResolution((float)RenderDpi, (float)RenderDpi);
        return bitmap;
    }
}
