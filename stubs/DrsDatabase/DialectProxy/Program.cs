// Part of the DRS database stand-in: a dialect proxy between the MariaDB ODBC driver and the MariaDB
// server. The reader's SQL is in the DRS dialect (SELECT TOP n ...), so the proxy copies the MySQL
// protocol bytes both ways and rewrites only client command packets (sequence 0, COM_QUERY 0x03 or
// COM_STMT_PREPARE 0x16) of the form "SELECT TOP n rest[;]" into "SELECT rest LIMIT n".
// Usage: DialectProxy <listen port> <server port>, both on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
var serverPort = int.Parse(args[1]);
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = RelayAsync(client, serverPort);
}

static async Task RelayAsync(TcpClient client, int serverPort)
{
    using var server = new TcpClient { NoDelay = true };
    using (client)
    {
        try
        {
            client.NoDelay = true;
            await server.ConnectAsync(IPAddress.Loopback, serverPort);
            var clientStream = client.GetStream();
            var serverStream = server.GetStream();
            await Task.WhenAny(serverStream.CopyToAsync(clientStream), ForwardCommandsAsync(clientStream, serverStream));
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
        }
    }
}

static async Task ForwardCommandsAsync(Stream from, Stream to)
{
    var header = new byte[4];
    while (true)
    {
        if (await from.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false) < 4)
        {
            return;
        }

        var payload = new byte[header[0] | header[1] << 8 | header[2] << 16];
        await from.ReadExactlyAsync(payload);
        if (header[3] == 0 && payload.Length > 0 && payload[0] is 0x03 or 0x16)
        {
            payload = [payload[0], .. Encoding.UTF8.GetBytes(RewriteTop(Encoding.UTF8.GetString(payload, 1, payload.Length - 1)))];
            header[0] = (byte)payload.Length;
            header[1] = (byte)(payload.Length >> 8);
            header[2] = (byte)(payload.Length >> 16);
        }

        await to.WriteAsync(header);
        await to.WriteAsync(payload);
    }
}

static string RewriteTop(string sql)
{
    var match = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)[\s;]*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    return match.Success ? $"SELECT {match.Groups[2].Value} LIMIT {match.Groups[1].Value}" : sql;
}
