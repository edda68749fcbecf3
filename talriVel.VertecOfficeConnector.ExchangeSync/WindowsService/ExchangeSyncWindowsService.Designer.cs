namespace talriVel.VertecOfficeConnector.ExchangeSync.WindowsService
{
    partial class ExchangeSyncWindowsService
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = GlobalConstants.WindowsServiceName;
        }
    }
}
