/*
 * Finishes the application's shutdown: App_Exit marks the configuration as correctly shut down and
 * saves it, then reports StartSyncit.ReturnCode to the trace, to AppDomain data under "return" and
 * as the exit code. OnExit logs, sets the same exit code and releases _mutex when one exists.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows;
using Gallerel.Sync.Common;
using Syncit.Interfaces;

namespace Syncit
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private readonly System.Threading.Mutex _mutex;

        private void App_Exit( object sender, ExitEventArgs e )
        {
            // Set before Save so that the flag is stored with the configuration.
            ComponentsFactory.Configuration.IsShutDownCorrectly = true;
            ComponentsFactory.Configuration.Save();
            Trace.WriteLine( "Application Exit Code: " + StartSyncit.ReturnCode );
            AppDomain.CurrentDomain.SetData( "return", StartSyncit.ReturnCode );
            e.ApplicationExitCode = StartSyncit.ReturnCode;
        }

        protected override void OnExit( ExitEventArgs e )
        {
            ComponentsFactory.Logger.WriteLine( Severity.Info, "OnExit" );
            e.ApplicationExitCode = StartSyncit.ReturnCode;
            if( _mutex != null )
            {
                _mutex.ReleaseMutex();
            }
            base.OnExit( e );
        }
    }
}
