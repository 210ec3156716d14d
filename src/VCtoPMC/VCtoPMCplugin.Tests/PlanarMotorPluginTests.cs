using System.IO;
using System.Linq;
using PMC;
using PMCLIB;
using VisualComponents.Create3D;
using Xunit;

namespace VCtoPMCplugin.Tests
{
    /// <summary>
    /// Job 1: the plug-in loaded and unloaded, with a connection to the PMC stand-in
    /// </summary>
    public class PlanarMotorPluginTests : HostTest
    {
        private readonly string xbotsFile = Path.GetTempFileName();
        private readonly PMCServer pmc;

        public PlanarMotorPluginTests()
        {
            File.WriteAllText(xbotsFile, "2 0.25 0.125 0.001 0.5 0 1.5707963267948966 4\n");
            pmc = new PMCServer(xbotsFile);
            pmc.Start();
            Load("PMC");
        }

        private static TriState Connection => new SystemCommands().CheckTCPConnection();

        public override void Dispose()
        {
            base.Dispose();
            pmc.Stop();
        }

        [Fact]
        public void ExitEndsTheConnectionOfThePluginComposedByMef()
        {
            var args = new PropertyCollection { new Property { Value = "127.0.0.1" }, new Property { Value = "PMC" } };
            Host.ActionItems.Single(item => item.Id == "ConnectToPMC_command").Execute(args);
            Assert.Equal(TriState.True, Connection);

            Host.Exit();

            Assert.Contains("Warning: Ended connection to PMC at 127.0.0.1", Text);
            Assert.Equal(TriState.False, Connection);
        }
    }
}
