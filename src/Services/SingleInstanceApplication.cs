using System.Net;
using System.Net.Sockets;

namespace StreamCam.Services;

/// <summary>
/// The running instance holds a loopback TCP port; a later start connects to it, which brings the
/// first window forward. Named mutexes do not cross processes under Mono, a port does everywhere.
/// </summary>
public static class SingleInstanceApplication
{
    private const int InstancePort = 48554;

    public static bool TryActivateExisting() => LocalNetwork.IsLoopbackPortOpen(InstancePort);

    /// <summary>
    /// Null when another process already holds the instance port.
    /// </summary>
    public static Token? TryAcquire()
    {
        var listener = new TcpListener(IPAddress.Loopback, InstancePort);
        try
        {
            listener.Start();
        }
        catch (SocketException)
        {
            return null;
        }

        return new Token(listener);
    }

    public sealed class Token : IDisposable
    {
        private readonly TcpListener _listener;

        internal Token(TcpListener listener)
        {
            _listener = listener;
            new Thread(AcceptActivations) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Stop();

        private void AcceptActivations()
        {
            try
            {
                while (true)
                {
                    _listener.AcceptTcpClient().Close();
                    var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    form?.BeginInvoke(new Action(() =>
                    {
                        if (form.WindowState == FormWindowState.Minimized)
                        {
                            form.WindowState = FormWindowState.Normal;
                        }

                        form.Activate();
                    }));
                }
            }
            catch (SocketException)
            {
                // The listener was stopped when the instance ended.
            }
            catch (ObjectDisposedException)
            {
                // Same, as reported by some runtimes.
            }
        }
    }
}
