/*
 * Runs ConnectorService in the console through RunAsConsole when started interactively, and
 * otherwise hands a new instance to the Windows service control manager.
 */
using System;
using System.ServiceProcess;

namespace NetConnectors
{
    static class Program
    {
        static void Main()
        {
            var service = new ConnectorService();
            if (Environment.UserInteractive)
            {
                service.RunAsConsole(null);
                return;
            }

            var services = new ServiceBase[] { new ConnectorService() };
            ServiceBase.Run(services);
        }
    }
}
