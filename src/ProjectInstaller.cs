/*
 * Installer picked up by install tools through RunInstaller(true). The constructor runs the
 * designer InitializeComponent, which registers the service to start automatically under
 * LocalSystem. OnBeforeInstall appends the event source and log names to the service's command
 * line.
 */
using System.Configuration.Install;
using System.ComponentModel;

namespace POSGatewayService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        #region ctor
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }

}
