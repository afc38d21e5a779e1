/*
 * Lets install tools, which look for the RunInstaller attribute, register the program as an
 * automatically starting Windows service; the constructor builds the process and service
 * installers that the base class then runs.
 */
using System.Configuration.Install;
using System.ServiceProcess;


namespace OpcService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(
            object sender, InstallEventArgs e)
        {
        }
    }
}
