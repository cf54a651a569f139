namespace CalveLor.Tests;

public class EidTests
{
    [Fact]
    public void StatusListsTheEmptyReaders()
    {
        using var host = new HostProcess();
        var status = host.Request(new { id = "s1", action = "eidStatus" }).GetProperty("status");

        Assert.Equal(["Virtual PCD 00 00", "Virtual PCD 00 01"],
            status.GetProperty("Readers").EnumerateArray().Select(r => r.GetString()));
        Assert.Equal(0, status.GetProperty("CardsHeld").GetInt32());
        Assert.False(status.GetProperty("CardPresent").GetBoolean());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, status.GetProperty("Error").ValueKind);
    }
}
