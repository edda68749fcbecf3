/*
 * RunInstaller(true) lets install tools run it; the designer part installs a delayed-auto-start
 * service under NetworkService.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace talriVel.VertecOfficeConnector.ExchangeSync.WindowsService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
