namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName => "TimeTrackingServer";
}
