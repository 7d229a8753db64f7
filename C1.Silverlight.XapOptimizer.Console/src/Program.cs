using System;

namespace C1.Silverlight.XapOptimizer.Console
{
    class Program
    {
        /// <summary>
        /// The main entry.
        /// </summary>
        /// <param name="args">Arguments</param>
        static void Main(string[] args)
        {
            // Set before App.Main so the shared entry point runs in command-line mode.
            UI.App.IsXapOptimizerCmd = true;
            UI.App.Main();
        }
    }
}
