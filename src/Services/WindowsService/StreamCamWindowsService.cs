/*
 * Runs the stream as a service by delegating to BackgroundStreamController: starting the service
 * launches the headless process, and stopping it ends that process.
 */
using System.ServiceProcess;

namespace StreamCam.Services.WindowsService;

public sealed class StreamCamWindowsService : ServiceBase
{
    private readonly BackgroundStreamController _controller = new();

    public StreamCamWindowsService()
    {
        ServiceName = WindowsServiceManager.ServiceName;
    }

    protected override void OnStart(string[] args) => _controller.Start();

    protected override void OnStop() => _controller.Stop();
}
