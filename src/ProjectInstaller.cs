using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ralteNex
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Installs the service under the LocalSystem account with the service name "ralteNex".
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Empty handlers wired by the designer; nothing runs after install.
        /// </summary>
        private void ralteNexInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void ralteNexProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
