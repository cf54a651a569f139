/*
 * Checks the host's basic protocol: the ping reply, error replies that echo the request id, and
 * shutdown on a zero-length frame.
 */
using System.Text.Json;

namespace CalveLor.Tests;

public class HostTests
{
    [Fact]
    public void PingIdentifiesTheHost()
    {
        using var host = new HostProcess();
        var reply = host.Request(new { id = "p1", action = "ping" });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("be.torveno.nativehost", reply.GetProperty("host").GetString());
        Assert.Equal("1.0.0", reply.GetProperty("version").GetString());
        Assert.Equal("p1", reply.GetProperty("id").GetString());
    }

    [Fact]
    public void BadRequestsGiveAnErrorWithTheId()
    {
        using var host = new HostProcess();

        var unknown = host.Request(new { id = "b1", action = "format" });
        AssertError(unknown, "b1", "onbekende action: 'format'");

        var missing = host.Request(new { id = "b2" });
        // A request without an action gets the same error as an unknown action, with an empty
        // name.
        AssertError(missing, "b2", "onbekende action: ''");

        var noPrinter = host.Request(new { id = "b3", action = "print", dataBase64 = "AA==" });
        AssertError(noPrinter, "b3", "veld 'printer' ontbreekt");
    }

    [Fact]
    public void ZeroLengthFrameEndsTheHost()
    {
        using var host = new HostProcess();
        // Four zero bytes form a header announcing a zero-length body. The host must then exit
        // with code 0.
        host.SendFrame(new byte[4]);

        Assert.Equal(0, host.WaitForExit());
    }

    internal static void AssertError(JsonElement reply, string id, string error)
    {
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Contains(error, reply.GetProperty("error").GetString());
        Assert.Equal(id, reply.GetProperty("id").GetString());
    }
}
