/*
 * Reads a Belgian eID card over PC/SC with ISO 7816 APDUs. GetStatus opens every reader to count
 * reachable cards and eIDs, while ReadFirstEid uses the first card that accepts the eID directory
 * SELECT. Each file is selected by its full path from the master file and read with chunked READ
 * BINARY. The identity and address files are decoded as simple TLV into strings.
 */
using System.Text;
using PCSC;
using PCSC.Iso7816;

namespace CalveLor;

// Dunne PC/SC-laag voor de Belgische eID: connect, directory-SELECT, READ BINARY.

public static class EidReader
{
    /// <summary>Alle smartcardlezers. <c>CardPresent</c> = er zit al een eID in.</summary>
    public static EidStatus GetStatus()
    {
        try
        {
            using var ctx = ContextFactory.Instance.Establish(SCardScope.User);
            var readers = ctx.GetReaders();
            if (readers.Length == 0)
            {
                return new EidStatus(Array.Empty<string>(), 0, 0, false, null);
            }

            int held = 0;
            int eid = 0;
            foreach (var reader in readers)
            {
                // Lezer zonder bereikbare kaart: overslaan.
                try
                {
                    using var iso = new IsoReader(ctx, reader, SCardShareMode.Shared, SCardProtocol.Any, false);
                    // held rises before the SELECT, so a card whose SELECT throws counts as held
                    // but not as an eID.
                    held++;
                    if (IsBelgianEid(iso))
                    {
                        eid++;
                    }
                }
                catch
                {
                }
            }

            return new EidStatus(readers, held, eid, eid > 0, null);
        }
        catch (Exception e)
        {
            return new EidStatus(Array.Empty<string>(), 0, 0, false, e.Message);
        }
    }

    /// <summary>Eerste lezer die een Belgische eID bevat. <c>null</c> = geen (herkende) kaart.</summary>
    public static EidData? ReadFirstEid()
    {
        using var ctx = ContextFactory.Instance.Establish(SCardScope.User);
        Exception? lastError = null;

        foreach (var reader in ctx.GetReaders())
        {
            IsoReader? iso = null;
            try
            {
                iso = new IsoReader(ctx, reader, SCardShareMode.Shared, SCardProtocol.Any, false);
            }
            catch
            {
                continue;
            }

            try
            {
                if (!IsBelgianEid(iso))
                {
                    iso.Dispose();
                    continue;
                }

                var data = ReadCard(iso);
                iso.Dispose();
                return data;
            }
            catch (Exception e)
            {
                // The error is kept with the reader name and the loop goes on, so a later reader
                // can still succeed; only the last error survives.
                lastError = new InvalidOperationException($"[{reader}] {e.Message}", e);
                iso.Dispose();
            }
        }

        // Thrown only when no reader produced data; with no readers, only empty readers or only
        // non-eID cards, the result is null instead.
        if (lastError is not null)
        {
            throw lastError;
        }

        return null;
    }

    /// <summary>SELECT op de Belgische eID-directory (applet) — slaagt alleen op een eID.</summary>
    private static bool IsBelgianEid(IsoReader iso)
    {
        // P1 0x08 selects by path from the master file and P2 0x0C asks for no response data, so
        // only the status word counts; anything but 9000 means no eID.
        var resp = iso.Transmit(BuildSelect(0x08, new byte[] { 0x3F, 0x00, 0xDF, 0x01 }));
        return resp.SW1 == 0x90 && resp.SW2 == 0x00;
    }

    /// <summary>Leest identiteit, adres en foto; selecteert de directory per bestand.</summary>
    private static EidData ReadCard(IsoReader iso)
    {
        // Only the identity file is required: its failure propagates to ReadFirstEid, while
        // address and photo failures below are swallowed and leave null.
        var identity = ParseIdentity(SelectAndRead(iso, new byte[] { 0x3F, 0x00, 0xDF, 0x01, 0x40, 0x31 }));

        EidAddress? address = null;
        try
        {
            address = ParseAddress(SelectAndRead(iso, new byte[] { 0x3F, 0x00, 0xDF, 0x01, 0x40, 0x33 }));
        }
        catch
        {
        }

        byte[]? photo = null;
        try
        {
            photo = SelectAndRead(iso, new byte[] { 0x3F, 0x00, 0xDF, 0x01, 0x40, 0x35 });
            if (photo.Length == 0)
            {
                photo = null;
            }
        }
        catch
        {
        }

        return new EidData(identity, address, photo);
    }

    private static byte[] SelectAndRead(IsoReader iso, byte[] pathFromMf)
    {
        Ok(iso.Transmit(BuildSelect(0x08, pathFromMf)), "SELECT " + Hex(pathFromMf));
        return ReadBinary(iso);
    }

    private static CommandApdu BuildSelect(byte p1, byte[] path) =>
        new(IsoCase.Case3Short, SCardProtocol.Any) { CLA = 0x00, INS = 0xA4, P1 = p1, P2 = 0x0C, Data = path };

    /// <summary>READ BINARY tot 6B00 (buiten) of 6700/6282 (einde).</summary>
    private static byte[] ReadBinary(IsoReader iso)
    {
        // Example for a 600-byte file: reads at offsets 0 and 248 return 248 bytes each. At 496
        // the card either returns the last 104 bytes with 6282, or answers 6C68 and the retry with
        // Le 0x68 fetches them. Offsets stay below 0x8000 so the top bit of P1 stays clear, which
        // caps a file at 32 KiB.
        var data = new List<byte>(4096);
        int offset = 0;
        // zeroGain counts consecutive successful reads that returned no bytes; two in a row stop
        // the loop, since the offset would otherwise never advance.
        int zeroGain = 0;

        while (offset < 0x8000)
        {
            var cmd = new CommandApdu(IsoCase.Case2Short, SCardProtocol.Any)
            {
                CLA = 0x00,
                INS = 0xB0,
                P1 = (byte)(offset >> 8),
                P2 = (byte)(offset & 0xFF),
                Le = 248
            };
            var resp = iso.Transmit(cmd);

            // These statuses end the read without error, keeping the bytes already collected.
            if (resp.SW1 == 0x6B || (resp.SW1 == 0x67 && resp.SW2 == 0x00))
            {
                break;
            }

            if (resp.SW1 == 0x6C)
            {
                // SW2 carries the exact length; the command is resent with it and that data is
                // appended as the last chunk.
                cmd.Le = resp.SW2;
                resp = iso.Transmit(cmd);
                data.AddRange(resp.GetData() ?? Array.Empty<byte>());
                break;
            }

            if (resp.SW1 != 0x90 && !(resp.SW1 == 0x62 && resp.SW2 == 0x82))
            {
                throw new InvalidOperationException($"READ BINARY @ {offset}: SW={resp.SW1:X2}{resp.SW2:X2}");
            }

            byte[] chunk = resp.GetData() ?? Array.Empty<byte>();
            data.AddRange(chunk);
            offset += chunk.Length;

            if (resp.SW1 == 0x62 && resp.SW2 == 0x82)
            {
                break;
            }

            if (chunk.Length == 0)
            {
                if (++zeroGain >= 2)
                {
                    break;
                }
            }
            else
            {
                zeroGain = 0;
            }
        }

        return data.ToArray();
    }

    private static void Ok(Response resp, string what)
    {
        if (resp.SW1 != 0x90 || resp.SW2 != 0x00)
        {
            throw new InvalidOperationException($"{what}: SW={resp.SW1:X2}{resp.SW2:X2}");
        }
    }

    private static string Hex(byte[] b) => Convert.ToHexString(b);

    // --- TLV -------------------------------------------------------------------------------

    private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    /// <summary>
    /// Reads single-byte tags and single-byte lengths. A zero tag byte ends the data, and a length
    /// of 0x80 or more, or a value running past the end, stops parsing while keeping the fields
    /// already read. A repeated tag keeps its last value. Example: 01 03 41 42 43 00 gives tag 0x01
    /// with bytes 41 42 43.
    /// </summary>
    private static Dictionary<byte, byte[]> ParseTlv(byte[] data)
    {
        var result = new Dictionary<byte, byte[]>();
        int i = 0;
        while (i < data.Length)
        {
            if (data[i] == 0x00)
            {
                break;
            }

            byte tag = data[i++];
            if (i >= data.Length)
            {
                break;
            }

            int len = data[i++];
            if (len >= 0x80 || i + len > data.Length)
            {
                break;
            }

            result[tag] = data[i..(i + len)];
            i += len;
        }

        return result;
    }

    private static string? S(Dictionary<byte, byte[]> d, byte tag) =>
        d.TryGetValue(tag, out var b) ? Latin1.GetString(b).TrimEnd('\0', ' ') : null;

    private static string? H(Dictionary<byte, byte[]> d, byte tag) =>
        d.TryGetValue(tag, out var b) ? Convert.ToHexString(b) : null;

    private static EidIdentity ParseIdentity(byte[] tlv)
    {
        var t = ParseTlv(tlv);
        // Arguments are positional, so this tag order must match the EidIdentity parameter order;
        // the tags are not in ascending order, and only tag 0x02 is passed as hex.
        return new EidIdentity(
            S(t, 0x06), S(t, 0x07), S(t, 0x08), S(t, 0x09),
            S(t, 0x0D), S(t, 0x0C), S(t, 0x0B), S(t, 0x0A),
            S(t, 0x0E), S(t, 0x01), H(t, 0x02), S(t, 0x03), S(t, 0x04), S(t, 0x05),
            S(t, 0x0F), S(t, 0x10));
    }

    private static EidAddress ParseAddress(byte[] tlv)
    {
        var t = ParseTlv(tlv);
        return new EidAddress(S(t, 0x01), S(t, 0x02), S(t, 0x03));
    }
}
