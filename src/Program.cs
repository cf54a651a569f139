/*
 * Runs a browser native messaging host. Each request is a 4-byte length header and a JSON body
 * read from stdin, dispatched by its action field, and answered with a JSON object framed the same
 * way on stdout. Card insert and removal events from the PC/SC monitor are written outside the
 * request loop, so every write goes through one lock on the shared stdout stream. The loop ends at
 * end of input, and the monitor is disposed on exit.
 */
using System.Text.Json;
using PCSC;
using PCSC.Monitoring;

namespace CalveLor;

// Native messaging: 4-byte little-endian lengte + JSON, over stdin/stdout.
// Veilig: de host accepteert alleen deze vaste actions, geen willekeurige commando's.

internal static class Program
{
    private const string HostName = "be.torveno.nativehost";
    private const string Version = "1.0.0";

    /// <summary>
    /// Set only after the monitor started successfully, so non-null means monitoring is active;
    /// disposed when Main exits.
    /// </summary>
    private static ISCardMonitor? _monitor;

    private static int Main()
    {
        using var stdin = Console.OpenStandardInput();
        // Assigned before the loop so monitor events and responses share this one stream.
        _stdout = Console.OpenStandardOutput();

        try
        {
            while (true)
            {
                var body = ReadMessage(stdin);
                // A null body means end of input or a non-positive length, and ends the host with
                // exit code 0.
                if (body is null)
                {
                    break;
                }

                WriteMessage(Handle(body));
            }
        }
        catch (Exception e)
        {
            // Exceptions from reading or writing the streams are logged and end the host with exit
            // code 1.
            Log("fatal: " + e);
            return 1;
        }
        finally
        {
            try { _monitor?.Dispose(); } catch { }
        }

        return 0;
    }

    // --- Framing ---------------------------------------------------------------------------

    private static byte[]? ReadMessage(Stream input)
    {
        var header = ReadExactly(input, 4);
        if (header is null)
        {
            return null;
        }

        // BitConverter uses the machine's byte order, which on little-endian Windows matches the
        // header; for example 05 00 00 00 announces a 5-byte body.
        int length = BitConverter.ToInt32(header, 0);
        if (length <= 0)
        {
            return null;
        }

        return ReadExactly(input, length);
    }

    /// <summary>
    /// Stream reads can return fewer bytes than asked, so this loops until count bytes arrive; end
    /// of stream partway through returns null and the partial data is dropped.
    /// </summary>
    private static byte[]? ReadExactly(Stream input, int count)
    {
        var buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = input.Read(buffer, read, count - read);
            if (n == 0)
            {
                return null;
            }

            read += n;
        }

        return buffer;
    }

    private static readonly object _writeLock = new();

    private static void WriteMessage(object payload)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The lock keeps a header and its body together when a monitor event and a response are
        // written at the same time; Flush sends the message at once.
        lock (_writeLock)
        {
            _stdout.Write(BitConverter.GetBytes(body.Length), 0, 4);
            _stdout.Write(body, 0, body.Length);
            _stdout.Flush();
        }
    }

    // --- Kaartmonitor (push naar de extensie) ----------------------------------------------

    private static void StartMonitor()
    {
        if (_monitor is not null)
        {
            return;
        }

        string[] readers;
        try
        {
            using var ctx = ContextFactory.Instance.Establish(SCardScope.User);
            readers = ctx.GetReaders();
        }
        catch (Exception e)
        {
            Log("startMonitor readers: " + e.Message);
            return; // geen lezers → geen monitor, geen fout voor de extensie
        }

        // With no readers no monitor starts, and the response then reports monitoring as false.
        if (readers.Length == 0)
        {
            return;
        }

        // Handlers are attached before Start so no early event is lost; the reader list is the one
        // read above, so readers added later are not watched.
        var monitor = MonitorFactory.Instance.Create(SCardScope.User);
        monitor.CardInserted += (_, e) =>
            WriteMessage(new Dictionary<string, object?> { ["event"] = "cardInserted", ["reader"] = e.ReaderName });
        monitor.CardRemoved += (_, e) =>
            WriteMessage(new Dictionary<string, object?> { ["event"] = "cardRemoved", ["reader"] = e.ReaderName });
        monitor.MonitorException += (_, ex) => Log("monitor: " + ex);

        try
        {
            monitor.Start(readers);
            // Stored only on success, so a failed start can be retried by a later startMonitor.
            _monitor = monitor;
        }
        catch (Exception e)
        {
            Log("monitor start: " + e.Message);
            monitor.Dispose(); // geen lek van monitor en context bij een nieuwe poging
        }
    }

    // --- Dispatch --------------------------------------------------------------------------

    private static object Handle(byte[] body)
    {
        var response = new Dictionary<string, object?>();
        string? id = null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // The id is echoed only when it is a string, so the caller can match responses to
            // requests; a parse failure leaves it out.
            if (root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                id = idEl.GetString();
            }

            // A missing action becomes the empty string and falls to the default case; a
            // non-string action throws and is caught below.
            string action = root.TryGetProperty("action", out var actionEl) ? actionEl.GetString() ?? "" : "";

            switch (action)
            {
                case "ping":
                    response["ok"] = true;
                    response["host"] = HostName;
                    response["version"] = Version;
                    break;

                case "listPrinters":
                    response["ok"] = true;
                    response["printers"] = Printing.ListPrinters();
                    response["defaultPrinter"] = Printing.DefaultPrinter();
                    break;

                case "print":
                    var printerName = RequireString(root, "printer");
                    var dataBase64 = RequireString(root, "dataBase64");
                    // Base64 errors and spooler failures throw and come back as ok false with the
                    // message.
                    Printing.SendRaw(printerName, Convert.FromBase64String(dataBase64));
                    response["ok"] = true;
                    break;

                case "printPdf":
                    var pdfPrinter = RequireString(root, "printer");
                    var pdfBase64 = RequireString(root, "pdfBase64");
                    var previewFile = PdfPrinting.PrintPdf(pdfPrinter, Convert.FromBase64String(pdfBase64));
                    response["ok"] = true;
                    if (previewFile is not null)
                    {
                        response["file"] = previewFile; // PDF-"printer": bestand, niet een printserver
                    }
                    break;

                case "eidStatus":
                    response["ok"] = true;
                    response["status"] = EidReader.GetStatus();
                    break;

                case "readEid":
                    var card = EidReader.ReadFirstEid();
                    response["ok"] = true;
                    response["hasCard"] = card is not null;
                    if (card is not null)
                    {
                        response["identity"] = card.Identity;
                        response["address"] = card.Address;
                        response["photo"] = card.Photo; // base64 JPEG
                    }
                    break;

                case "startMonitor":
                    StartMonitor();
                    response["ok"] = true;
                    // ok is true even when no monitor could be started; monitoring tells the
                    // caller whether it runs.
                    response["monitoring"] = _monitor is not null;
                    break;

                default:
                    response["ok"] = false;
                    response["error"] = $"onbekende action: '{action}'";
                    break;
            }
        }
        catch (Exception e)
        {
            // Every failure is reported to the caller rather than ending the host.
            Log("handle: " + e);
            response["ok"] = false;
            response["error"] = e.Message;
        }

        if (id is not null)
        {
            response["id"] = id;
        }

        return response;
    }

    private static string RequireString(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
        {
            return el.GetString()!;
        }

        throw new ArgumentException($"veld '{name}' ontbreekt of is geen string");
    }

    private static void Log(string message)
    {
        try
        {
            // Appends a sortable local timestamp and the message to a log file in the temp folder.
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "CalveLor.log"),
                $"{DateTime.Now:s} {message}{Environment.NewLine}");
        }
        catch
        {
            // logging mag de host nooit plat leggen
        }
    }

    /// <summary>
    /// Starts as Stream.Null so any write before Main assigns stdout is discarded.
    /// </summary>
    private static Stream _stdout = Stream.Null;
}
