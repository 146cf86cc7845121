/*
 * Boots a hosted application and restarts it when asked. Main points the default trace listener at
 * a log file, loads configuration and logs environment details, then StartAndWaitDomain loops over
 * StartAppDomain. Each pass stores this executable's location in configuration and picks the
 * folder holding SyncIt.exe: the CurrentVersion folder under the user data path if it has one,
 * otherwise the running executable's folder. It then runs SyncIt.exe in a new AppDomain with the
 * product name prepended to the arguments and reads an optional "return" value from that domain. A
 * result of 2 reloads configuration and starts again, and ComponentsFactory lazily supplies the
 * branding strings and configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;
using Gallerel.Components;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.Utilities.PInvoke;

namespace kitedrive
{
    public class AppStart
    {
        /// <summary>
        /// Named mutex that is not initially owned; at startup it only decides whether the starting
        /// cursor is shown.
        /// </summary>
        private static Mutex _mutex; 
        /// <summary>
        /// Main's arguments, kept so every restart pass forwards the same ones to SyncIt.exe.
        /// </summary>
        private static string[] _args;
        /// <summary>
        /// Reset before each domain starts and set by OnDomainUnload, so the unload step skips a
        /// domain that is already gone.
        /// </summary>
        private static bool _isUnloaded;

        [STAThread]
        private static void Main(string[] args)
        {
            _args = args;
            // The user data folder is created if missing, and the log file is named after the
            // ProductName setting with "Log.log" appended.
            var logFilePath = Helper.GetUserDataPath() + Path.DirectorySeparatorChar +
                              Properties.Settings.Default.ProductName + "Log.log";
            // The cast assumes the first listener is the DefaultTraceListener and throws
            // otherwise; once LogFileName is set, every Trace.WriteLine is also appended to that
            // file.
            var listener = (DefaultTraceListener)Trace.Listeners[0];
            listener.TraceOutputOptions = TraceOptions.DateTime;
            listener.LogFileName = logFilePath;


            Trace.WriteLine(@"***************** Loading configuration... **********************");
            // This first access makes ComponentsFactory build the configuration, which must be
            // loaded before the checks below read it.
            ComponentsFactory.Configuration.Load();

            var processName = string.Empty;
            // If the name lookup fails, processName stays empty and only the banner line is
            // affected.
            try
            {
                processName = Assembly.GetExecutingAssembly().GetName().Name;
            }
            catch { }
            Trace.WriteLine(@"***************** " + processName + @".exe **********************");
            Trace.WriteLine("Starting the application: Running instance check...");

            _mutex = new Mutex(false, "Gallerel-bridafen");

            // if this is the first instance of the booter and the -exit flag is NOT present, show the application starting cursor
            if (_mutex != null && _mutex.WaitOne(0, false) && !ContainsExitArg(args))
            {
                // Releasing straight away means this process does not keep holding the mutex; the
                // cursor is reset in StartAppDomain's finally blocks.
                Cursor.Current = Cursors.AppStarting;
                _mutex.ReleaseMutex();
            }


            Trace.WriteLine("Application version: " + Assembly.GetExecutingAssembly().GetName().Version);
            Trace.WriteLine("OS version: " + Environment.OSVersion);
            Trace.WriteLine($"User is Admin - {Shell32.IsUserAnAdmin()}");
            // Blocks until the hosted application ends without asking for a restart, after which
            // Main returns.
            StartAndWaitDomain();
        }

        /// <summary>
        /// Runs the hosted application repeatedly, once per pass, until a pass returns anything
        /// other than 2.
        /// </summary>
        private static void StartAndWaitDomain()
        {
            var restartApp = false;
            var processRetValue = 0; 
            Trace.WriteLine(@"Application Start and Wait");

            do
            {
                try
                {
                    processRetValue = StartAppDomain(restartApp);
                    Trace.WriteLine("Application return code " + processRetValue);
                }
                catch (Exception pex)
                {
                    Trace.WriteLine("Application Process.WaitForExit() failed, it's possible the process is not running");
                    // HandleTerminalError ends the process through Environment.Exit, so the loop
                    // does not continue after a failed start.
                    HandleTerminalError(pex);
                    Application.Exit();
                }

                // Only 2 requests a restart; for example, 0 or 1 leaves restartApp false and ends
                // the loop.
                if (processRetValue == 2)
                {
                    Trace.WriteLine("Application restart");
                    restartApp = true;
                }
                else
                {
                    Trace.WriteLine("Don't restart the application");
                    restartApp = false;
                }

            } while (restartApp);
        }

        /// <summary>
        /// Returns SyncIt.exe's result: the entry point's return code, replaced by the domain's
        /// "return" data when that is set.
        /// </summary>
        private static int StartAppDomain(bool restartingApp)
        {
            // On a restart the configuration is re-read so that a changed CurrentVersion selects
            // the new folder.
            if(restartingApp)
                ComponentsFactory.Configuration.Load();

            // The path is compared ignoring case and saved only when it differs; Wait blocks until
            // the save completes, before SyncIt.exe starts.
            if (string.IsNullOrWhiteSpace(ComponentsFactory.Configuration.BooterPath) ||
                !ComponentsFactory.Configuration.BooterPath.Equals(Assembly.GetExecutingAssembly().Location,
                    StringComparison.InvariantCultureIgnoreCase))
            {
                ComponentsFactory.Configuration.BooterPath = Assembly.GetExecutingAssembly().Location;
                var saveConfigurationDone = ComponentsFactory.Configuration.Save();
                saveConfigurationDone.Wait();
            }

            Trace.WriteLine($"Current Version from config '{ComponentsFactory.Configuration.CurrentVersion}'");

            // For example, CurrentVersion "X" runs <user data>/X/SyncIt.exe when that file exists;
            // any other case uses the running executable's folder. Every branch ends appPath with
            // a separator because "SyncIt.exe" is appended to it directly.
            string appPath;
            if (!string.IsNullOrWhiteSpace(ComponentsFactory.Configuration.CurrentVersion))
            {
                var versionPath = Helper.GetUserDataPath() + Path.DirectorySeparatorChar +
                                  ComponentsFactory.Configuration.CurrentVersion;
                if (Directory.Exists(versionPath))
                {
                    Trace.WriteLine($@"Directory '{versionPath}' Exists");
                    string appuPath = Path.Combine(versionPath, "SyncIt.exe");
                    if (File.Exists(appuPath))
                    {
                        Trace.WriteLine($"Executable '{appuPath}' Exists");
                        appPath = versionPath + Path.DirectorySeparatorChar;
                        Trace.WriteLine($@"Starting the application in the application's Update folder '{versionPath}'");
                    }

                    else
                    {
                        Trace.WriteLine($"Executable '{appuPath}' doesn't exists");
                        appPath = IoUtils.GetParentDirectoryPath(Process.GetCurrentProcess().MainModule.FileName) + Path.DirectorySeparatorChar;
                        Trace.WriteLine($@"Starting the application in the application's Main folder '{Process.GetCurrentProcess().MainModule.FileName}'");

                    }
                    
                }
                else
                {
                    Trace.WriteLine($"Directory '{versionPath}' doesn't exists");
                    appPath = ($"{IoUtils.GetParentDirectoryPath(Process.GetCurrentProcess().MainModule.FileName)}" + Path.DirectorySeparatorChar);
                    Trace.WriteLine($@"Starting the application in the application's Main folder '{Process.GetCurrentProcess().MainModule.FileName}'");
                }
            }
            else
            {
                appPath = ($"{IoUtils.GetParentDirectoryPath(Process.GetCurrentProcess().MainModule.FileName)}" + Path.DirectorySeparatorChar);
                Trace.WriteLine($@"Starting the application in the application's Main folder '{Process.GetCurrentProcess().MainModule.FileName}'");
            }

            // Relative paths used by the hosted application resolve against the chosen folder.
            Environment.CurrentDirectory = appPath;

            AppDomain appDomain = null;
            _isUnloaded = false;
            var retValue = 0;

            try
            {
                // ApplicationBase and PrivateBinPath are both the chosen folder, so the new domain
                // resolves SyncIt.exe's dependencies from there.
                var domainSetup = new AppDomainSetup {ApplicationBase = appPath, PrivateBinPath = appPath};
                appDomain = AppDomain.CreateDomain("bridafen Domain: " + Assembly.GetExecutingAssembly().GetName().Version,
                     AppDomain.CurrentDomain.Evidence,
                    domainSetup);

                Trace.WriteLine("Application Execute Sync");
                Trace.WriteLine(@"Application Start Path " + appPath);
                var propArgs = CreateArgList(_args);
                object vReturnCode = null;
  
                try
                {
                    if (appDomain != null)
                    {
                        Trace.WriteLine(@"Starting assembly " + appPath + "SyncIt.exe...");
                        // ExecuteAssembly blocks until SyncIt.exe's entry point returns, and gives
                        // back its exit code.
                        retValue = appDomain.ExecuteAssembly(appPath + "SyncIt.exe", propArgs);
                        Trace.WriteLine("retValue after assembly execute: " + retValue);
                        // Read before subscribing below, which throws when kitedrive.exe is not
                        // beside SyncIt.exe (an update folder) and would lose the restart request.
                        vReturnCode = appDomain.GetData("return");
                        // subscribe for domain unload
                        Trace.WriteLine("Subscribing for domain unload...");
                        appDomain.DomainUnload += OnDomainUnload;
                        Trace.WriteLine("Subscribing for domain unload finished.");
                        Trace.WriteLine("vReturnCode: " + vReturnCode);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Exception during assembly execute! " + ex);
                }

                // The cast requires a boxed int; any other type throws, which the outer catch
                // routes to HandleTerminalError.
                if (vReturnCode != null)
                {
                    retValue = (int)vReturnCode;
                    Trace.WriteLine("Application Return Value: " + retValue);
                }
            }
            catch (Exception ex)
            {
                // A failure to create or run the domain is logged and ends the process.
                Trace.WriteLine(@"Application Failed to start at:  " + Environment.CurrentDirectory +
                                Path.DirectorySeparatorChar + "SyncIt.exe");
                HandleTerminalError(ex);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            try
            {
                // The domain is unloaded explicitly only if the DomainUnload handler has not
                // already marked it as unloaded.
                if (appDomain != null)
                    if (!_isUnloaded)
                    {
                        Trace.WriteLine("Unloading domain...");
                        AppDomain.Unload(appDomain);
                    }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(@"Failed to unload" + ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            return retValue;
        }

        /// <summary>
        /// Subscribed only after SyncIt.exe returns; it records that the domain has been unloaded
        /// so StartAppDomain does not unload it a second time.
        /// </summary>
        private static void OnDomainUnload(object sender, EventArgs eventArgs)
        {
            Trace.WriteLine(@"Domain is unloaded");
            _isUnloaded = true;
        }

        /// <summary>
        /// Prepends the branded product name to the arguments, for example ["-exit"] becomes
        /// [ProductName, "-exit"].
        /// </summary>
        private static string[] CreateArgList(IReadOnlyList<string> args)
        {
            var argList = new string[args.Count + 1];
            // Add product name to the args list
            argList[0] = ComponentsFactory.Brandable.ProductName;
            for (var i = 0; i < args.Count; i++)
            {
                argList[i + 1] = args[i];
            }
            return argList;
        }

        private static bool ContainsExitArg(IEnumerable<string> args)
        {
            // This is a case-sensitive substring match, so an argument such as "--exit" also
            // counts.
            return args.Any(t => t.Contains("-exit"));
        }

        /// <summary>
        /// Appends a timestamped crash entry to bridafenCrashLog.log in the user data folder, then
        /// exits with code 0.
        /// </summary>
        private static void HandleTerminalError(Exception ex)
        {
            // The quoted separators stay fixed regardless of culture, giving local time with
            // milliseconds.
            var dateStr = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff");
            var stringContent = @"Terminal Error: encountered an error this was put in the log and some information is in the message. Please report this error!" + Environment.NewLine;
            var appDataPath = Helper.GetUserDataPath();
            var logFilePath = appDataPath + Path.DirectorySeparatorChar + "bridafenCrashLog.log";

            stringContent += LoggingHelper.BuildExceptionString(ex, true, true);
            File.AppendAllText(logFilePath, dateStr + "\t" + stringContent);

            Environment.Exit(0);
        }

        private const string StartingAppInMainFolder = @"Starting the application in the application's Main folder '{0}'";
    }

    /// <summary>
    /// Reads each branding string from the application settings every time it is accessed.
    /// </summary>
    internal class Brandable : IBrandableStrings
    {
        public string CompanyName
        {
            get { return Properties.Settings.Default.CompanyName; }
        }

        public string ProductName
        {
            get { return Properties.Settings.Default.ProductName; }
        }

        public string BridafenEditProductName => Properties.Settings.Default.BridafenEditProductName;
    }
    /// <summary>
    /// Builds the branding and configuration singletons on first use, with the configuration
    /// depending on the branding for its file path.
    /// </summary>
    internal static class ComponentsFactory
    {

        private static readonly Lazy<IBrandableStrings> BrandableLazy = new Lazy<IBrandableStrings>(() => {
            return new Brandable();
        });

        private static readonly Lazy<IConfiguration> ConfigLazy = new Lazy<IConfiguration>(() => {
            // The configuration gets the branding object and the path from MakeConfigPath.
            return new Configuration(Brandable, MakeConfigPath());
        });

        public static IBrandableStrings Brandable => BrandableLazy.Value;
        public static IConfiguration Configuration => ConfigLazy.Value;

        /// <summary>
        /// Resolves to the same folder as Helper.GetUserDataPath, but does not create it.
        /// </summary>
        static string GetUserDataPath()
        {
            return Path.Combine(
                IoUtils.GetApplicationDataFolder(),
                Path.Combine(Brandable.CompanyName, Brandable.ProductName)
            );
        }
        /// <summary>
        /// For example, this gives &lt;application
        /// data&gt;/&lt;CompanyName&gt;/&lt;ProductName&gt;/&lt;ProductName&gt;.config.
        /// </summary>
        static string MakeConfigPath()
        {
            return ProductFolder() + ".config";
        }
        static string ProductFolder()
        {
            return Path.Combine(GetUserDataPath(), Brandable.ProductName);
        }
    }
}
