using System.ServiceProcess;

namespace Server.Shell;

public static class Program
{
    public static void Main(string[] args)
    {
        var controller = new WebHostController(args);

        // A Windows service has no console; the service control manager starts and stops it.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new WebHostService(controller));
            return;
        }

        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            controller.Stop("Ctrl+C pressed");
        };

        controller.Start(CancellationToken.None);
    }
}
