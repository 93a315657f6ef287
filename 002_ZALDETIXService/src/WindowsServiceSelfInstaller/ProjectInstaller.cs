/*
 * Installer that the install helper runs for this assembly because of the RunInstaller attribute.
 * It registers the executable as an automatically starting service under LocalSystem with a fixed
 * default service name and display name. Before install and uninstall it reads the "name" and
 * "displayname" context parameters to replace those defaults.
 */
using System.Collections;
using System.ServiceProcess;
using System.ComponentModel;

namespace WindowsServiceSelfInstaller
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller _serviceProcessInstaller1;
        private ServiceInstaller _serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            _serviceProcessInstaller1 = new ServiceProcessInstaller();
            _serviceInstaller1 = new ServiceInstaller();

            _serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            _serviceProcessInstaller1.Username = null;
            _serviceProcessInstaller1.Password = null;

            _serviceInstaller1.StartType = ServiceStartMode.Automatic;
            _serviceInstaller1.ServiceName = "ZALDETIXService";
            _serviceInstaller1.DisplayName = "Belverex Mobile Unified Communications Service";
            _serviceInstaller1.Description = "Belverex Mobile Unified Communications (ZALDETIXService)";

            Installers.AddRange(new System.Configuration.Install.Installer[] { 
                _serviceProcessInstaller1, 
                _serviceInstaller1
            }
            );
        }

        /// <summary>
        /// Context.Parameters returns null for a missing key, so ToString throws and the catch
        /// turns it into an empty string; callers can Trim the result without a null check.
        /// </summary>
        public string GetContextParameter(string key)
        {
            string sValue = "";
            try
            {
                sValue = Context.Parameters[key].ToString();
            }
            catch
            {
                sValue = "";
            }
            return sValue;
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);

            // "name" sets both the service name and the display name, and "displayname" then
            // replaces only the display name: "-name=svc2 -displayname=Second" installs svc2 shown
            // as Second.
            string parameter = GetContextParameter("name").Trim();
            if (parameter != string.Empty)
            {
                _serviceInstaller1.ServiceName = parameter;
                _serviceInstaller1.DisplayName = parameter;
            }
            string displayName = GetContextParameter("displayname").Trim();
            if (displayName != string.Empty)
            {
                _serviceInstaller1.DisplayName = displayName;
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            // Uninstall has to use the same name that was given at install; without "-name" the
            // default service name is removed.
            string parameter = GetContextParameter("name").Trim();
            if (parameter != string.Empty)
            {
                _serviceInstaller1.ServiceName = parameter;
            }
        }
    }
}
