// Stand-in for Visual Components' own part (the host program, not to be had): composes the plug-in with MEF from
// VCtoPMCplugin.dll in its own folder, serves IoC, and runs typed commands on the layout, one a line.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace Host
{
    /// <summary>
    /// Loads the plug-in and runs the commands: load, set, execute, start, stop, reset, save, delete, show, exit
    /// </summary>
    public class Host
    {
        /// <summary>
        /// The application with the layout
        /// </summary>
        public readonly Application App = new Application();

        /// <summary>
        /// The plug-ins, from MEF
        /// </summary>
        [ImportMany]
        public IEnumerable<IPlugin> Plugins;

        /// <summary>
        /// The action items, from MEF
        /// </summary>
        [ImportMany]
        public IEnumerable<IActionItem> ActionItems;

        /// <summary>
        /// Composes the plug-in, serves IoC and initializes each plug-in
        /// </summary>
        public Host()
        {
            // The plug-in is looked up beside this assembly, not in the working directory, so the
            // host runs the same from any folder.
            string file = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "VCtoPMCplugin.dll");
            // ComposeParts fills Plugins and ActionItems; both are needed by the loop below and by
            // Run.
            new CompositionContainer(new AssemblyCatalog(file)).ComposeParts(this);
            var services = new Dictionary<Type, object> { { typeof(IApplication), App }, { typeof(IMessageService), new MessageService() } };
            // IoC is served before any Initialize, so a plug-in may ask for its services from then
            // on; the key is ignored, and a type not in the dictionary throws
            // KeyNotFoundException.
            IoC.GetInstance = (type, key) => services[type];
            foreach (IPlugin plugin in Plugins)
            {
                plugin.Initialize();
            }
        }

        /// <summary>
        /// Runs one command; false on exit
        /// </summary>
        public bool Run(string line)
        {
            // Splits on spaces but keeps a quoted run whole and drops its quotes: set "M3-06 XBOT"
            // X 7 gives set, M3-06 XBOT, X and 7.
            string[] words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
            ISimWorld world = App.ActiveWorld;
            try
            {
                // An empty line has no words, so this is null and goes to the default case.
                switch (words.FirstOrDefault())
                {
                    case "load":
                        // Uri needs an absolute path; a relative one is taken from the current
                        // directory.
                        App.LoadLayout(new Uri(Path.GetFullPath(words[1])));
                        break;
                    case "set":
                        IProperty property = world.FindComponent(words[1]).GetProperty(words[2]);
                        // The text takes the type of the current value, read with the invariant
                        // culture, so 0.5 is a double on any machine; a null value throws and is
                        // reported below.
                        property.Value = Convert.ChangeType(words[3], property.Value.GetType(), CultureInfo.InvariantCulture);
                        break;
                    case "execute":
                        var args = new PropertyCollection();
                        // Every word after the id becomes one argument, a Property with only its
                        // Value set.
                        args.AddRange(words.Skip(2).Select(word => new Property { Value = word }));
                        // First throws when no action item has that id; that is caught below.
                        ActionItems.First(item => item.Id == words[1]).Execute(args);
                        break;
                    case "start":
                    case "stop":
                        App.Simulation.IsRunning = words[0] == "start";
                        break;
                    case "reset":
                        App.Simulation.Reset();
                        break;
                    case "save":
                        App.SaveLayout();
                        break;
                    case "delete":
                        world.DeleteComponent(world.FindComponent(words[1]));
                        break;
                    case "show":
                        foreach (SimComponent c in world.Components)
                        {
                            Matrix m = c.TransformationInWorld;
                            string properties = string.Join(", ", c.Properties.Select(p => p.Name + " = " + p.Value));
                            Console.WriteLine($"{c.Name}: visible {c.IsVisible}, at ({m.P.X}, {m.P.Y}, {m.P.Z}) turned {m.AngleZ}; {properties}");
                        }
                        break;
                    case "exit":
                        return false;
                    default:
                        Console.WriteLine("Unknown command: " + line);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failing command, a missing word included, is printed and the loop goes on.
                Console.WriteLine("Failed: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Calls Exit on each plug-in
        /// </summary>
        public void Exit()
        {
            foreach (IPlugin plugin in Plugins)
            {
                plugin.Exit();
            }
        }

        /// <summary>
        /// Reads commands from standard input until exit or its end
        /// </summary>
        public static void Main()
        {
            var host = new Host();
            string line;
            // Stops on exit or at the end of input; Exit is called in both cases.
            while ((line = Console.ReadLine()) != null && host.Run(line))
            {
            }
            host.Exit();
        }
    }
}
