/*
 * Parses one request from a byte stream. It reads lines one byte at a time up to each LF, so
 * nothing past the request is consumed, and then reads a body of exactly Content-Length bytes.
 * Read returns null once the stream ends, which lets a caller loop over the requests of one
 * connection.
 */
using System.Text;

namespace StreamCam.Services;

/// <summary>
/// One RTSP or HTTP request: request line, headers and a body of Content-Length bytes.
/// </summary>
public sealed class ProtocolRequest
{
    /// <summary>
    /// Keys are case-insensitive, so "content-length" finds "Content-Length". A repeated header
    /// keeps its last value.
    /// </summary>
    private readonly Dictionary<string, string> _headers;

    private ProtocolRequest(string[] requestLine, Dictionary<string, string> headers, string body)
    {
        RequestLine = requestLine;
        _headers = headers;
        Body = body;
    }

    public string[] RequestLine { get; }

    public string Method => RequestLine[0];

    public string Target => RequestLine.Length > 1 ? RequestLine[1] : string.Empty;

    public string Body { get; }

    /// <summary>
    /// Valid when the request line has a method, a target and the given protocol.
    /// </summary>
    public bool IsValid(string protocol) => RequestLine.Length == 3 && RequestLine[2].StartsWith(protocol + "/", StringComparison.Ordinal);

    public string Header(string name) => _headers.TryGetValue(name, out var value) ? value : string.Empty;

    /// <summary>
    /// Null at the end of the stream. RTP packets interleaved before a request ('$', channel,
    /// length) are skipped.
    /// </summary>
    public static ProtocolRequest? Read(Stream stream)
    {
        // Blank lines and skipped interleaved packets both come back as an empty string and are
        // passed over until a real request line or the end of the stream.
        string? line;
        do
        {
            line = ReadLine(stream);
        }
        while (line == string.Empty);

        if (line is null)
        {
            return null;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Headers end at the first empty line or at the end of the stream.
        for (var header = ReadLine(stream); !string.IsNullOrEmpty(header); header = ReadLine(stream))
        {
            // A line with no colon, or one that starts with a colon, is dropped.
            var colon = header!.IndexOf(':');
            if (colon > 0)
            {
                headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
            }
        }

        // A missing, non-numeric or negative Content-Length means the request has no body.
        var length = headers.TryGetValue("Content-Length", out var value) && int.TryParse(value, out var count) ? count : 0;
        var body = new byte[Math.Max(0, length)];
        for (var read = 0; read < body.Length;)
        {
            // Read may return fewer bytes than asked, hence the loop. If the stream ends partway
            // through the body, the whole request is dropped and null is returned.
            var chunk = stream.Read(body, read, body.Length - read);
            if (chunk == 0)
            {
                return null;
            }

            read += chunk;
        }

        // Empty entries are removed so that repeated spaces do not shift the parts: "DESCRIBE
        // /live  RTSP/1.0" still gives three parts.
        return new ProtocolRequest(line.Split([' '], StringSplitOptions.RemoveEmptyEntries), headers, Encoding.UTF8.GetString(body));
    }

    private static string? ReadLine(Stream stream)
    {
        var bytes = new List<byte>();
        for (var next = stream.ReadByte(); next >= 0; next = stream.ReadByte())
        {
            // A '$' counts as a packet only at the start of a line. The skipped frame is one
            // channel byte, a big-endian 16-bit length and that many bytes; for example, length
            // bytes 0x01 0x2C skip 300 bytes.
            if (next == '$' && bytes.Count == 0)
            {
                stream.ReadByte();
                var size = (stream.ReadByte() << 8) | stream.ReadByte();
                for (var i = 0; i < size; i++)
                {
                    stream.ReadByte();
                }

                return string.Empty;
            }

            if (next == '\n')
            {
                // LF ends a line and a trailing CR is removed, so both CRLF and a bare LF are
                // accepted.
                return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
            }

            bytes.Add((byte)next);
        }

        // At the end of the stream, a partial line is still returned, and nothing at all gives
        // null.
        return bytes.Count > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
    }
}
