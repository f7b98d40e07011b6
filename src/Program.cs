using System;
using System.ServiceProcess;

namespace DragonSmoothMonitor
{
    internal static class Program
    {
        // --debug runs the service in a console until Enter; otherwise the service host starts it.
        private static void Main(string[] args)
        {
            if (Array.IndexOf(args, "--debug") >= 0)
            {
                var service = new MonitorService();
                service.DebugStart();
                Console.ReadLine();
                service.DebugStop();
            }
            else ServiceBase.Run(new MonitorService());
        }
    }
}
