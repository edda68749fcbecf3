namespace talriVel.VertecOfficeConnector.ExchangeSync.WindowsService
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.installer = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.NetworkService;

            // 
            // installer
            // 
            this.installer.DelayedAutoStart = true;
            this.installer.Description = "talriVel VertecOfficeConnector Exchange-Sync";
            this.installer.DisplayName = "talriVel VertecOfficeConnector Exchange-Sync";
            this.installer.ServiceName = "talriVel VertecOfficeConnector Exchange-Sync";
            
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.serviceProcessInstaller1,
                this.installer});
        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller installer;
    }
}
