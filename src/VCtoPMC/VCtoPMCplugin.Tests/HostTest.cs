using System;
using System.IO;
using VisualComponents.Create3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VCtoPMCplugin.Tests
{
    /// <summary>
    /// The plug-in as the host joins it: composed by MEF, IoC served, initialized; its messages caught from the console
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Component files are read from a components folder beside the test assembly.
        /// </summary>
        protected static readonly string Components = Path.Combine(Path.GetDirectoryName(typeof(HostTest).Assembly.Location), "components");

        protected readonly Host.Host Host;

        private readonly StringWriter output = new StringWriter();

        protected HostTest()
        {
            // Set before the host is built, so messages from composition and Initialize are caught
            // too; the console is shared by the whole process, hence tests never run in parallel.
            Console.SetOut(output);
            Host = new Host.Host();
        }

        protected string Text => output.ToString();

        protected void Load(string name)
        {
            Host.Run("load \"" + Components + "/" + name + ".vcmx\"");
        }

        protected ISimComponent Find(string name)
        {
            return Host.App.ActiveWorld.FindComponent(name);
        }

        // Ends any connection: the plug-in's thread would keep the test run going
        public virtual void Dispose()
        {
            Host.Exit();
        }
    }
}
