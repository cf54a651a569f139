/*
 * Runs the built host against pcscd with vpcd virtual readers. Each test starts a fresh host and
 * polls eidStatus until the expected number of cards is seen. It puts cards in and takes them out
 * by starting and killing virtual-eid processes. An eID card reads its contents from a card.json
 * in a temporary folder, built from the Identity, Address and Photo fields below, so replies are
 * checked against the same values. The card on port 35963 is expected in Reader0, as the monitor
 * test asserts.
 */
using System.Diagnostics;
using System.Text.Json;

namespace CalveLor.Tests;

public class EidTests
{
    private const string Reader0 = "Virtual PCD 00 00";
    private const string Reader1 = "Virtual PCD 00 01";

    /// <summary>
    /// Keys are the EidIdentity property names as the host serialises them. The same dictionary is
    /// written to card.json and compared with the reply. NobleCondition has no entry, so it is
    /// neither written nor checked.
    /// </summary>
    private static readonly Dictionary<string, string> Identity = new()
    {
        ["NationalNumber"] = "85073003328", ["Surname"] = "Peeters", ["FirstNames"] = "Jan Willem",
        ["FirstLetterOfThirdGivenName"] = "K", ["Gender"] = "M", ["DateOfBirth"] = "30 JUL 1985",
        ["PlaceOfBirth"] = "Sint-Niklaas", ["Nationality"] = "Belg", ["CardNumber"] = "592123456789",
        ["ChipNumber"] = "534C494E33660013930D2A5B1A0C3C46", ["CardValidFrom"] = "01.02.2020",
        ["CardValidUntil"] = "01.02.2030", ["IssuingMunicipality"] = "Gent", ["DocumentType"] = "01",
        ["SpecialStatus"] = "0",
    };

    private static readonly Dictionary<string, string> Address = new()
    {
        ["StreetAndNumber"] = "Veldstraat 12", ["ZipCode"] = "9000", ["Municipality"] = "Gent",
    };

    // 3000 bytes: twelve 248-byte chunks, then the last 24 bytes after a 6C18.
    private static readonly byte[] Photo = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public void StatusListsTheEmptyReaders()
    {
        using var host = new HostProcess();
        // Waiting for zero cards first means a card process left over from an earlier test has
        // gone before the status is checked.
        var status = WaitForCards(host, 0);

        Assert.Equal([Reader0, Reader1], status.GetProperty("Readers").EnumerateArray().Select(r => r.GetString()));
        Assert.False(status.GetProperty("CardPresent").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("Error").ValueKind);
    }

    [Fact]
    public void StatusCountsCardsAndEids()
    {
        using var host = new HostProcess();
        WaitForCards(host, 0);
        using var eid = VirtualCard(35963, eid: true);
        // Two cards in two readers. The second is not an eID, so CardsHeld becomes 2 while
        // EidCards stays 1.
        using var other = VirtualCard(35964, eid: false);
        var status = WaitForCards(host, 2);

        Assert.Equal(2, status.GetProperty("Readers").GetArrayLength());
        Assert.Equal(1, status.GetProperty("EidCards").GetInt32());
        Assert.True(status.GetProperty("CardPresent").GetBoolean());
    }

    [Fact]
    public void ReadEidGivesIdentityAddressAndPhoto()
    {
        using var host = new HostProcess();
        WaitForCards(host, 0);
        using var eid = VirtualCard(35963, eid: true);
        WaitForCards(host, 1);

        var reply = host.Request(new { id = "r1", action = "readEid" });
        Assert.True(reply.GetProperty("hasCard").GetBoolean());
        foreach (var (name, value) in Identity)
        {
            Assert.Equal(value, reply.GetProperty("identity").GetProperty(name).GetString());
        }

        foreach (var (name, value) in Address)
        {
            Assert.Equal(value, reply.GetProperty("address").GetProperty(name).GetString());
        }

        // The photo arrives Base64 encoded and must match all 3000 bytes exactly.
        Assert.Equal(Photo, reply.GetProperty("photo").GetBytesFromBase64());
    }

    [Fact]
    public void ReadEidWithoutCard()
    {
        using var host = new HostProcess();
        WaitForCards(host, 0);

        var reply = host.Request(new { id = "r2", action = "readEid" });
        // An empty reader is not an error: ok stays true and only hasCard is false.
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.False(reply.GetProperty("hasCard").GetBoolean());
    }

    [Fact]
    public void MonitorPushesInsertAndRemove()
    {
        using var host = new HostProcess();
        WaitForCards(host, 0);
        Assert.True(host.Request(new { id = "m1", action = "startMonitor" }).GetProperty("monitoring").GetBoolean());

        // Leaving the block kills the card process, which produces the cardRemoved event read
        // after it.
        using (VirtualCard(35963, eid: true))
        {
            AssertEvent(host.Receive(), "cardInserted");
        }

        AssertEvent(host.Receive(), "cardRemoved");
        // A second startMonitor, after events have been pushed, must still report monitoring.
        Assert.True(host.Request(new { id = "m2", action = "startMonitor" }).GetProperty("monitoring").GetBoolean());
    }

    private static void AssertEvent(JsonElement frame, string name)
    {
        Assert.Equal(name, frame.GetProperty("event").GetString());
        Assert.Equal(Reader0, frame.GetProperty("reader").GetString());
    }

    /// <summary>Polls eidStatus until pcscd sees the cards put in or taken out.</summary>
    private static JsonElement WaitForCards(HostProcess host, int held)
    {
        // Polls at most 51 times, 200 ms apart, which is about 10 seconds. On the last try the
        // assert fails with the count last seen rather than looping on.
        for (int i = 0; ; i++)
        {
            var status = host.Request(new { action = "eidStatus" }).GetProperty("status");
            if (status.GetProperty("CardsHeld").GetInt32() == held || i == 50)
            {
                Assert.Equal(held, status.GetProperty("CardsHeld").GetInt32());
                return status;
            }

            Thread.Sleep(200);
        }
    }

    /// <summary>The card stand-in in a vpcd reader; disposing it takes the card out.</summary>
    private static Card VirtualCard(int port, bool eid)
    {
        // The first argument is the vpcd port, which decides the reader. Only an eID card gets the
        // card.json path as a second argument.
        var start = new ProcessStartInfo(Path.Combine(HostProcess.RepoRoot, "stubs", "virtual-eid")) { ArgumentList = { port.ToString() } };
        if (eid)
        {
            var dir = Directory.CreateTempSubdirectory("eid").FullName;
            File.WriteAllBytes(Path.Combine(dir, "photo.jpg"), Photo);
            File.WriteAllText(Path.Combine(dir, "card.json"), JsonSerializer.Serialize(new
            {
                identity = Identity, address = Address, photo = Path.Combine(dir, "photo.jpg"),
            }));
            start.ArgumentList.Add(Path.Combine(dir, "card.json"));
        }

        return new Card(Process.Start(start)!);
    }

    private sealed class Card(Process process) : IDisposable
    {
        public void Dispose()
        {
            // WaitForExit after Kill makes the process gone before the caller goes on; pcscd may
            // still need time to notice, which WaitForCards covers.
            process.Kill();
            process.WaitForExit();
        }
    }
}
