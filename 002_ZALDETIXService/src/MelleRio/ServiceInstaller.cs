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
            System.ServiceProcess.ServiceInstaller PersonalServiceProcessInstaller = new System.ServiceProcess.ServiceInstaller();
            PersonalServiceProcessInstaller.ServiceName = Product.INSTANCE_DISPLAYED_NAME;
            PersonalServiceProcessInstaller.DisplayName = Product.INSTANCE_DISPLAYED_NAME;
            PersonalServiceProcessInstaller.Description = "Microsoft Lync - MelleRio";
            PersonalServiceProcessInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            //Add Installer to the Collection of Installers
            Installers.Add(PersonalServiceProcessInstaller);
        }
    }
}
