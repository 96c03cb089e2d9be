/*
 * Relays an RTP stream that was encoded elsewhere to RTSP clients. RelayPackets reads the packets
 * sent to a loopback UDP socket (IngestPort) and copies them to every client marked Playing. A
 * packet goes either as a datagram from one shared outbound socket or framed inside the client's
 * own TCP connection. Listen must come before Start: Listen claims the TCP port so a busy port is
 * found early, and Start, given the SDP, launches the accept loop and the relay on background
 * threads. Each connection becomes a Client in a shared list guarded by its own lock, and Answer
 * moves it through SETUP and PLAY.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StreamCam.Services;

/// <summary>
/// Serves one H.264 RTP stream at rtsp://host:port/path: the RTP packets that arrive on the
/// loopback IngestPort are passed on to every playing client, over UDP or interleaved in the
/// RTSP connection.
/// </summary>
public sealed class RtspServer : IDisposable
{
    private readonly TcpListener _listener;
    /// <summary>
    /// Port 0 lets the system choose the port; IngestPort reads it back so the sender can be told
    /// where to send.
    /// </summary>
    private readonly UdpClient _ingest = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// The one socket that sends RTP to every UDP client. Its port is the server_port that SETUP
    /// reports.
    /// </summary>
    private readonly UdpClient _udpOut = new(new IPEndPoint(IPAddress.Any, 0));
    private readonly List<Client> _clients = [];
    private readonly string _path;
    /// <summary>
    /// Stays empty until Start; DESCRIBE returns it as its body.
    /// </summary>
    private string _sdp = string.Empty;

    public RtspServer(int port, string path)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        // Slashes are trimmed, so "/live/" and "live" compare equal in IsStreamPath.
        _path = path.Trim('/');
    }

    public int IngestPort => ((IPEndPoint)_ingest.Client.LocalEndPoint).Port;

    /// <summary>
    /// Takes the port; throws SocketException when it is in use.
    /// </summary>
    public void Listen() => _listener.Start();

    /// <summary>
    /// Starts answering clients with the given SDP and relaying the ingested packets.
    /// </summary>
    public void Start(string sdp)
    {
        _sdp = sdp;
        // Each accepted connection is wrapped in a Client and served until it closes.
        new Thread(() => ServeEach(_listener, connection => Serve(new Client(connection)))) { IsBackground = true }.Start();
        new Thread(RelayPackets) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _listener.Stop();
        _ingest.Close();
        _udpOut.Close();
        lock (_clients)
        {
            // Closing each connection makes the blocked read in that client's Serve throw, which
            // ends its thread.
            _clients.ForEach(client => client.Connection.Close());
        }
    }

    /// <summary>
    /// Serves each accepted connection on its own thread until the listener stops.
    /// </summary>
    internal static void ServeEach(TcpListener listener, Action<TcpClient> serve)
    {
        // Stop makes AcceptTcpClient throw, which ends the loop. AcceptTcpClient on a listener
        // that was never started throws InvalidOperationException, which also ends it.
        try
        {
            while (true)
            {
                var connection = listener.AcceptTcpClient();
                new Thread(() => serve(connection)) { IsBackground = true }.Start();
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // Stopped.
        }
    }

    private void RelayPackets()
    {
        var sender = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (true)
            {
                var packet = _ingest.Receive(ref sender);
                // The playing clients are copied under the lock so the sends happen outside it,
                // while Serve can keep adding and removing clients.
                Client[] playing;
                lock (_clients)
                {
                    playing = _clients.Where(client => client.Playing).ToArray();
                }

                foreach (var client in playing)
                {
                    // Send handles each client's errors itself, so one failed client does not stop
                    // the relay to the others.
                    client.Send(packet, _udpOut);
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // Stopped.
        }
    }

    private void Serve(Client client)
    {
        lock (_clients)
        {
            _clients.Add(client);
        }

        try
        {
            // Read returns null at end of stream, which ends the loop; each request gets exactly
            // one response.
            while (ProtocolRequest.Read(client.Stream) is { } request)
            {
                client.Write(Encoding.UTF8.GetBytes(Answer(request, client)));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The client went away.
        }
        finally
        {
            lock (_clients)
            {
                _clients.Remove(client);
            }

            client.Connection.Close();
        }
    }

    private string Answer(ProtocolRequest request, Client client)
    {
        if (!request.IsValid("RTSP"))
        {
            return Response("400 Bad Request", string.Empty);
        }

        // The client's CSeq is echoed in every answer, and it is empty if the request had none.
        var headers = $"CSeq: {request.Header("CSeq")}\r\n";
        // OPTIONS is accepted for any target, such as "*". Every other method must name the stream
        // path.
        if (request.Method != "OPTIONS" && !IsStreamPath(request.Target))
        {
            return Response("404 Not Found", headers);
        }

        switch (request.Method)
        {
            case "OPTIONS":
                return Response("200 OK", headers + "Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN\r\n");
            case "DESCRIBE":
                // Content-Base ends with a slash so the relative "track1" control in the SDP
                // resolves under the stream URL.
                return Response("200 OK", headers + $"Content-Base: {request.Target.TrimEnd('/')}/\r\nContent-Type: application/sdp\r\n", _sdp);
            case "SETUP":
                // The advertised server port is the shared outbound UDP port, reported together
                // with the next port up.
                var transport = client.Setup(request.Header("Transport"), ((IPEndPoint)_udpOut.Client.LocalEndPoint).Port);
                return transport is null
                    ? Response("461 Unsupported Transport", headers)
                    : Response("200 OK", headers + $"Transport: {transport}\r\nSession: {client.SessionId};timeout=60\r\n");
            // This guarded case must come before the plain PLAY case. PLAY before a successful
            // SETUP gets 454 and never starts the relay.
            case "PLAY" when !client.IsSetUp:
                return Response("454 Session Not Found", headers);
            case "PLAY":
                client.Playing = true;
                return Response("200 OK", headers + $"Session: {client.SessionId}\r\nRange: npt=0.000-\r\n");
            case "TEARDOWN":
                // Stops only the relay. The setup and the connection stay, so a later PLAY resumes
                // the stream.
                client.Playing = false;
                return Response("200 OK", headers + $"Session: {client.SessionId}\r\n");
            default:
                return Response("405 Method Not Allowed", headers + "Allow: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN\r\n");
        }
    }

    private bool IsStreamPath(string target)
    {
        var path = Uri.TryCreate(target, UriKind.Absolute, out var uri) ? uri.AbsolutePath.Trim('/') : target.Trim('/');
        return path == _path || path.StartsWith(_path + "/", StringComparison.Ordinal);
    }

    private static string Response(string status, string headers, string body = "")
        => $"RTSP/1.0 {status}\r\n{headers}Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

    private sealed class Client
    {
        private readonly object _writeLock = new();
        private IPEndPoint? _udpTarget;
        private int _channel = -1;

        public Client(TcpClient connection)
        {
            Connection = connection;
            Stream = connection.GetStream();
        }

        public TcpClient Connection { get; }

        public NetworkStream Stream { get; }

        /// <summary>
        /// The first 16 hex digits of a new GUID.
        /// </summary>
        public string SessionId { get; } = Guid.NewGuid().ToString("N").Substring(0, 16);

        /// <summary>
        /// Marked volatile because the connection thread writes it and the relay thread reads it.
        /// </summary>
        public volatile bool Playing;

        /// <summary>
        /// True once SETUP has chosen either transport.
        /// </summary>
        public bool IsSetUp => _udpTarget is not null || _channel >= 0;

        /// <summary>
        /// RTP interleaved in this connection, or UDP to the client's RTP port; null for any other
        /// transport.
        /// </summary>
        public string? Setup(string transport, int serverPort)
        {
            // Only the first number of a range is used: "interleaved=0-1" gives channel 0, and the
            // reply claims that channel and the next one.
            var interleaved = Parameter(transport, "interleaved");
            if (transport.Contains("/TCP") && interleaved is not null)
            {
                _channel = int.Parse(interleaved.Split('-')[0]);
                return $"RTP/AVP/TCP;unicast;interleaved={_channel}-{_channel + 1}";
            }

            var clientPorts = Parameter(transport, "client_port");
            if (clientPorts is null)
            {
                return null;
            }

            // UDP packets go to the peer address of the RTSP connection, at the first client port:
            // "client_port=5000-5001" gives 5000.
            _udpTarget = new IPEndPoint(((IPEndPoint)Connection.Client.RemoteEndPoint).Address, int.Parse(clientPorts.Split('-')[0]));
            return $"RTP/AVP;unicast;client_port={clientPorts};server_port={serverPort}-{serverPort + 1}";
        }

        public void Send(byte[] packet, UdpClient udp)
        {
            try
            {
                if (_udpTarget is not null)
                {
                    udp.Send(packet, packet.Length, _udpTarget);
                    return;
                }

                // The interleaved frame is '$', the channel, the length as two big-endian bytes,
                // then the packet. A 1200-byte packet gives the length bytes 0x04 0xB0.
                var frame = new byte[packet.Length + 4];
                frame[0] = (byte)'$';
                frame[1] = (byte)_channel;
                frame[2] = (byte)(packet.Length >> 8);
                frame[3] = (byte)packet.Length;
                Buffer.BlockCopy(packet, 0, frame, 4, packet.Length);
                Write(frame);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // A failed send stops the relay to this client only; its RTSP connection is still
                // served.
                Playing = false;
            }
        }

        public void Write(byte[] data)
        {
            // The lock keeps RTSP responses from Serve and RTP frames from the relay thread from
            // interleaving partway through a write.
            lock (_writeLock)
            {
                Stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Matches the name case-insensitively and returns the text after "name=". For
        /// "RTP/AVP;unicast;client_port=5000-5001" and "client_port", it returns "5000-5001", and
        /// it returns null when the name is absent.
        /// </summary>
        private static string? Parameter(string transport, string name)
            => transport.Split(';').Select(part => part.Trim())
                .FirstOrDefault(part => part.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?.Substring(name.Length + 1);
    }
}
