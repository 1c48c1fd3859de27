using System;
using System.Configuration.Install;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Owin.Hosting;
using PelviVan.Base;
using PelviVan.Threads;

namespace PelviVan
{
    public class Program
    {
        public static void Main(string[] args)
        {
            //필요 TLS버전 지정
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            //Debug = true for development mode
            if (!Common.Debug) {
                // if running in a terminal, install or uninstall the service
                if (Environment.UserInteractive) {
                    ServiceController controller = new ServiceController("DaldaTorService");

                    try {
                        // Reading Status throws InvalidOperationException when the service is not
                        // installed, so "-u" only acts on an installed service and "-i" only on a
                        // missing one.
                        var serviceStatus = controller.Status;

                        if (args.Length > 0 && args[0] == "-u")
                        {
                            ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location});

                            Console.WriteLine("The PelviVan service has been marked for uninstall. Please reboot to complete.");
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        if (args.Length > 0 && args[0] == "-i")
                        {
                            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location});

                            Console.WriteLine("The PelviVan service has been installed.");
                        }
                    }

                    // An interactive run only installs or uninstalls and never starts the service.
                    return;
                }
                
                // Non-interactive runs are launched by the Service Control Manager.
                ServiceBase[] ServicesToRun = new ServiceBase[] { new DaldatorService(args) };
                ServiceBase.Run(ServicesToRun);
            }
            else {
                new UiThread().Start();
                new CoreSyncThread().Start();

                new CoreAdWebsocketMonitorThread().Start();

                // Blocks the main thread so the started threads keep running until a key is
                // pressed.
                Console.ReadKey();
            }
        }
    }
}
