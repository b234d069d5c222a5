using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Server.Shell
{
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public WebHostService(WebHostController webHostController)
        {
            _webHostController = webHostController;
            ServiceName = WindowsServiceHelper.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            // OnStart runs the host on a worker task so the service control manager gets a prompt
            // return; a failure there is only logged, never rethrown.
            Task.Run(() =>
            {
                try
                {
                    _webHostController.Start(_cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            });
        }

        protected override void OnStop()
        {
            try
            {
                // Cancel first so a Start still running on the worker task sees the token before
                // Stop tears the host down.
                _cancellationTokenSource.Cancel();
                _webHostController.Stop("Windows service stop command received");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Logging errors are swallowed so a broken log cannot crash the service from OnStart's
        /// task or OnStop.
        /// </summary>
        void LogError(Exception ex)
        {
            try
            {
                ApplicationLog.WriteError(ex);
            }
            catch (Exception)
            {
            }
        }
    }
}
