using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Windows;
using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace VCtoPMCplugin
{
    /// <summary>
    /// Plugin entry point class for connecting the layout to a PMC
    /// </summary>
    [Export(typeof(IActionItem))]
    [Export(typeof(IPlugin))]
    public class PlanarMotorPlugin : ActionItem<string, string>, IPlugin
    {
        /// <summary>
        /// The worker that mirrors PMC mover data onto the layout; null when no connection is
        /// running or after it has been aborted.
        /// </summary>
        private Thread TCP_thread = null;
        /// <summary>
        /// currentIP and currentPMC are non-null only while a connection made through Execute is
        /// live. Both are cleared on any disconnect.
        /// </summary>
        private string currentIP = null;
        private string currentPMC = null;

        private IMessageService ms;
        private IApplication app;
        private ISimWorldManager sim;

        private PMCLIB.SystemCommands sys = new PMCLIB.SystemCommands();


        /// <summary>
        /// Plugin entry point, called when plugin is unloaded
        /// </summary>
        void IPlugin.Exit()
        {
            TerminateConnectionToPMC();
        }

        /// <summary>
        /// Plugin entry point, called when plugin is loaded
        /// </summary>
        void IPlugin.Initialize()
        {
            // The message service must be set before any connect or disconnect path runs, because
            // every path logs through it.
            ms = IoC.Get<IMessageService>();
            app = IoC.Get<IApplication>();
            sim = app.WorldManager;
            // Only the world that is active at load time is watched for removals.
            sim.ActiveWorld.ComponentRemoving += DisconnectPMCwhenComponentRemoved;
            app.LayoutSaving += RenamePMCButtonwhenSaving;
        }

        /// <summary>
        /// Gets executed when the layout is saved, renaming the button for connecting to the PMC
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">LayoutSavingEventsArgs e</param>
        void RenamePMCButtonwhenSaving(object sender, LayoutSavingEventArgs e)
        {
            ISimComponent PMC = sim.ActiveWorld.FindComponent(currentPMC);
            if (PMC != null)
            {
                // The connection is ended before the button is relabelled, so a saved layout
                // always shows the "Connect to PMC" label.
                TerminateConnectionToPMC();
                PMC.GetProperty("Disconnect from PMC").Name = "Connect to PMC";
            }
        }

        /// <summary>
        /// Disconnects the PMC if component is removed
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">ComponentRemovingEventArgs e</param>
        void DisconnectPMCwhenComponentRemoved(object sender, ComponentRemovingEventArgs e)
        {
            ISimComponent PMC = sim.ActiveWorld.FindComponent(currentPMC);
            // Removing any XBot (any component with an XBotID property) or the PMC component
            // itself ends the connection. The worker's mover list is captured once and would
            // otherwise go stale.
            if (PMC != null && (e.Component.GetProperty("XBotID") != null || e.Component == PMC))
            {
                TerminateConnectionToPMC();
                PMC.GetProperty("Disconnect from PMC").Name = "Connect to PMC";
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="PlanarMotorPlugin"/> class.
        /// </summary>
        public PlanarMotorPlugin()
            : base("ConnectToPMC_command")
        {
        }

        /// <summary>
        /// Connect to specific PMC using its IP-address, to disconnect from PMC have argument "Disconnect"
        /// </summary>
        /// <param name="ipaddr">ip-address for the PMC to connect to</param>
        /// <param name="PMCName">Name of the component in the world</param>
        public override void Execute(string ipaddr, string PMCName)
        {
            // The keyword "Disconnect" in place of an address switches to disconnect mode. PMCName
            // then only names the component whose button is relabelled.
            if (ipaddr == "Disconnect")
            {
                TerminateConnectionToPMC();
                ISimComponent PMC = sim.ActiveWorld.FindComponent(PMCName);
                PMC.GetProperty("Disconnect from PMC").Name = "Connect to PMC";
                return;
            }
            // Only one connection is allowed at a time, because all calls share the single
            // SystemCommands instance.
            if(sys.CheckTCPConnection() == PMCLIB.TriState.True)
            {
                ms.AddWarning("PMC is already connected at " + currentIP + " through component: " + currentPMC);
                ms.AddWarning("Please end current connection before continuing");
                return;
            }
            bool success = sys.ConnectToSpecificPMC(ipaddr);
            if(success)
            {
                ms.AddInfo("Connected to PMC at " + ipaddr + " through component: " + PMCName);
                ISimComponent PMC = sim.ActiveWorld.FindComponent(PMCName);
                // The property name is both the button label and the connection state. The
                // disconnect paths look it up by this exact string.
                PMC.GetProperty("Connect to PMC").Name = "Disconnect from PMC";
                // The state is set before the worker starts, because the worker's drop check
                // relies on currentIP being non-null.
                currentIP = ipaddr;
                currentPMC = PMCName;
                TCP_thread = new Thread(SendAndReceive);
                TCP_thread.Start();
            }
            else
            {
                ms.AddError("Failed to connect to PMC at " + ipaddr);  
            }
        }

        /// <summary>
        /// Connect to specific PMC using its IP-address, to disconnect from PMC have argument "Disconnect" (Called from VC script)
        /// </summary>
        /// <param name="args">Args[0] is IP-address: <example> IP-address can either be the IP-address or the keyword "Disconnect"</example></param>
        public override void Execute(PropertyCollection args)
        {
            // args[0] is the address or "Disconnect"; args[1] is the component name.
            Execute((string)args[0].Value, (string)args[1].Value);
        }

        /// <summary>
        /// Background thread that sends and receives data to/from the PMC
        /// </summary>
        private void SendAndReceive()
        {
            PMCLIB.XBotCommands xCmd = new PMCLIB.XBotCommands();
            // The slot for an XBot is its ID minus 1, so IDs must be 1..150. An XbotID of 0 marks
            // an empty slot.
            PMCLIB.XBotInfo[] MoverInfoInMoverIdOrder = new PMCLIB.XBotInfo[150];
            PMCLIB.AllXBotInfo allXBotInfo;
            int numXBots = 0;
            List<ISimComponent> movers = new List<ISimComponent>();
            // Movers are collected once when the thread starts. Movers added later are not
            // updated.
            movers.AddRange(sim.ActiveWorld.Components.Where(c => c.GetProperty("XBotID") != null));
            while (true)
            {
                if (app.Simulation.IsRunning)
                {
                    allXBotInfo = xCmd.GetAllXbotInfo();
                    // When the PMC reports a different number of XBots, every slot is reset to
                    // empty. Movers that the PMC no longer reports are then hidden.
                    if (allXBotInfo.AllXbotInfoList.Count() != numXBots)
                    {
                        numXBots = allXBotInfo.AllXbotInfoList.Count();
                        for (int i = 0; i < MoverInfoInMoverIdOrder.Length; i++)
                        {
                            MoverInfoInMoverIdOrder[i].XbotID = 0;
                        }
                    }
                    foreach (PMCLIB.XBotInfo Mover in allXBotInfo.AllXbotInfoList)
                    {
                        int index = Mover.XbotID - 1;
                        MoverInfoInMoverIdOrder[index] = Mover;
                    }
                    
                    // Component properties are written on the UI thread. The worker only reads PMC
                    // data.
                    Caliburn.Micro.Execute.OnUIThread(() =>
                    {
                        foreach (ISimComponent mover in movers)
                        {
                            try
                            {
                                // The XBotID property is 1-based, the same as the PMC IDs.
                                int index = (int)mover.GetProperty("XBotID").Value - 1;
                                if (MoverInfoInMoverIdOrder[index].XbotID == 0)
                                {
                                    mover.IsVisible = false;
                                }
                                else
                                {
                                    mover.IsVisible = true;
                                }
                                // Positions are converted from metres to millimetres, e.g. 0.12 m
                                // becomes 120 mm.
                                mover.GetProperty("X").Value = MoverInfoInMoverIdOrder[index].XPos * 1000;      // PMC is in m
                                mover.GetProperty("Y").Value = MoverInfoInMoverIdOrder[index].YPos * 1000;     // VC is in mm
                                mover.GetProperty("Z").Value = MoverInfoInMoverIdOrder[index].ZPos * 1000;
                                // Rotations are converted from radians to degrees, e.g. π/2
                                // becomes 90.
                                mover.GetProperty("RX").Value = MathHelper.ToDegrees(MoverInfoInMoverIdOrder[index].RxPos);       // PMC is in rad
                                mover.GetProperty("RY").Value = MathHelper.ToDegrees(MoverInfoInMoverIdOrder[index].RyPos);        // VC is in deg
                                mover.GetProperty("RZ").Value = MathHelper.ToDegrees(MoverInfoInMoverIdOrder[index].RzPos);
                                if (mover.GetProperty("PartType") != null)
                                {
                                    mover.GetProperty("PartType").Value = MoverInfoInMoverIdOrder[index].partType;
                                }
                            }
                            catch (InvalidWrapperException)
                            {
                                // The remaining movers are skipped for this cycle.
                                break;
                            }
                        }
                    });
                    
                    Thread.Sleep(10);   // Too CPU heavy if running nonstop
                }
                // The currentIP check keeps a user-initiated disconnect, which clears currentIP
                // first, from being reported as a dropped connection.
                if(sys.CheckTCPConnection() != PMCLIB.TriState.True && currentIP != null)   // PMC disconnects and thread ends
                {
                    ms.AddWarning("PMC at " + currentIP + " disconnected. Please connect again.");
                    ISimComponent PMC = sim.ActiveWorld.FindComponent(currentPMC);
                    Caliburn.Micro.Execute.OnUIThread(() => { 
                        PMC.GetProperty("Disconnect from PMC").Name = "Connect to PMC";
                    });
                    // Clearing the state lets Execute accept a new connection and makes the save
                    // and remove handlers do nothing.
                    currentIP = null;
                    currentPMC = null;
                    return;
                }
            }
        }

        /// <summary>
        /// Terminate the connection to the PMC
        /// </summary>
        private void TerminateConnectionToPMC()
        {
            if (sys.CheckTCPConnection() == PMCLIB.TriState.True)
            {
                // The warning is logged before currentIP is cleared, so it still names the
                // address.
                ms.AddWarning("Ended connection to PMC at " + currentIP);
                currentIP = null;
                currentPMC = null;
                sys.DisconnectFromPMC();
            }

            if (TCP_thread != null && TCP_thread.IsAlive)
            {
                TCP_thread.Abort();
                // The field is reset so that the next Execute starts a fresh thread.
                TCP_thread = null;
            }
        }
    }
}
