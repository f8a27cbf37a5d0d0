/*
 * Application class that enforces a single instance at startup and shuts the app down when its
 * main window closes.
 */
using System;
using System.Windows;
using System.Xml.Serialization;
using CydeVik.Properties;
using Utilities;

namespace CydeVik
{
    /// <summary>
    /// Defines a class to handle application events-start and shutdown
    /// </summary>
    public partial class App : System.Windows.Application
    {
		#region OverrideFunctions
        protected override void OnStartup(StartupEventArgs e)
        {
            // Called before base.OnStartup, which raises the Startup event, so it runs before
            // Application_Startup.
            WpfSingleInstance.Make();
            
            base.OnStartup(e);
        }
		#endregion

		#region EventHandler
		private void Application_Startup(object sender, StartupEventArgs e) 
		{
			Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
		}

		private void Application_Exit(object sender, ExitEventArgs e)
		{

		}


		#endregion
	}
}
