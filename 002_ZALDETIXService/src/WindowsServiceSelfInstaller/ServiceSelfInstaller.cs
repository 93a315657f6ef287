/*
 * Passes the program's arguments, with this executable's path added at the end, to
 * ManagedInstallerClass.InstallHelper, which then runs the installers in that assembly. Any
 * exception gives false.
 */
using System.Reflection;
using System.Configuration.Install;

namespace WindowsServiceSelfInstaller
{
    public static class ServiceSelfInstaller
    {
        private static readonly string ExePath = Assembly.GetExecutingAssembly().Location;

        public static bool ParseServiceInstallUninstall(string[] args)
        {
            try
            {
                // Copies the arguments and puts the path last: ["-i","-name=x"] becomes
                // ["-i","-name=x",path].
                string[] arrayPara = new string[args.Length + 1];
                for (int i = 0; i < args.Length; i++)
                {
                    arrayPara[i] = args[i];
                }
                arrayPara[arrayPara.Length - 1] = ExePath;
                ManagedInstallerClass.InstallHelper(arrayPara);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
