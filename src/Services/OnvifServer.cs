/*
 * Lets ONVIF clients find and query the running stream through two parts. A TCP listener takes
 * SOAP requests posted to the device path, and a UDP socket answers WS-Discovery Probe messages
 * with a match that points at that path. Start opens both parts, each on its own background
 * thread. HTTP connections are accepted through RtspServer.ServeEach and parsed by
 * ProtocolRequest, and Answer then picks a fixed response from the name of the first element in
 * the SOAP body. The stream URL, size, frame rate and bitrate are set at construction and only
 * echoed back. Dispose ends both loops by closing their sockets.
 */
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;
using StreamCam.Models;

namespace StreamCam.Services;

/// <summary>
/// ONVIF for the running stream: the device service (SOAP 1.2 over HTTP on port 8000) and
/// WS-Discovery probes on UDP 3702. Only what clients need to find and play the stream.
/// </summary>
public sealed class OnvifServer : IDisposable
{
    public const int HttpPort = 8000;
    public const int DiscoveryPort = 3702;
    private const string DevicePath = "/onvif/device_service";
    /// <summary>
    /// Every envelope and fixed body below uses only these prefixes. An element with any other
    /// prefix needs its namespace declared here, or the output is not well-formed XML.
    /// </summary>
    private const string Namespaces = "xmlns:env=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\" " +
        "xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:ter=\"http://www.onvif.org/ver10/error\" " +
        "xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" " +
        "xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"";

    /// <summary>
    /// Listens on all IPv4 interfaces, but accepts nothing until Start calls Start on it.
    /// </summary>
    private readonly TcpListener _http = new(IPAddress.Any, HttpPort);
    /// <summary>
    /// Created unbound, so that Start can set address reuse before it binds the discovery port.
    /// </summary>
    private readonly UdpClient _discovery = new();
    /// <summary>
    /// This URL is advertised in ProbeMatch XAddrs, GetCapabilities and GetServices. The host
    /// address is picked once, when the object is created, so a later address change is not
    /// reflected.
    /// </summary>
    private readonly string _deviceUrl = $"http://{LocalNetwork.GetBestLocalIPv4Address()}:{HttpPort}{DevicePath}";
    /// <summary>
    /// The MD5 of the machine name is exactly the 16 bytes the Guid constructor needs. The endpoint
    /// address therefore stays the same across restarts on one machine and differs between machines
    /// with different names.
    /// </summary>
    private readonly string _endpoint = "urn:uuid:" + new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)));
    private readonly string _rtspUrl;
    private readonly int _width;
    private readonly int _height;
    private readonly StreamSettings _settings;
    private readonly Action<string> _log;

    /// <summary>
    /// Nothing is opened here; only the values that the answers echo back are stored.
    /// </summary>
    public OnvifServer(string rtspUrl, int width, int height, StreamSettings settings, Action<string> log)
    {
        _rtspUrl = rtspUrl;
        _width = width;
        _height = height;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Each part that cannot take its port is logged and left out; the stream goes on.
    /// </summary>
    public void Start()
    {
        // The HTTP part and the discovery part fail independently. A busy port 8000 is logged and
        // the code goes on to try discovery.
        try
        {
            _http.Start();
            // ServeEach blocks while it accepts connections, so it runs on its own background
            // thread. Each accepted connection then gets a further thread that runs Serve.
            new Thread(() => RtspServer.ServeEach(_http, Serve)) { IsBackground = true }.Start();
            _log("ONVIF device service at " + _deviceUrl);
        }
        catch (SocketException ex)
        {
            _log($"ONVIF HTTP port {HttpPort} is not available: {ex.Message}");
        }

        try
        {
            // ReuseAddress only affects a bind that happens later, so it has to be set before
            // Bind.
            _discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _discovery.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            new Thread(AnswerProbes) { IsBackground = true }.Start();
        }
        catch (SocketException ex)
        {
            _log($"WS-Discovery port {DiscoveryPort} is not available: {ex.Message}");
            // If the socket could not be bound, there is nothing to join the multicast group with,
            // so the join is skipped.
            return;
        }

        try
        {
            // The receive thread is already running at this point. Until the join succeeds, only
            // probes sent directly to this host's discovery port arrive.
            _discovery.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
        }
        catch (SocketException ex)
        {
            _log("WS-Discovery multicast group not joined, answering direct probes only: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Stopping the listener makes the blocked accept in ServeEach throw, and closing the UDP
        // socket makes Receive in AnswerProbes throw. Both loops catch these exceptions and end.
        // Connections already being served finish on their own threads.
        _http.Stop();
        _discovery.Close();
    }

    private void Serve(TcpClient connection)
    {
        using (connection)
        {
            try
            {
                // Exactly one request is answered per connection; the response header below
                // announces that the connection closes.
                var stream = connection.GetStream();
                var request = ProtocolRequest.Read(stream);
                if (request is null)
                {
                    return;
                }

                // The checks run in order. A malformed request line gets 400. A path other than
                // the device path gets 404; the query string is ignored, so
                // "/onvif/device_service?x=1" still matches. Only then is the SOAP body parsed.
                // Both error answers carry an empty body.
                var (status, body) = !request.IsValid("HTTP") ? ("400 Bad Request", string.Empty)
                    : request.Target.Split('?')[0] != DevicePath ? ("404 Not Found", string.Empty)
                    : Answer(request.Body);
                var content = Encoding.UTF8.GetBytes(body);
                // Content-Length counts the UTF-8 bytes of the body, not its characters, so
                // non-ASCII text in an answer is sized correctly.
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/soap+xml; charset=utf-8\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
            }
            catch (IOException)
            {
                // The client went away.
            }
        }
    }

    /// <summary>
    /// The SOAP answer to the operation named by the body's first element; a fault for any other.
    /// </summary>
    private (string Status, string Body) Answer(string soap)
    {
        var operation = string.Empty;
        try
        {
            // Takes the local name of the first child of the envelope's Body, ignoring namespaces.
            // For a body holding tds:GetDeviceInformation, the result is "GetDeviceInformation". A
            // missing or empty Body leaves the name empty, as does unparsable XML, and an empty
            // name ends in the fault below.
            operation = XDocument.Parse(soap).Root?.Elements().FirstOrDefault(element => element.Name.LocalName == "Body")?.Elements().FirstOrDefault()?.Name.LocalName ?? string.Empty;
        }
        catch (System.Xml.XmlException)
        {
            // Answered with a fault below.
        }

        // A single UTC reading feeds every date and time field, so the hour, minute and day agree
        // with each other.
        var now = DateTime.UtcNow;
        // This fragment starts with the XAddr and ends with the closing Service tag. Each use in
        // GetServices first opens a tds:Service and its Namespace, then appends this fragment, so
        // the device service and the media service both point at the same URL.
        var service = $"<tds:XAddr>{_deviceUrl}</tds:XAddr><tds:Version><tt:Major>2</tt:Major><tt:Minor>0</tt:Minor></tds:Version></tds:Service>";
        // Only the machine name is XML-escaped. The numbers, version and URLs are inserted exactly
        // as they stand.
        var body = operation switch
        {
            "GetSystemDateAndTime" => "<tds:GetSystemDateAndTimeResponse><tds:SystemDateAndTime><tt:DateTimeType>Manual</tt:DateTimeType><tt:DaylightSavings>false</tt:DaylightSavings>" +
                $"<tt:UTCDateTime><tt:Time><tt:Hour>{now.Hour}</tt:Hour><tt:Minute>{now.Minute}</tt:Minute><tt:Second>{now.Second}</tt:Second></tt:Time>" +
                $"<tt:Date><tt:Year>{now.Year}</tt:Year><tt:Month>{now.Month}</tt:Month><tt:Day>{now.Day}</tt:Day></tt:Date></tt:UTCDateTime></tds:SystemDateAndTime></tds:GetSystemDateAndTimeResponse>",
            "GetDeviceInformation" => "<tds:GetDeviceInformationResponse><tds:Manufacturer>EasyVision</tds:Manufacturer><tds:Model>EasyVision Display Camera</tds:Model>" +
                $"<tds:FirmwareVersion>{typeof(OnvifServer).Assembly.GetName().Version}</tds:FirmwareVersion><tds:SerialNumber>{SecurityElement.Escape(Environment.MachineName)}</tds:SerialNumber>" +
                "<tds:HardwareId>EasyVision</tds:HardwareId></tds:GetDeviceInformationResponse>",
            "GetCapabilities" => $"<tds:GetCapabilitiesResponse><tds:Capabilities><tt:Device><tt:XAddr>{_deviceUrl}</tt:XAddr></tt:Device><tt:Media><tt:XAddr>{_deviceUrl}</tt:XAddr>" +
                "<tt:StreamingCapabilities><tt:RTPMulticast>false</tt:RTPMulticast><tt:RTP_TCP>true</tt:RTP_TCP><tt:RTP_RTSP_TCP>true</tt:RTP_RTSP_TCP></tt:StreamingCapabilities>" +
                "</tt:Media></tds:Capabilities></tds:GetCapabilitiesResponse>",
            "GetServices" => "<tds:GetServicesResponse><tds:Service><tds:Namespace>http://www.onvif.org/ver10/device/wsdl</tds:Namespace>" + service +
                "<tds:Service><tds:Namespace>http://www.onvif.org/ver10/media/wsdl</tds:Namespace>" + service + "</tds:GetServicesResponse>",
            "GetProfiles" => "<trt:GetProfilesResponse><trt:Profiles token=\"profile1\" fixed=\"true\"><tt:Name>EasyVision</tt:Name>" +
                $"<tt:VideoSourceConfiguration token=\"source1\"><tt:Name>Display</tt:Name><tt:UseCount>1</tt:UseCount><tt:SourceToken>display1</tt:SourceToken><tt:Bounds x=\"0\" y=\"0\" width=\"{_width}\" height=\"{_height}\"/></tt:VideoSourceConfiguration>" +
                $"<tt:VideoEncoderConfiguration token=\"encoder1\"><tt:Name>H264</tt:Name><tt:UseCount>1</tt:UseCount><tt:Encoding>H264</tt:Encoding><tt:Resolution><tt:Width>{_width}</tt:Width><tt:Height>{_height}</tt:Height></tt:Resolution>" +
                $"<tt:Quality>5</tt:Quality><tt:RateControl><tt:FrameRateLimit>{_settings.Fps}</tt:FrameRateLimit><tt:EncodingInterval>1</tt:EncodingInterval><tt:BitrateLimit>{_settings.BitrateKbps}</tt:BitrateLimit></tt:RateControl>" +
                "</tt:VideoEncoderConfiguration></trt:Profiles></trt:GetProfilesResponse>",
            "GetStreamUri" => $"<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>{_rtspUrl}</tt:Uri><tt:InvalidAfterConnect>false</tt:InvalidAfterConnect>" +
                "<tt:InvalidAfterReboot>false</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout></trt:MediaUri></trt:GetStreamUriResponse>",
            _ => null
        };
        // Any operation without a fixed answer gets HTTP 500 with a SOAP 1.2 Receiver fault whose
        // subcode is ActionNotSupported. This covers both unknown names and bodies that failed to
        // parse.
        return body is null
            ? ("500 Internal Server Error", Envelope(string.Empty, "<env:Fault><env:Code><env:Value>env:Receiver</env:Value><env:Subcode><env:Value>ter:ActionNotSupported</env:Value></env:Subcode></env:Code>" +
                "<env:Reason><env:Text xml:lang=\"en\">The requested action is not supported.</env:Text></env:Reason></env:Fault>"))
            : ("200 OK", Envelope(string.Empty, body));
    }

    private void AnswerProbes()
    {
        // Receive overwrites this endpoint with the source of each datagram, and the reply is sent
        // back to exactly that source, so replies are unicast to the prober.
        var sender = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (true)
            {
                // Blocks until a datagram arrives. The loop ends only when Receive or Send throws,
                // which is how Dispose stops it.
                var probe = _discovery.Receive(ref sender);
                var reply = AnswerProbe(Encoding.UTF8.GetString(probe));
                if (reply is not null)
                {
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    _discovery.Send(bytes, bytes.Length, sender);
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // Stopped.
        }
    }

    /// <summary>
    /// ProbeMatches for a Probe with no type or for NetworkVideoTransmitter; null for anything
    /// else, which is not answered.
    /// </summary>
    private string? AnswerProbe(string message)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(message);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }

        // Searches all descendants rather than only the Body, so the Probe and the MessageID are
        // found whatever their nesting.
        var elements = document.Descendants().ToList();
        var probe = elements.FirstOrDefault(element => element.Name.LocalName == "Probe");
        var types = probe?.Elements().FirstOrDefault(element => element.Name.LocalName == "Types")?.Value ?? string.Empty;
        // An empty or whitespace-only Types answers every probe. Otherwise the Types text must
        // contain NetworkVideoTransmitter as a substring, so "dn:NetworkVideoTransmitter" matches,
        // while "tds:Device" alone gets no reply. A message without a Probe element is ignored.
        if (probe is null || (types.Trim().Length > 0 && !types.Contains("NetworkVideoTransmitter")))
        {
            return null;
        }

        // The probe's MessageID is echoed, escaped, as RelatesTo so the client can pair the reply
        // with its request. When the probe has no MessageID, RelatesTo is empty.
        var messageId = elements.FirstOrDefault(element => element.Name.LocalName == "MessageID")?.Value ?? string.Empty;
        var header = $"<wsa:MessageID>urn:uuid:{Guid.NewGuid()}</wsa:MessageID><wsa:RelatesTo>{SecurityElement.Escape(messageId)}</wsa:RelatesTo>" +
            "<wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To><wsa:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</wsa:Action>";
        // Every reply has a new MessageID but the same endpoint address, so repeated probes show
        // the client one device.
        return Envelope(header, $"<d:ProbeMatches><d:ProbeMatch><wsa:EndpointReference><wsa:Address>{_endpoint}</wsa:Address></wsa:EndpointReference>" +
            "<d:Types>dn:NetworkVideoTransmitter</d:Types><d:Scopes>onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/name/EasyVision</d:Scopes>" +
            $"<d:XAddrs>{_deviceUrl}</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion></d:ProbeMatch></d:ProbeMatches>");
    }

    /// <summary>
    /// The header and body are inserted verbatim, so callers must pass well-formed XML that is
    /// already escaped.
    /// </summary>
    private static string Envelope(string header, string body)
        => $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><env:Envelope {Namespaces}><env:Header>{header}</env:Header><env:Body>{body}</env:Body></env:Envelope>";
}
