/*
 * Starts the host executable with stdin and stdout redirected and talks to it in frames: a
 * four-byte length, then a JSON body. A background thread parses each frame from stdout into a
 * queue. Request writes one frame and takes the next queued one, and Receive reads pushed events
 * in arrival order. Paths come from assembly metadata attributes, and Dispose kills the host if it
 * is still running.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

// The readers, the card stand-in and the printers are shared by all tests: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalveLor.Tests;

/// <summary>The built host, started as the browser starts it, with frames over stdin/stdout.</summary>
internal sealed class HostProcess : IDisposable
{
    public static readonly string RepoRoot = Metadata("RepoRoot");

    private readonly Process _process;
    private readonly BlockingCollection<JsonElement> _frames = new();

    public HostProcess()
    {
        var start = new ProcessStartInfo(Metadata("HostPath"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["LD_LIBRARY_PATH"] = Path.Combine(RepoRoot, "stubs", "winspool") },
        };
        _process = Process.Start(start)!;
        new Thread(ReadFrames) { IsBackground = true }.Start();
    }

    public JsonElement Request(object request)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(request);
        // The length prefix uses BitConverter, so it is in this machine's byte order, followed by
        // the UTF-8 JSON.
        SendFrame([.. BitConverter.GetBytes(body.Length), .. body]);
        return Receive();
    }

    public void SendFrame(byte[] frame)
    {
        _process.StandardInput.BaseStream.Write(frame);
        _process.StandardInput.BaseStream.Flush();
    }

    public JsonElement Receive() =>
        _frames.TryTake(out var frame, TimeSpan.FromSeconds(60))
            ? frame
            : throw new TimeoutException("geen frame van de host");

    public int WaitForExit()
    {
        Assert.True(_process.WaitForExit(30_000), "host stopt niet");
        return _process.ExitCode;
    }

    private void ReadFrames()
    {
        var stdout = _process.StandardOutput.BaseStream;
        var header = new byte[4];
        // Stops when stdout ends before a full four-byte header, for example when the host exits.
        while (stdout.ReadAtLeast(header, 4, throwOnEndOfStream: false) == 4)
        {
            var body = new byte[BitConverter.ToInt32(header)];
            stdout.ReadExactly(body);
            // Clone keeps the element valid after its JsonDocument is gone.
            _frames.Add(JsonDocument.Parse(body).RootElement.Clone());
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
        }

        _process.Dispose();
    }

    /// <summary>
    /// Single throws when the key is missing or appears twice.
    /// </summary>
    private static string Metadata(string key) =>
        typeof(HostProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
}
