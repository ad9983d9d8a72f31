/*
 * Entry point that passes one POSGatewayService, built from the command-line arguments, to
 * ServiceBase.Run, which blocks while the service runs.
 */
using System.ServiceProcess;

namespace POSGatewayService
{
    static class Program
    {
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new POSGatewayService(args)
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
