/*
 * Sends print and printPdf requests to the host and checks what the CUPS queues produce. The Label
 * queue's output file is read once its size stops changing. A two-page PDF is built in memory so
 * the page count of the rendered PostScript can be checked. Error cases check the reply rather
 * than any output.
 */
using System.Text;

namespace CalveLor.Tests;

public class PrintingTests
{
    // The queues that stubs/setup makes; CUPS writes each job to the queue's file.
    private const string Label = "Label";
    private const string PdfPrinter = "Print_to_PDF";
    private const string LabelOutput = "/var/spool/calvelor/Label.out";

    [Fact]
    public void ListPrintersGivesTheQueuesAndTheDefault()
    {
        using var host = new HostProcess();
        var reply = host.Request(new { id = "l1", action = "listPrinters" });

        Assert.Equal([Label, PdfPrinter], reply.GetProperty("printers").EnumerateArray().Select(p => p.GetString()).Order());
        Assert.Equal(Label, reply.GetProperty("defaultPrinter").GetString());
    }

    [Fact]
    public void PrintSendsTheBytesUnchanged()
    {
        using var host = new HostProcess();
        // CR, LF, NUL and ESC are included, so any text conversion or trimming on the way would
        // show as a mismatch.
        var label = Encoding.ASCII.GetBytes("^XA^FO20,20^FDTicket 42^FS^XZ\r\n\0\x1b");
        // Removing the old output means WaitForOutput sees only this job's file.
        File.Delete(LabelOutput);

        var reply = host.Request(new { id = "p1", action = "print", printer = Label, dataBase64 = Convert.ToBase64String(label) });
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(label, WaitForOutput(LabelOutput));
    }

    [Fact]
    public void PrintErrors()
    {
        using var host = new HostProcess();

        var unknown = host.Request(new { id = "p2", action = "print", printer = "Geen", dataBase64 = "AA==" });
        HostTests.AssertError(unknown, "p2", "printer openen mislukt: 'Geen'");

        var badBase64 = host.Request(new { id = "p3", action = "print", printer = Label, dataBase64 = "@@" });
        HostTests.AssertError(badBase64, "p3", "Base-64");
    }

    [Fact]
    public void PrintPdfRendersEveryPageToTheLabelPrinter()
    {
        using var host = new HostProcess();
        File.Delete(LabelOutput);

        var reply = host.Request(new { id = "d1", action = "printPdf", printer = Label, pdfBase64 = TwoPagePdf() });
        Assert.True(reply.GetProperty("ok").GetBoolean());
        // A physical printer gets no file field in the reply.
        Assert.False(reply.TryGetProperty("file", out _));
        var postScript = Encoding.ASCII.GetString(WaitForOutput(LabelOutput));
        // Splitting on the page marker gives one more piece than there are markers, so 3 pieces
        // means 2 pages.
        Assert.Equal(2, postScript.Split("%%Page:").Length - 1);
    }

    [Fact]
    public void PrintPdfToThePdfPrinterGivesAFile()
    {
        using var host = new HostProcess();
        var reply = host.Request(new { id = "d2", action = "printPdf", printer = PdfPrinter, pdfBase64 = TwoPagePdf() });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // For the PDF queue the reply names the file that was written, and that file must not be
        // empty.
        Assert.NotEmpty(File.ReadAllBytes(reply.GetProperty("file").GetString()!));
    }

    [Fact]
    public void PrintPdfErrors()
    {
        using var host = new HostProcess();

        var unknown = host.Request(new { id = "d3", action = "printPdf", printer = "Geen", pdfBase64 = TwoPagePdf() });
        HostTests.AssertError(unknown, "d3", "onbekende printer: 'Geen'");

        var notPdf = host.Request(new { id = "d4", action = "printPdf", printer = Label, pdfBase64 = "aGFsbG8=" });
        // Only ok is checked here, not the error text.
        Assert.False(notPdf.GetProperty("ok").GetBoolean());
    }

    /// <summary>CUPS prints in the background: waits until the job has written the whole file.</summary>
    private static byte[] WaitForOutput(string path)
    {
        // Returns once two reads 300 ms apart give the same nonzero length, for example 0, 5120,
        // 5120. After 100 tries, about 30 seconds, it reads whatever is there, and ReadAllBytes
        // throws if the file never appeared.
        long last = -1;
        for (int i = 0; i < 100; i++)
        {
            Thread.Sleep(300);
            long length = File.Exists(path) ? new FileInfo(path).Length : 0;
            if (length > 0 && length == last)
            {
                break;
            }

            last = length;
        }

        return File.ReadAllBytes(path);
    }

    private static string TwoPagePdf()
    {
        // Objects are numbered from 1 in array order. Both pages use content stream 5, and its
        // /Length 25 is the byte count of its one drawing line.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 144 72] /Contents 5 0 R >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 144 72] /Contents 5 0 R >>",
            "<< /Length 25 >>\nstream\n0 0 0 rg 10 10 50 50 re f\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // Each offset is taken before the object is appended. The text is ASCII, so character
            // counts equal byte offsets.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        int xref = pdf.Length;
        // Entry 0 is the free-list head. Each xref entry is exactly 20 bytes, including the space
        // before the newline.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        // startxref holds the offset where the xref section begins.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf.ToString()));
    }
}
