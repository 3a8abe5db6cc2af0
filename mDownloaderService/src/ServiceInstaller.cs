/*
 * Installer whose constructor applies the designer setup, registering the service to start
 * automatically under the LocalSystem account.
 */
using System.Configuration;
using System.ComponentModel;
using System.ServiceProcess;

namespace mDownloaderService
{
    //! Create the windows service
    [RunInstaller(true)]
    public partial class ServiceInstaller : System.Configuration.Install.Installer
    {
        public ServiceInstaller()
        {
            InitializeComponent();
        }
    }
}
