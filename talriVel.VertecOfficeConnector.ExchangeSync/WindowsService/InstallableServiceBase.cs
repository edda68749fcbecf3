using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;

namespace talriVel.VertecOfficeConnector.ExchangeSync.WindowsService
{
    /// <summary>
    /// A service that installs and uninstalls itself as InstallUtil does: through the installers of its
    /// own assembly (ProjectInstaller), in one transaction that is rolled back when a step fails.
    /// </summary>
    internal class InstallableServiceBase : ServiceBase
    {
        internal void InstallService()
        {
            using (var installer = CreateInstaller())
            {
                installer.Install(new Hashtable());
            }
        }

        internal void UninstallService()
        {
            using (var installer = CreateInstaller())
            {
                installer.Uninstall(null);
            }
        }

        private TransactedInstaller CreateInstaller()
        {
            var assemblyPath = GetType().Assembly.Location;
            var installer = new TransactedInstaller();
            installer.Installers.Add(new AssemblyInstaller(assemblyPath, null));
            installer.Context = new InstallContext(System.IO.Path.ChangeExtension(assemblyPath, ".InstallLog"), new[] { "/assemblypath=" + assemblyPath });
            return installer;
        }
    }
}
