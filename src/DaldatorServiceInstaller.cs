using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PelviVan
{
    /// <summary>
    /// Found by ManagedInstallerClass.InstallHelper for "-i" and "-u".
    /// </summary>
    [RunInstaller(true)]
    public class DaldatorServiceInstaller : Installer
    {
        public DaldatorServiceInstaller()
        {
            // Runs as LocalSystem and starts at boot; the name matches
            // DaldatorService.ServiceName.
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = "DaldaTorService",
                StartType = ServiceStartMode.Automatic
            });
        }
    }
}
