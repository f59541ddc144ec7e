// Stand-in for the engine-pack download host, which cannot be reached from here. A small HTTP
// server on 127.0.0.1 that serves one file at any path, answering "Range: bytes=N-" with 206 so a
// partial download resumes.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZenriTra.Stubs;

/// <summary>Serves one file over HTTP/1.1 on the loopback address, one request per connection.</summary>
public sealed class PackServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _file;

    /// <param name="port">The port to listen on; 0 takes a free one.</param>
    public PackServer(string file, int port = 0)
    {
        _file = file;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    /// <summary>The address to put in packs.json's url.</summary>
    public string Url => $"http://127.0.0.1:{Port}/{Path.GetFileName(_file)}";

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            // Stopping the listener ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                await reader.ReadLineAsync(); // the request line; every path serves the file
                long from = 0;
                string? line;
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                {
                    // Only the open-ended form the downloader sends, "bytes=N-".
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)
                        && line[6..].Trim() is var range && range.StartsWith("bytes=") && range.EndsWith('-'))
                        from = long.Parse(range[6..^1]);
                }

                var length = new FileInfo(_file).Length;
                var head = from == 0
                    ? $"HTTP/1.1 200 OK\r\nContent-Length: {length}\r\n"
                    : from < length
                        ? $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{length - 1}/{length}\r\nContent-Length: {length - from}\r\n"
                        : $"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{length}\r\nContent-Length: 0\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    head + "Content-Type: application/octet-stream\r\nAccept-Ranges: bytes\r\nConnection: close\r\n\r\n"));
                if (from < length)
                {
                    await using var body = File.OpenRead(_file);
                    body.Seek(from, SeekOrigin.Begin);
                    await body.CopyToAsync(stream);
                }
            }
            // A client that hangs up mid-transfer ends only its own connection.
            catch (IOException) { }
        }
    }

    public void Dispose() => _listener.Stop();
}
