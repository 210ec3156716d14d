/*
 * Checks SetConfig_command, which reads a PMC XML configuration and replaces the layout's
 * components with Flyways and XBots built from component files. Each test writes the XML to one
 * temp file, runs the command through Host.Run, and checks the console messages and the placed
 * components' names, positions in mm and properties. Variants are string replacements in Config,
 * so each test changes one element of the same base configuration.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VisualComponents.Create3D;
using Xunit;

namespace VCtoPMCplugin.Tests
{
    /// <summary>
    /// SetConfig_command loads a PMC configuration into the layout
    /// </summary>
    public class SetConfigTests : HostTest
    {
        /// <summary>
        /// Origin (0.5, 0.25) m; XBot 1 of type 0 at (0.125, 0.5) m and XBot 2 of type 3 at (0.25,
        /// 0.75) m; Flyway 1 at column 0, row 0 and Flyway 2 at column 1, row 2.
        /// </summary>
        private const string Config = "<planarmotorconfiguration><sys><uOrigin><x>0.5</x><y>0.25</y><rotation>1</rotation></uOrigin></sys>"
            + "<mm><max_mover>2</max_mover><mover_type><value>0</value><value>3</value></mover_type>"
            + "<x><value>0.125</value><value>0.25</value></x><y><value>0.5</value><value>0.75</value></y></mm>"
            + "<flw><layout><flwCount>2</flwCount><col><value>0</value><value>1</value></col><row><value>0</value><value>2</value></row></layout></flw>"
            + "</planarmotorconfiguration>";

        private readonly string config = Path.GetTempFileName();

        // A folder of its own with only the named component files
        private static string Folder(params string[] names)
        {
            // A random name under the temp folder, so the plug-in finds only the files copied in.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            foreach (string name in names)
            {
                File.Copy(Path.Combine(Components, name + ".vcmx"), Path.Combine(folder, name + ".vcmx"));
            }
            return folder;
        }

        private void SetConfig(string xml, string folder = null)
        {
            File.WriteAllText(config, xml);
            Host.Run("execute SetConfig_command " + config + " \"" + (folder ?? Components) + "\\PMC.vcmx\"");
        }

        [Fact]
        public void LoadsTheFlywaysAndXBotsOfTheConfiguration()
        {
            Load("S3-AN FLYWAY");
            Load("M3-10 XBOT");
            var old = Host.App.ActiveWorld.Components.ToList();

            SetConfig(Config);

            Assert.Contains("Info: Loaded 2 Flyways and 2 XBots.", Text);
            // GetProperty throws on a deleted component, so every component present before the
            // load is expected to be removed.
            Assert.All(old, c => Assert.Throws<InvalidWrapperException>(() => c.GetProperty("X")));
            // Column 1, row 2 at 240 mm per step gives (240, 480).
            Assert.Equal(new Vector3(240, 480, 0), Find("S3-AS FLYWAY #2").TransformationInWorld.P);
            ISimComponent wide = Find("M3-08 XBOT");
            Assert.Equal(new Vector3(500, 250, 66.69), wide.TransformationInWorld.P);
            Assert.Equal(90, wide.TransformationInWorld.AngleZ);
            // The properties hold XBot 2's own place in mm (0.25 m gives 250, 0.75 m gives 750),
            // while its transformation holds the origin.
            Assert.Equal(new object[] { 250.0, 750.0, 90.0 }, new[] { "X", "Y", "RZ" }.Select(p => wide.GetProperty(p).Value));
            Assert.Equal(0.0, Find("M3-06 XBOT").GetProperty("RZ").Value);

            Host.Run("set \"M3-08 XBOT\" X 7");
            // Reset puts back the state the simulation kept, so X is expected to return from 7 to
            // 250.
            Host.Run("reset");
            Assert.Equal(250.0, wide.GetProperty("X").Value);
        }

        [Fact]
        public void AnInvalidConfigurationIsAnErrorAndChangesNothing()
        {
            Load("M3-10 XBOT");

            SetConfig("not XML");
            SetConfig("<other/>");
            SetConfig(Config.Replace("<max_mover>2", "<max_mover>3"));
            SetConfig(Config.Replace("mm>", "mn>"));

            // The four bad files split two and two between the messages; the single XBot loaded
            // before remains, so a failed load deletes nothing.
            Assert.Equal(2, Regex.Matches(Text, "Error: Configuration file is invalid").Count);
            Assert.Equal(2, Regex.Matches(Text, "Error: Unable to parse values from file").Count);
            Assert.NotNull(Assert.Single(Host.App.ActiveWorld.Components).GetProperty("XBotID"));
        }

        [Fact]
        public void XBotsOfUnknownOrMissingTypes()
        {
            string folder = Folder("S3-AS FLYWAY", "S4-AS FLYWAY", "M3-06 XBOT", "M4-09 XBOT");

            // Type 3 becomes 1, which is not recognized; M3-06 is loaded instead, named #2 after
            // XBot 1's.
            SetConfig(Config.Replace("3</value></mover_type>", "1</value></mover_type>"), folder);
            Assert.Contains("Warning: XBot type for XBotID 2 not recognized. Default XBot loaded.", Text);
            Assert.NotNull(Find("M3-06 XBOT #2"));

            // With series 4, XBot 2 is expected to be skipped for lack of its file while the other
            // XBot loads.
            SetConfig(Config.Replace("<sys>", "<sys><series>4</series>"), folder);
            Assert.Contains("Warning: XBot type for XBotID 2 not available. XBot skipped.", Text);
            Assert.Contains("Info: Loaded 2 Flyways and 1 XBots.", Text);

            // The base Config needs M3-08 XBOT, which this folder lacks, so loading is expected to
            // abort with this as the last message.
            SetConfig(Config, folder);
            Assert.EndsWith("Error: Could not locate the XBot file. Loading Aborted.\n", Text);
        }

        [Fact]
        public void FlywaysFallBackToS3AAndTakeTheirGapsOrGridSize()
        {
            string folder = Folder("S3-A FLYWAY", "M3-06 XBOT", "M3-08 XBOT");

            // Only S3-A FLYWAY is in the folder; a grid size of 0.25 m puts column 1, row 2 at
            // (250, 500).
            SetConfig(Config.Replace("<col>", "<gridSize>0.25</gridSize><col>"), folder);
            Assert.Equal(new Vector3(250, 500, 0), Find("S3-A FLYWAY #2").TransformationInWorld.P);

            string gaps = "<gcfg><gap><left>0.5</left><top>0.125</top></gap><gap><left>0.75</left><top>1</top></gap></gcfg>";
            // With gaps, the second gap's left 0.75 m and top 1 m are expected as Flyway 2's
            // place, (750, 1000).
            SetConfig(Config.Replace("</flw>", gaps + "</flw>"), folder);
            Assert.Equal(new Vector3(750, 1000, 0), Find("S3-A FLYWAY #2").TransformationInWorld.P);
        }
    }
}
