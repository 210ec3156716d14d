// Stand-in for Caliburn.Micro (not served here): only the IoC and Execute members that the plug-in calls.
using System;

namespace Caliburn.Micro
{
    /// <summary>
    /// Service locator, served by the host
    /// </summary>
    public static class IoC
    {
        /// <summary>
        /// Gets the instance of a type and key; set by the host
        /// </summary>
        public static Func<Type, string, object> GetInstance;

        /// <summary>
        /// Gets the instance of T
        /// </summary>
        public static T Get<T>(string key = null)
        {
            return (T)GetInstance(typeof(T), key);
        }
    }

    /// <summary>
    /// Runs actions on the UI thread
    /// </summary>
    public static class Execute
    {
        /// <summary>
        /// Runs the action at once: this host has no dispatcher
        /// </summary>
        public static void OnUIThread(Action action)
        {
            // Runs on the caller's thread, a background one included, unlike Caliburn.Micro, which
            // hands the action to the UI dispatcher.
            action();
        }
    }
}
