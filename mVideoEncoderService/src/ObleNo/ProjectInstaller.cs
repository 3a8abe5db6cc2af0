using System.Collections.Generic;
using System.ServiceProcess;
using System.Configuration.Install;

namespace ObleNo
{
    /// <summary>
    /// RunInstaller(true) lets installation tools such as InstallUtil find this class and run its
    /// installers.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Runs the service under LocalSystem, so the user name and password stay null.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller processInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        private void processInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // processInstaller
            // 
            this.processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.processInstaller.Password = null;
            this.processInstaller.Username = null;
            this.processInstaller.AfterInstall += new InstallEventHandler(processInstaller_AfterInstall);
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "mVideoEncoderService - captures from the 8 capture boards of the system following " +
                "a given schedule.";
            this.serviceInstaller.DisplayName = "mVideoEncoderService";
            this.serviceInstaller.ServiceName = "mVideoEncoderService";

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { 
                                        this.processInstaller, 
                                        this.serviceInstaller});

        }
        #endregion

    }
}
