/*
 * Rebuilds the layout from a planar motor XML configuration: it reads the system origin, the mover
 * list and the flyway layout, and rejects files whose lists disagree in length. Only after all of
 * that passes does it delete every component that has an XBotID or FlywayID property. It then
 * loads flyway and XBot component files from the folder of the given component path and places
 * them. Scripts call Execute with a property collection, which forwards to the two-string
 * overload, where all the work happens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace VCtoPMCplugin
{
    /// <summary>
    /// Action item class definition.
    /// </summary>
    [Export(typeof(IActionItem))]
    public class SetConfig : ActionItem<string, string>
    {
        public SetConfig()
            : base("SetConfig_command")
        {
        }

        /// <summary>
        /// Read config
        /// </summary>
        /// <param name="args">Args[0] is path for xml file to parse: <example>"C:\Configs\test.xml"</example></param>
        public override void Execute(PropertyCollection args)
        {
            // args[0] is the XML path and args[1] is a component file path whose folder is
            // searched for the flyway and XBot files; both are cast straight to string.
            Execute((string)args[0].Value, (string)args[1].Value);
        }


        public override void Execute(string xmlpath, string componentpath)
        {
            var ms = IoC.Get<IMessageService>();
            XElement xmlfile;
            try
            {
                // Every load failure, such as a missing file or malformed XML, ends up in this one
                // catch and gives the same error.
                xmlfile = XElement.Load(xmlpath);
            }
            catch
            {
                ms.AddError("Configuration file is invalid. Please select another file.");
                return;
            }

            // The root element must be named planarmotorconfiguration; LocalName ignores any XML
            // namespace.
            if (xmlfile.Name.LocalName != "planarmotorconfiguration") { ms.AddError("Configuration file is invalid. Please select another file."); return; }

            // Element returns null when a section is missing, so a missing sys, mm or flw makes
            // the reads below throw, and that is reported as a parse error.
            var sys = xmlfile.Element("sys");
            var mm = xmlfile.Element("mm");
            var flw = xmlfile.Element("flw");
            double PMCx, PMCy;
            int rotation, max_mover, flwCount;
            try
            {
                // Convert uses the current culture, so the decimal separator expected in the file
                // follows the machine's settings; the values are in metres.
                PMCx = Convert.ToDouble(sys.Element("uOrigin").Element("x").Value);
                PMCy = Convert.ToDouble(sys.Element("uOrigin").Element("y").Value);
                rotation = Convert.ToInt32(sys.Element("uOrigin").Element("rotation").Value);
                max_mover = Convert.ToInt32(mm.Element("max_mover").Value);
                flwCount = Convert.ToInt32(flw.Element("layout").Element("flwCount").Value);

            }
            catch
            {
                ms.AddError("Unable to parse values from file. Please make sure the configuration is valid.");
                return;
            }

            // Collects every value element under mm whose parent is mover_type, in document order,
            // so list index i belongs to XBotID i + 1; x and y are gathered the same way.
            List<int> mover_type = mm.Descendants("value").Where(element => element.Parent.Name.LocalName == "mover_type").Select(element => Convert.ToInt32(element.Value)).ToList();
            List<double> mover_x = mm.Descendants("value").Where(element => element.Parent.Name.LocalName == "x").Select(element => Convert.ToDouble(element.Value)).ToList();
            List<double> mover_y = mm.Descendants("value").Where(element => element.Parent.Name.LocalName == "y").Select(element => Convert.ToDouble(element.Value)).ToList();
            List<int> layout_col = flw.Descendants("value").Where(element => element.Parent.Name.LocalName == "col").Select(element => Convert.ToInt32(element.Value)).ToList();
            List<int> layout_row = flw.Descendants("value").Where(element => element.Parent.Name.LocalName == "row").Select(element => Convert.ToInt32(element.Value)).ToList();
            // Each mover list must hold exactly max_mover entries and col and row must hold
            // flwCount entries, with zero counts rejected; for example, max_mover 3 with only two
            // x values fails here.
            if (max_mover == 0 || mover_type.Count() != max_mover || mover_type.Count() != mover_x.Count() || mover_type.Count() != mover_y.Count() || flwCount == 0 || layout_col.Count() != flwCount || layout_col.Count() != layout_row.Count())
            {
                ms.AddError("Unable to parse values from file. Please make sure the configuration is valid.");
                return;
            }
            // The series defaults to 3 when the sys section has no series element.
            int PMCseries = 3;
            if (sys.Element("series") != null)
            {
                try
                {
                    PMCseries = Convert.ToInt32(sys.Element("series").Value);
                }
                catch
                {
                    ms.AddError("Unable to parse values from file. Please make sure the configuration is valid.");
                    return;
                }
            }
            // The grid pitch is in mm: series 4 gives 4 * 80 = 320, and an explicit gridSize of
            // 0.24 m becomes 240 after the int cast truncates.
            int gridSize = PMCseries * 80;  //Default gridsize is PMC3: 240, PMC4: 320
            if (flw.Element("layout").Element("gridSize") != null)
            {
                try
                {
                    gridSize = (int)(Convert.ToDouble(flw.Element("layout").Element("gridSize").Value) * 1000);
                }
                catch
                {
                    ms.AddError("Unable to parse values from file. Please make sure the configuration is valid.");
                    return;
                }
            }
            // A zero-filled list gives every flyway type 0, the first entry of the flyway file
            // table.
            List<int> flwType = new List<int>(new int[flwCount]);    // Default to standard flywayX
            if (flw.Element("layout").Element("flwType") != null)
            {
                flwType = flw.Descendants("value").Where(element => element.Parent.Name.LocalName == "flwType").Select(element => Convert.ToInt32(element.Value)).ToList();
                if (flwType.Count != flwCount)
                {
                    ms.AddError("Unable to parse values from file. Please make sure the configuration is valid.");
                    return;
                }
            }

            bool gcfg = false;   // default false
            // Zero-filled lists keep the gap lists the right length even when no gcfg section
            // exists and grid placement is used instead.
            List<double> left_Gap = new List<double>(new double[flwCount]);
            List<double> top_Gap = new List<double>(new double[flwCount]);
            if (flw.Element("gcfg") != null)
            {
                gcfg = true;
                // Within each gap element, the first child node is read as the left gap and the
                // second as the top gap, both in metres.
                left_Gap = flw.Descendants("gap").Select(element => Convert.ToDouble((element.FirstNode as XElement).Value)).ToList();
                top_Gap = flw.Descendants("gap").Select(element => Convert.ToDouble((element.FirstNode.NextNode as XElement).Value)).ToList();
                if (left_Gap.Count != top_Gap.Count || left_Gap.Count != flwCount)
                {
                    ms.AddError("Unable to parse values from file. Please make sure the configuration is valid.");
                    return;
                }
            }
            var app = IoC.Get<IApplication>();
            var sim = app.WorldManager;
            var oldComponents = new List<ISimComponent>();
            // Old components are collected before any are deleted, so deleting does not disturb
            // the queries that find them.
            oldComponents.AddRange(sim.ActiveWorld.Components.Where(c => c.GetProperty("XBotID") != null));
            oldComponents.AddRange(sim.ActiveWorld.Components.Where(c => c.GetProperty("FlywayID") != null));

            foreach (ISimComponent component in oldComponents)    // Delete all old XBot and Flyway components
            {
                sim.ActiveWorld.DeleteComponent(component);
            }

            // A "+" in the path stands for a space; fileName is everything after the last
            // backslash. For example, C:\Comp\My+PMC.vcmx gives C:\Comp\S3-AS FLYWAY.vcmx for a
            // type 0 flyway.
            string path = componentpath.Replace("+", " ");
            string fileName = path.Substring(path.LastIndexOf('\\') + 1);
            string[] flyways;
            string Aflw;   // exception for Aflw that only exists in S3/S4
            if (PMCseries == 4)
            {
                // flwType indexes this table, and types 1 and 2 load the same file.
                flyways = new string[] { "S4-AS FLYWAY.vcmx", "S4-AN FLYWAY.vcmx", "S4-AN FLYWAY.vcmx" };
                Aflw = "S4-A FLYWAY.vcmx";
            }
            else
            {
                flyways = new string[] { "S3-AS FLYWAY.vcmx", "S3-AN FLYWAY.vcmx", "S3-AN FLYWAY.vcmx" };
                Aflw = "S3-A FLYWAY.vcmx";
            }
            int flwNotFound = 0;
            int flwCloneType = -1;
            ISimComponent flwClone = null;
            // flwClone and flwCloneType hold the last loaded flyway, so a run of equal types loads
            // one file and clones the rest; types 0, 0, 1 give load, clone, load.
            for (int i = 0; i < flwCount; i++)
            {
                if (flwType[i] == flwCloneType) // if flyway clone needed and it exists, clone
                {
                    flwClone = flwClone.Clone(CloningMode.CloneStandalone);
                }
                else
                {
                    string flyway = path.Replace(fileName, flyways[flwType[i]]); // Calculates path to component file
                    var flywayfile = new Uri(flyway);
                    var flwComponents = app.LoadLayout(flywayfile); //Layout to load
                    // A type 0 flyway falls back to the A flyway file when the AS file loads
                    // nothing.
                    if (flwComponents.Length == 0 && flwType[i] == 0)  // if S3-AS not good, then go to S3-A
                    {
                        flyway = path.Replace(fileName, Aflw); // Calculates path to component file
                        flywayfile = new Uri(flyway);
                        flwComponents = app.LoadLayout(flywayfile); //Layout to load
                    }
                    if (flwComponents.Length == 0) // if flyway does not exist (not in components folder/wrong path)
                    {
                        // A missing standard flyway on series 3 aborts after the old components
                        // are already deleted, while other misses are skipped and counted.
                        if (flwType[i] == 0 && PMCseries == 3)
                        {
                            ms.AddError("Could not locate the Flyway file. Loading aborted.");
                            return;
                        }
                        ms.AddWarning("Flyway type for FlywayID " + (i + 1) + " not available. Flyway skipped.");
                        flwNotFound++;
                        continue;
                    }
                    flwClone = flwComponents[0];
                    flwCloneType = flwType[i];
                }

                // The changed matrix is assigned back to TransformationInWorld. With grid
                // placement, col 2 and a 240 mm grid give X = 480 mm.
                var trans = flwClone.TransformationInWorld;
                // Check if default grid or specific gv is set
                if (gcfg)
                {
                    trans.SetP(new Vector3(left_Gap[i] * 1000, top_Gap[i] * 1000, 0));       // PMC is in m
                }
                else
                {
                    trans.SetP(new Vector3(layout_col[i] * gridSize, layout_row[i] * gridSize, 0));
                }
                flwClone.TransformationInWorld = trans;
            }

            // XBots is indexed by mover_type, and unknown type slots map to the standard XBot;
            // defHeight is the Z placement in mm.
            string[] XBots;
            string stdXBot;
            double defHeight;   // default height for mover.
            if (PMCseries == 4)
            {
                stdXBot = "M4-09 XBOT.vcmx";
                XBots = new string[] {
                    "M4-09 XBOT.vcmx", stdXBot, "M4-11 XBOT.vcmx","M4-11 XBOT.vcmx", "M4-12 XBOT.vcmx", "M4-12 XBOT.vcmx", "M4-13 XBOT.vcmx",
                    stdXBot, stdXBot, stdXBot, stdXBot, stdXBot, "M4-16 XBOT.vcmx", stdXBot,
                    "M4-18 XBOT.vcmx", stdXBot, "M4-20 XBOT.vcmx","M4-20 XBOT.vcmx", "M4-22 XBOT.vcmx", stdXBot,  "M4-24 XBOT.vcmx", stdXBot, stdXBot };
                defHeight = 78.9;
            }
            else
            {
                stdXBot = "M3-06 XBOT.vcmx";
                XBots = new string[] {
                    "M3-06 XBOT.vcmx", stdXBot, "M3-08 XBOT.vcmx","M3-08 XBOT.vcmx", "M3-09 XBOT.vcmx", "M3-09 XBOT.vcmx", "M3-10 XBOT.vcmx",
                    stdXBot, stdXBot, stdXBot, stdXBot, stdXBot, "M3-12 XBOT.vcmx", stdXBot,
                    "M3-13 XBOT.vcmx", stdXBot, "M3-15 XBOT.vcmx","M3-15 XBOT.vcmx", "M3-17 XBOT.vcmx", stdXBot, "M3-18 XBOT.vcmx", stdXBot, "M3-25 XBOT.vcmx" };
                defHeight = 66.69;
            }
            int XbNotFound = 0;
            int XbCloneType = -1;
            // XbCloneType starts at -1, so the first mover always loads its own file and the
            // initial flyway value is never cloned as an XBot.
            ISimComponent XbClone = flwClone;
            for (int i = 0; i < max_mover; i++)
            {
                if (mover_type[i] == XbCloneType)
                {
                    XbClone = XbClone.Clone(CloningMode.CloneAsFullInstance);
                }
                else
                {
                    string xbot = path.Replace(fileName, XBots[mover_type[i]]); // Calculates path to component file
                    var xBotfile = new Uri(xbot);
                    var xbComponents = app.LoadLayout(xBotfile); //Layout to load

                    if (xbComponents.Length == 0) // if XBot does not exist (not in components folder/wrong path)
                    {
                        // On series 3, any missing XBot file aborts the load; on series 4 the
                        // mover is skipped and counted.
                        if (PMCseries == 3)
                        {
                            ms.AddError("Could not locate the XBot file. Loading Aborted.");
                            return;
                        }
                        ms.AddWarning("XBot type for XBotID " + (i + 1) + " not available. XBot skipped.");
                        XbNotFound++;
                        continue;
                    }
                    XbClone = xbComponents[0];
                    XbCloneType = mover_type[i];
                }

                // Type 0 is the standard XBot itself, so the warning covers only nonzero types
                // that fall back to the default file.
                if ((mover_type[i] != 0) && (XBots[mover_type[i]] == stdXBot))
                {
                    ms.AddWarning("XBot type for XBotID " + (i + 1) + " not recognized. Default XBot loaded.");
                }
                
                // Every XBot gets the same base frame: the PMC origin converted to mm at
                // defHeight, turned by rotation quarter turns, so rotation 1 gives 90 degrees. The
                // mover's own offset then goes into its X and Y properties.
                var Xpos = new Matrix();
                Xpos.SetP(new Vector3(PMCx * 1000, PMCy * 1000, defHeight));  // PMC coords in worldframe given in mm
                Xpos.RotateAroundZ(rotation * 90);  // PMC rotation
                XbClone.TransformationInWorld = Xpos;

                // offset XBot to pmc coords
                XbClone.GetProperty("X").Value = mover_x[i] * 1000;   // mm
                XbClone.GetProperty("Y").Value = mover_y[i] * 1000;
                // Odd mover types are turned 90 degrees about Z.
                if (mover_type[i] % 2 == 1) // rotate wide XBots (pmc3 XBot 3,5,7,..  pmc4: XBot 1,3,5. Rotation = +90deg)
                {
                    XbClone.GetProperty("RZ").Value = 90d;
                }

            } // end of for loop Axbot


            app.Simulation.SaveState();

            // The counts leave out skipped entries; flwCount 4 with one flyway skipped reports 3
            // Flyways.
            ms.AddInfo("Loaded " + (flwCount - flwNotFound) + " Flyways and " + (max_mover - XbNotFound) + " XBots.");

        } // End of main execut
    } // End of class definition
} // End of namespace
