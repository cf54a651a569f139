/*
 * Lists the Windows printers and sends bytes to one of them through the winspool API. ListPrinters
 * and DefaultPrinter first ask for the needed buffer size, then call again to fill it. SendRaw
 * opens the printer, starts a RAW document and page, and writes the whole buffer once. Each step
 * is unwound in reverse order in nested finally blocks, so the spooler handles are released even
 * when a step fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace CalveLor;

// Raw bytes via de Windows print spooler (winspool), gericht op een benoemde printer.

internal static class Printing
{
    private const int PRINTER_ENUM_LOCAL = 0x00000002;
    private const int PRINTER_ENUM_CONNECTIONS = 0x00000004;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, nint pPrinterEnum, int cbBuf,
        ref int pcbNeeded, ref int pcReturned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter(StringBuilder? buffer, ref int size);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true,
        ExactSpelling = true)]
    private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string src, out nint hPrinter,
        nint pd);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true,
        ExactSpelling = true)]
    private static extern bool StartDocPrinter(nint hPrinter, int level, [In] DocInfo di);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndDocPrinter(nint hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool StartPagePrinter(nint hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndPagePrinter(nint hPrinter);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool WritePrinter(nint hPrinter, nint buffer, int count, out int written);

    /// <summary>Alle lokale en netwerk-printers; de extensie presenteert ze als keuze-opties.</summary>
    public static List<string> ListPrinters()
    {
        int needed = 0, count = 0;
        // This first call passes no buffer only to learn the required size in needed; its false
        // return for a too-small buffer is expected and ignored.
        EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, nint.Zero, 0, ref needed, ref count);

        // A zero size is taken as no printers.
        if (needed == 0)
        {
            return new List<string>();
        }

        var block = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, block, needed, ref needed, ref count))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "EnumPrinters mislukt");
            }

            var result = new List<string>(count);
            // Level 4 returns count PRINTER_INFO_4 records laid end to end at the start of the
            // block, with their strings stored elsewhere in the same block. The names are
            // therefore marshalled into managed strings before the block is freed.
            int structSize = Marshal.SizeOf<PrinterInfo4>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo4>(nint.Add(block, i * structSize));
                // Entries with no name are left out.
                if (!string.IsNullOrEmpty(info.pPrinterName))
                {
                    result.Add(info.pPrinterName!);
                }
            }

            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(block);
        }
    }

    public static string? DefaultPrinter()
    {
        int size = 0;
        // Called with no buffer to get the required length in characters, including the
        // terminating null; a non-positive size is reported as no default printer.
        GetDefaultPrinter(null, ref size);
        if (size <= 0)
        {
            return null;
        }

        var sb = new StringBuilder(size);
        return GetDefaultPrinter(sb, ref size) ? sb.ToString() : null;
    }

    /// <summary>Stuurt de bytes ongewijzigd naar de printer (datatype RAW).</summary>
    public static void SendRaw(string printerName, byte[] bytes)
    {
        if (!OpenPrinter(printerName, out var hPrinter, nint.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"printer openen mislukt: '{printerName}'");
        }

        try
        {
            // The RAW data type makes the spooler pass the bytes on without driver rendering, so
            // they must already be in the printer's own language.
            var doc = new DocInfo { pDocName = "TorveNo", pDataType = "RAW" };
            if (!StartDocPrinter(hPrinter, 1, doc))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDocPrinter mislukt");
            }

            try
            {
                if (!StartPagePrinter(hPrinter))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "StartPagePrinter mislukt");
                }

                try
                {
                    var buffer = Marshal.AllocHGlobal(bytes.Length);
                    try
                    {
                        Marshal.Copy(bytes, 0, buffer, bytes.Length);
                        // A short write counts as a failure too, even when WritePrinter itself
                        // returns true.
                        if (!WritePrinter(hPrinter, buffer, bytes.Length, out var written) || written != bytes.Length)
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error(), "WritePrinter mislukt");
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
                finally
                {
                    // EndPagePrinter and EndDocPrinter run only when their Start call succeeded,
                    // each in the finally of that step.
                    EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                EndDocPrinter(hPrinter);
            }
        }
        finally
        {
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Passed as a class with [In] so a pointer to it is sent. The field order must match the
    /// native DOC_INFO_1 layout of document name, output file and data type. A null output file
    /// leaves the output on the printer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pDocName = "TorveNo";

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pOutputFile;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pDataType = "RAW";
    }

    /// <summary>
    /// Field order mirrors PRINTER_INFO_4; only the name is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string? pPrinterName;
        public string? pServerName;
        public uint Attributes;
    }
}
