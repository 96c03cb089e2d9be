/*
 * End-to-end tests of the streaming side. They cover the headless process started through
 * BackgroundStreamController, the in-process runner on a taken port, the RTSP server's replies to
 * bad requests, and the ONVIF HTTP and discovery answers. Each test uses its own port, 8654 to
 * 8657, so no two tests share a listener. Probe reads the codec and size of the live stream with
 * ffprobe, Ask writes raw RTSP text to a socket, and Soap posts a minimal SOAP envelope to the
 * ONVIF HTTP port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StreamCam.Services;
using StreamCam.Services.WindowsService;
using static EasyVision.Tests.TestSupport;

namespace EasyVision.Tests;

public class StreamingTests
{
    [Fact]
    public void HeadlessStreamsH264OfTheChosenSizeOverUdpAndTcpUntilStopped()
    {
        SaveSettings(8654, 640, 360);
        var controller = new BackgroundStreamController();
        try
        {
            controller.Start();
            // The log tail becomes the failure message, so a headless process that dies shows why.
            Assert.True(Pump(() => controller.IsRtspReachable(8654)), controller.ReadRecentLog());
            Assert.True(controller.IsRunning);

            // Both RTSP transports are probed; the expected text is ffprobe's csv line of
            // codec_name,width,height.
            Assert.Equal("h264,640,360", Probe("udp", 8654));
            Assert.Equal("h264,640,360", Probe("tcp", 8654));
            // When VLC is absent, TestStream uses only the URL's port on loopback, so the host
            // here does not matter; the port answers while the stream runs.
            controller.TestStream("rtsp://192.0.2.1:8654/live");
        }
        finally
        {
            controller.Stop();
            File.Delete(AppPaths.StreamSettingsPath);
        }

        Assert.False(controller.IsRunning);
        Assert.False(controller.IsRtspReachable(8654));
        // After Stop the port is closed, so the same port check throws.
        Assert.Throws<InvalidOperationException>(() => controller.TestStream("rtsp://192.0.2.1:8654/live"));
    }

    [Fact]
    public void ATakenPortEndsTheRunWithOneAndSaysWhy()
    {
        // Listening on 8655 on all addresses before the runner starts makes the runner's RTSP port
        // unavailable.
        var taken = new TcpListener(IPAddress.Any, 8655);
        taken.Start();
        SaveSettings(8655);
        try
        {
            using var runner = new HeadlessStreamRunner();
            // The runner runs in-process here. It returns 1, writes the reason where ReadRecentLog
            // reads, and leaves no pid file.
            Assert.Equal(1, runner.Run());
            Assert.Contains("RTSP port 8655 is not available", new BackgroundStreamController().ReadRecentLog());
            Assert.False(File.Exists(AppPaths.HeadlessPidPath));
        }
        finally
        {
            taken.Stop();
            File.Delete(AppPaths.StreamSettingsPath);
        }
    }

    [Fact]
    public void RtspServerRefusesBadRequestsUnknownPathsAndPlayBeforeSetup()
    {
        using var server = new RtspServer(8656, "live");
        server.Listen();
        // A minimal session description is enough, since only the error replies are checked.
        server.Start("v=0\r\n");
        using var client = new TcpClient("127.0.0.1", 8656);
        var stream = client.GetStream();

        // All requests share one connection, so the server has to keep it open after each error
        // reply.
        Assert.StartsWith("RTSP/1.0 400", Ask(stream, "HELLO\r\n\r\n"));
        Assert.StartsWith("RTSP/1.0 404", Ask(stream, "DESCRIBE rtsp://127.0.0.1:8656/other RTSP/1.0\r\nCSeq: 2\r\n\r\n"));
        Assert.StartsWith("RTSP/1.0 454", Ask(stream, "PLAY rtsp://127.0.0.1:8656/live RTSP/1.0\r\nCSeq: 3\r\n\r\n"));
        // 461 is the reply to a multicast transport request.
        Assert.StartsWith("RTSP/1.0 461", Ask(stream, "SETUP rtsp://127.0.0.1:8656/live/track1 RTSP/1.0\r\nCSeq: 4\r\nTransport: RTP/AVP;multicast\r\n\r\n"));
        Assert.StartsWith("RTSP/1.0 405", Ask(stream, "RECORD rtsp://127.0.0.1:8656/live RTSP/1.0\r\nCSeq: 5\r\n\r\n"));
        // OPTIONS must echo the request's CSeq.
        Assert.Contains("CSeq: 6", Ask(stream, "OPTIONS * RTSP/1.0\r\nCSeq: 6\r\n\r\n"));
    }

    [Fact]
    public void OnvifAnswersTheDeviceServiceAndDiscoveryWhileTheStreamRuns()
    {
        SaveSettings(8657, 640, 360);
        var controller = new BackgroundStreamController();
        try
        {
            controller.Start();
            Assert.True(Pump(() => controller.IsRtspReachable(8657)), controller.ReadRecentLog());
            var rtspUrl = $"rtsp://{LocalNetwork.GetBestLocalIPv4Address()}:8657/live";

            Assert.Contains($"<tt:Uri>{rtspUrl}</tt:Uri>", Soap("/onvif/device_service", "GetStreamUri"));
            Assert.Contains("<tt:Width>640</tt:Width><tt:Height>360</tt:Height>", Soap("/onvif/device_service", "GetProfiles"));
            // An operation the service does not handle gets an HTTP 500, and an unknown path gets
            // a 404.
            Assert.Contains("HTTP/1.1 500", Soap("/onvif/device_service", "SetHostname"));
            Assert.Contains("HTTP/1.1 404", Soap("/other", "GetStreamUri"));

            // An ephemeral loopback port with a 5 s receive timeout, so a missing reply fails the
            // test instead of hanging.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 5000 } };
            var probe = Encoding.UTF8.GetBytes("<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
                "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"><e:Header><w:MessageID>uuid:probe-1</w:MessageID></e:Header>" +
                "<e:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></e:Body></e:Envelope>");
            udp.Send(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, OnvifServer.DiscoveryPort));
            var sender = new IPEndPoint(IPAddress.Any, 0);
            var matches = Encoding.UTF8.GetString(udp.Receive(ref sender));
            // The reply must relate to the probe's MessageID and give the device service on port
            // 8000 at this machine's address.
            Assert.Contains("<wsa:RelatesTo>uuid:probe-1</wsa:RelatesTo>", matches);
            Assert.Contains($"<d:XAddrs>http://{LocalNetwork.GetBestLocalIPv4Address()}:8000/onvif/device_service</d:XAddrs>", matches);
        }
        finally
        {
            controller.Stop();
            File.Delete(AppPaths.StreamSettingsPath);
        }
    }

    private static string Probe(string transport, int port)
    {
        using var ffprobe = Process.Start(new ProcessStartInfo("ffprobe",
            $"-v error -rtsp_transport {transport} -select_streams v -show_entries stream=codec_name,width,height -of csv=p=0 rtsp://127.0.0.1:{port}/live")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = ffprobe.StandardOutput.ReadToEnd().Trim();
        Assert.True(ffprobe.WaitForExit(30000));
        return output;
    }

    /// <summary>
    /// Sleeps 200 ms and then reads once, up to 4096 bytes, expecting the whole reply to have
    /// arrived by then.
    /// </summary>
    private static string Ask(NetworkStream stream, string request)
    {
        var bytes = Encoding.UTF8.GetBytes(request);
        stream.Write(bytes, 0, bytes.Length);
        Thread.Sleep(200);
        var buffer = new byte[4096];
        return Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
    }

    private static string Soap(string path, string operation)
    {
        using var client = new TcpClient("127.0.0.1", OnvifServer.HttpPort);
        var body = $"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><{operation} xmlns=\"http://www.onvif.org/ver10/media/wsdl\"/></s:Body></s:Envelope>";
        // Content-Length counts UTF-8 bytes rather than characters, matching the body that
        // follows.
        var request = Encoding.UTF8.GetBytes($"POST {path} HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}");
        client.GetStream().Write(request, 0, request.Length);
        // ReadToEnd returns only when the server closes the connection, so each call sends one
        // request on a fresh connection.
        return new StreamReader(client.GetStream()).ReadToEnd();
    }
}
