/*
 * Runs the plug-in against a PMCServer on loopback that serves one XBot from a temporary file,
 * with the PMC and one M3-06 XBOT component loaded before each test. Tests drive the plug-in
 * through Host.Run and check three results: the console text that HostTest captures, the name of
 * the PMC component's first property (used as the button label), and the state of the process-wide
 * PMCLIB connection. Where the plug-in's own thread must act, tests wait with SpinWait for up to
 * five seconds.
 */
using System.IO;
using System.Linq;
using System.Threading;
using PMC;
using PMCLIB;
using VisualComponents.Create3D;
using Xunit;

namespace VCtoPMCplugin.Tests
{
    /// <summary>
    /// Connecting to the PMC stand-in, mirroring its XBots, and every end of a connection
    /// </summary>
    public class PlanarMotorPluginTests : HostTest
    {
        private readonly string xbotsFile = Path.GetTempFileName();
        private readonly PMCServer pmc;
        private readonly SimComponent pmcComponent;

        public PlanarMotorPluginTests()
        {
            // One XBot: ID 2 at (0.25, 0.125, 0.001) m, Rx 0.5 rad, Ry 0, Rz π/2 rad, part type 4;
            // the mirror test expects these back in mm and degrees.
            File.WriteAllText(xbotsFile, "2 0.25 0.125 0.001 0.5 0 1.5707963267948966 4\n");
            pmc = new PMCServer(xbotsFile);
            pmc.Start();
            Load("PMC");
            Load("M3-06 XBOT");
            pmcComponent = (SimComponent)Find("PMC");
        }

        private string Button => pmcComponent.Properties[0].Name;

        /// <summary>
        /// SystemCommands keeps its connection in a static field, so a fresh instance reports the
        /// plug-in's connection.
        /// </summary>
        private static TriState Connection => new SystemCommands().CheckTCPConnection();

        private void Connect()
        {
            Host.Run("execute ConnectToPMC_command 127.0.0.1 PMC");
        }

        public override void Dispose()
        {
            base.Dispose();
            // Host.Exit in base.Dispose runs first so the plug-in ends its connection; stopping
            // the server then frees port 1977 for the next test's server.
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

        [Fact]
        public void ConnectRenamesTheButton()
        {
            Connect();

            Assert.Contains("Info: Connected to PMC at 127.0.0.1 through component: PMC", Text);
            Assert.Equal("Disconnect from PMC", Button);
        }

        [Fact]
        public void MirrorsTheXBotsOfThePMCWhileTheSimulationRuns()
        {
            Load("M3-06 XBOT");
            Host.Run("set \"M3-06 XBOT\" XBotID 2");
            // Loading the same file twice gave this name its #2; the PMC serves no XBot 1, so this
            // mover is expected to be hidden.
            Host.Run("set \"M3-06 XBOT #2\" XBotID 1");
            Connect();
            Host.Run("start");
            ISimComponent mover = Find("M3-06 XBOT");

            // Mirroring happens on the plug-in's thread once the simulation runs; part type 4
            // arriving shows that XBot 2 was copied.
            Assert.True(SpinWait.SpinUntil(() => Equals(mover.GetProperty("PartType").Value, 4), 5000));

            Assert.Equal(new object[] { 250.0, 125.0, 1.0 }, new[] { "X", "Y", "Z" }.Select(p => mover.GetProperty(p).Value));
            // 0.5 rad * 180 / π = 28.6479 degrees.
            Assert.Equal(28.6479, (double)mover.GetProperty("RX").Value, 4);
            Assert.Equal(90.0, (double)mover.GetProperty("RZ").Value, 9);
            Assert.False(Find("M3-06 XBOT #2").IsVisible);
        }

        [Theory]
        [InlineData("execute ConnectToPMC_command Disconnect PMC")]
        [InlineData("save")]
        [InlineData("delete \"M3-06 XBOT\"")]
        [InlineData("delete PMC")]
        public void EndingTheConnectionTurnsTheButtonBack(string command)
        {
            Connect();

            Host.Run(command);

            Assert.Contains("Warning: Ended connection to PMC at 127.0.0.1", Text);
            Assert.Equal("Connect to PMC", Button);
            Assert.Equal(TriState.False, Connection);
        }

        [Fact]
        public void PMCGoingAwayTurnsTheButtonBack()
        {
            Connect();

            pmc.Stop();

            // Stop closes the open socket and the plug-in notices on its own thread, hence the
            // wait.
            Assert.True(SpinWait.SpinUntil(() => Button == "Connect to PMC", 5000));
            Assert.Contains("Warning: PMC at 127.0.0.1 disconnected. Please connect again.", Text);
        }

        [Fact]
        public void ConnectingAgainWarnsAndKeepsTheFirstConnection()
        {
            Connect();

            Connect();

            Assert.Contains("Warning: PMC is already connected at 127.0.0.1 through component: PMC", Text);
            Assert.Contains("Warning: Please end current connection before continuing", Text);
            Assert.Equal(TriState.True, Connection);
        }

        [Fact]
        public void AnAddressWithoutPMCIsAnError()
        {
            // With the listener stopped, the connect attempt on port 1977 fails.
            pmc.Stop();

            Connect();

            Assert.Contains("Error: Failed to connect to PMC at 127.0.0.1", Text);
            Assert.Equal("Connect to PMC", Button);
        }
    }
}
