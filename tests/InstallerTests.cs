using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using Xunit;

namespace POSGatewayService.Tests
{
    /// <summary>
    /// What ProjectInstaller hands on to the control manager, which is not on these machines.
    /// </summary>
    public class InstallerTests
    {
        [Fact]
        public void InstallerAppendsTheSourceAndLogNamesToTheImagePath()
        {
            // Mono's InstallContext leaves the command line unparsed, so the parameter is set as the
            // install tool would set it; the tool calls OnBeforeInstall from Install, which Mono's leaves empty.
            var installer = new ProjectInstaller { Context = new InstallContext() };
            installer.Context.Parameters["assemblypath"] = "/opt/pos/POSGatewayService.exe";
            typeof(ProjectInstaller).GetMethod("OnBeforeInstall", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(installer, new object[] { new Hashtable() });

            // POSGatewayService(args) takes the two quoted names as its event source and log name.
            Assert.Equal("\"/opt/pos/POSGatewayService.exe\" \"Ixvabex POS Gateway Service\" \"Ixvabex POS Gateway Service Log\"",
                installer.Context.Parameters["assemblypath"]);
        }
    }
}
