using POSGatewayService.Constants;
using System.Collections;

namespace POSGatewayService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = "Ixvabex POS Gateway Service";
            this.serviceInstaller1.ServiceName = "POSGatewayService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            string sourceName = ServiceConstants.SeviceName;
            string logName = "Ixvabex POS Gateway Service Log";

            Context.Parameters["assemblypath"] = "\"" + Context.Parameters["assemblypath"] + "\" "  + "\"" + sourceName + "\" \"" + logName + "\"";
            base.OnBeforeInstall(savedState);
        }


        #endregion

        #region props
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        #endregion
    }
}
