/*
 * Sets up installation of a Windows service: a process installer that runs it under the
 * NetworkService account, and a service installer that names it and starts it automatically.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace MelleRio
{
    [RunInstaller(false)]
    public partial class ServiceInstaller : Installer
    {
        public ServiceInstaller()
        {
            ServiceProcessInstaller spi = new ServiceProcessInstaller();

            spi.Account = ServiceAccount.NetworkService;
            Installers.Add(spi);

            //Service Installer
            System.ServiceProcess.ServiceInstaller serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // The service name and display name both come from Product.INSTANCE_DISPLAYED_NAME, so
            // changing that constant renames the installed service.
            serviceInstaller.ServiceName = Product.INSTANCE_DISPLAYED_NAME;
            serviceInstaller.DisplayName = Product.INSTANCE_DISPLAYED_NAME;
            serviceInstaller.Description = "Microsoft Lync - MelleRio";
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            //Add Installer to the Collection of Installers
            Installers.Add(serviceInstaller);
        }
    }
}
