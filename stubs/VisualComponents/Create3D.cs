// Stand-in for Visual Components' 3D world API (the host program, not to be had): the members that the plug-in calls,
// and the world, components and properties behind them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VisualComponents.Create3D
{
    /// <summary>
    /// Holds the active world
    /// </summary>
    public interface ISimWorldManager
    {
        /// <summary>
        /// The world of the layout
        /// </summary>
        ISimWorld ActiveWorld { get; }
    }

    /// <summary>
    /// The components of a layout
    /// </summary>
    public interface ISimWorld
    {
        /// <summary>
        /// Every component in the world
        /// </summary>
        IEnumerable<ISimComponent> Components { get; }

        /// <summary>
        /// Raised before a component is removed
        /// </summary>
        event EventHandler<ComponentRemovingEventArgs> ComponentRemoving;

        /// <summary>
        /// Finds a component by name, null when none
        /// </summary>
        ISimComponent FindComponent(string name);

        /// <summary>
        /// Removes a component from the world
        /// </summary>
        void DeleteComponent(ISimComponent component);
    }

    /// <summary>
    /// A component of the layout
    /// </summary>
    public interface ISimComponent
    {
        /// <summary>
        /// Unique name in the world
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Whether the component is shown
        /// </summary>
        bool IsVisible { get; set; }

        /// <summary>
        /// Place of the component in the world
        /// </summary>
        Matrix TransformationInWorld { get; set; }

        /// <summary>
        /// Gets a property by name, null when none
        /// </summary>
        IProperty GetProperty(string name);

        /// <summary>
        /// Adds a copy of the component to its world
        /// </summary>
        ISimComponent Clone(CloningMode mode);
    }

    /// <summary>
    /// A named value of a component
    /// </summary>
    public interface IProperty
    {
        /// <summary>
        /// Name of the property
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Value of the property
        /// </summary>
        object Value { get; set; }
    }

    /// <summary>
    /// Runs the layout's simulation
    /// </summary>
    public interface ISimulation
    {
        /// <summary>
        /// Whether the simulation runs
        /// </summary>
        bool IsRunning { get; set; }

        /// <summary>
        /// Keeps every component's property values and transformation
        /// </summary>
        void SaveState();

        /// <summary>
        /// Puts the kept values and transformations back
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// How a component is cloned
    /// </summary>
    public enum CloningMode
    {
        CloneStandalone,
        CloneAsFullInstance
    }

    /// <summary>
    /// Arguments of ComponentRemoving
    /// </summary>
    public class ComponentRemovingEventArgs : EventArgs
    {
        /// <summary>
        /// The component that is removed
        /// </summary>
        public ISimComponent Component { get; set; }
    }

    /// <summary>
    /// Thrown when a deleted component is used
    /// </summary>
    public class InvalidWrapperException : Exception
    {
    }

    /// <summary>
    /// A list of properties, the arguments of an action item
    /// </summary>
    public class PropertyCollection : List<IProperty>
    {
    }

    /// <summary>
    /// A named value of a component
    /// </summary>
    public class Property : IProperty
    {
        /// <inheritdoc/>
        public string Name { get; set; }

        /// <inheritdoc/>
        public object Value { get; set; }
    }

    /// <summary>
    /// The world of the layout
    /// </summary>
    public class SimWorld : ISimWorld
    {
        private readonly List<SimComponent> components = new List<SimComponent>();

        /// <inheritdoc/>
        public IEnumerable<ISimComponent> Components => components.ToArray();

        /// <inheritdoc/>
        public event EventHandler<ComponentRemovingEventArgs> ComponentRemoving;

        /// <inheritdoc/>
        public ISimComponent FindComponent(string name)
        {
            return components.FirstOrDefault(c => c.Name == name);
        }

        /// <summary>
        /// Raises ComponentRemoving, then removes the component
        /// </summary>
        public void DeleteComponent(ISimComponent component)
        {
            ComponentRemoving?.Invoke(this, new ComponentRemovingEventArgs { Component = component });
            components.Remove((SimComponent)component);
            ((SimComponent)component).Deleted = true;
        }

        /// <summary>
        /// Adds a new component under a unique name: NAME, NAME #2, NAME #3 ...
        /// </summary>
        public SimComponent Add(string name)
        {
            string stem = Regex.Replace(name, " #[0-9]+$", "");
            name = stem;
            for (int n = 2; FindComponent(name) != null; n++)
            {
                name = stem + " #" + n;
            }
            var component = new SimComponent(this, name);
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Adds the component of a file, one property a line Name=Value (an int, else a double, else text); none when the file is missing
        /// </summary>
        public ISimComponent[] Load(string path)
        {
            if (!File.Exists(path))
            {
                return new ISimComponent[0];
            }
            var component = Add(Path.GetFileNameWithoutExtension(path));
            foreach (string line in File.ReadAllLines(path).Where(l => l.Contains("=")))
            {
                string text = line.Substring(line.IndexOf('=') + 1);
                object value = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i
                    : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (object)text;
                component.Properties.Add(new Property { Name = line.Remove(line.IndexOf('=')), Value = value });
            }
            return new ISimComponent[] { component };
        }
    }

    /// <summary>
    /// A component of the layout
    /// </summary>
    public class SimComponent : ISimComponent
    {
        private readonly SimWorld world;

        internal bool Deleted;

        internal SimComponent(SimWorld world, string name)
        {
            this.world = world;
            Name = name;
        }

        /// <inheritdoc/>
        public string Name { get; }

        /// <summary>
        /// The component's properties
        /// </summary>
        public PropertyCollection Properties { get; } = new PropertyCollection();

        /// <inheritdoc/>
        public bool IsVisible { get; set; } = true;

        /// <inheritdoc/>
        public Matrix TransformationInWorld { get; set; }

        /// <summary>
        /// Gets a property by name, null when none; throws once the component is deleted
        /// </summary>
        public IProperty GetProperty(string name)
        {
            if (Deleted)
            {
                throw new InvalidWrapperException();
            }
            return Properties.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// Adds a copy of the properties, visibility and transformation to the same world
        /// </summary>
        public ISimComponent Clone(CloningMode mode)
        {
            var clone = world.Add(Name);
            clone.Properties.AddRange(Properties.Select(p => new Property { Name = p.Name, Value = p.Value }));
            clone.IsVisible = IsVisible;
            clone.TransformationInWorld = TransformationInWorld;
            return clone;
        }
    }

    /// <summary>
    /// A point or direction in mm
    /// </summary>
    public struct Vector3
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Vector3"/> struct.
        /// </summary>
        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Coordinates in mm
        /// </summary>
        public double X, Y, Z;
    }

    /// <summary>
    /// A place in the world: a position and an angle about Z; the default is the identity
    /// </summary>
    public struct Matrix
    {
        /// <summary>
        /// The position
        /// </summary>
        public Vector3 P;

        /// <summary>
        /// The angle about Z in degrees
        /// </summary>
        public double AngleZ;

        /// <summary>
        /// Sets the position
        /// </summary>
        public void SetP(Vector3 p)
        {
            P = p;
        }

        /// <summary>
        /// Turns the matrix about its Z axis
        /// </summary>
        public void RotateAroundZ(double degrees)
        {
            AngleZ += degrees;
        }
    }

    /// <summary>
    /// Conversions of angles
    /// </summary>
    public static class MathHelper
    {
        /// <summary>
        /// Radians to degrees
        /// </summary>
        public static double ToDegrees(double radians)
        {
            return radians * 180 / Math.PI;
        }
    }
}
