using System;
using System.Threading;

namespace Utilities
{
    /// <summary>
    /// Keeps the program to a single running instance through a named mutex.
    /// </summary>
    static class WpfSingleInstance
    {
        /// <summary>
        /// Held in a static field for the life of the process, so the mutex is not collected and
        /// its name stays taken until the first instance exits.
        /// </summary>
        private static Mutex instanceMutex;

        /// <summary>
        /// Ends this process when another instance already holds the mutex named after the
        /// assembly title. ForEveryUser puts the name in the Global\ namespace, so it is shared
        /// across user sessions.
        /// </summary>
        public static void Make(SingleInstanceModes mode = SingleInstanceModes.ForEveryUser)
        {
            string name = AppHelper.AssemblyTitle;
            if (mode == SingleInstanceModes.ForEveryUser)
            {
                name = @"Global\" + name;
            }

            bool createdNew;
            try
            {
                instanceMutex = new Mutex(false, name, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                // The mutex exists but was created by another user, so an instance is running.
                createdNew = false;
            }

            if (!createdNew)
            {
                // Exits at once, before the main window is created.
                Environment.Exit(0);
            }
        }
    }
}
