// Stand-in for Visual Components' application API (the host program, not to be had): the members that the plug-in calls,
// and the application, its simulation and the message service behind them.
using System;
using System.Collections.Generic;
using System.Linq;
using VisualComponents.Create3D;

namespace VisualComponents.UX.Shared
{
    /// <summary>
    /// A plug-in that the application loads and unloads
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// Called when the plug-in is loaded
        /// </summary>
        void Initialize();

        /// <summary>
        /// Called when the plug-in is unloaded
        /// </summary>
        void Exit();
    }

    /// <summary>
    /// An action that the components' scripts run by id
    /// </summary>
    public interface IActionItem
    {
        /// <summary>
        /// Id of the action
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Runs the action with its arguments
        /// </summary>
        void Execute(PropertyCollection args);
    }

    /// <summary>
    /// An action item of two arguments
    /// </summary>
    public abstract class ActionItem<T1, T2> : IActionItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ActionItem{T1, T2}"/> class.
        /// </summary>
        protected ActionItem(string id)
        {
            Id = id;
        }

        /// <inheritdoc/>
        public string Id { get; }

        /// <inheritdoc/>
        public abstract void Execute(PropertyCollection args);

        /// <summary>
        /// Runs the action with its two arguments
        /// </summary>
        public abstract void Execute(T1 arg1, T2 arg2);
    }

    /// <summary>
    /// Shows messages to the user
    /// </summary>
    public interface IMessageService
    {
        /// <summary>
        /// Shows information
        /// </summary>
        void AddInfo(string message);

        /// <summary>
        /// Shows a warning
        /// </summary>
        void AddWarning(string message);

        /// <summary>
        /// Shows an error
        /// </summary>
        void AddError(string message);
    }

    /// <summary>
    /// Writes messages to the console
    /// </summary>
    public class MessageService : IMessageService
    {
        /// <summary>
        /// Writes "Info: message"
        /// </summary>
        public void AddInfo(string message)
        {
            Console.WriteLine("Info: " + message);
        }

        /// <summary>
        /// Writes "Warning: message"
        /// </summary>
        public void AddWarning(string message)
        {
            Console.WriteLine("Warning: " + message);
        }

        /// <summary>
        /// Writes "Error: message"
        /// </summary>
        public void AddError(string message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    /// <summary>
    /// Arguments of LayoutSaving
    /// </summary>
    public class LayoutSavingEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The application that holds the layout
    /// </summary>
    public interface IApplication
    {
        /// <summary>
        /// Holds the active world
        /// </summary>
        ISimWorldManager WorldManager { get; }

        /// <summary>
        /// The simulation of the layout
        /// </summary>
        ISimulation Simulation { get; }

        /// <summary>
        /// Raised when the layout is saved
        /// </summary>
        event EventHandler<LayoutSavingEventArgs> LayoutSaving;

        /// <summary>
        /// Loads the components of a file into the world
        /// </summary>
        ISimComponent[] LoadLayout(Uri uri);
    }

    /// <summary>
    /// The application: one world and its simulation
    /// </summary>
    public class Application : IApplication, ISimWorldManager, ISimulation
    {
        private readonly SimWorld world = new SimWorld();
        private readonly List<Action> saved = new List<Action>();

        /// <inheritdoc/>
        public ISimWorld ActiveWorld => world;

        /// <inheritdoc/>
        public ISimWorldManager WorldManager => this;

        /// <inheritdoc/>
        public ISimulation Simulation => this;

        /// <summary>
        /// Whether the simulation runs; set by the host's start and stop
        /// </summary>
        public bool IsRunning { get; set; }

        /// <inheritdoc/>
        public void SaveState()
        {
            saved.Clear();
            foreach (SimComponent component in world.Components)
            {
                var transformation = component.TransformationInWorld;
                var values = component.Properties.Select(p => p.Value).ToArray();
                saved.Add(() =>
                {
                    component.TransformationInWorld = transformation;
                    for (int i = 0; i < values.Length; i++)
                    {
                        component.Properties[i].Value = values[i];
                    }
                });
            }
        }

        /// <inheritdoc/>
        public void Reset()
        {
            saved.ForEach(restore => restore());
        }

        /// <inheritdoc/>
        public event EventHandler<LayoutSavingEventArgs> LayoutSaving;

        /// <summary>
        /// Loads the component of a file into the world; none when the file is missing
        /// </summary>
        public ISimComponent[] LoadLayout(Uri uri)
        {
            return world.Load(uri.LocalPath);
        }

        /// <summary>
        /// Saves the layout: raises LayoutSaving
        /// </summary>
        public void SaveLayout()
        {
            LayoutSaving?.Invoke(this, new LayoutSavingEventArgs());
        }
    }
}
