using System;
using System.IO;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities.Reflection;
using Xunit;

// The components keep their file paths and instances in static fields, one set per process, as
// the program has one of each: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gallerel.Tests
{
    /// <summary>
    /// Makes the program's components the way SyncIt's ComponentsFactory does: through
    /// ComponentLoader and the map beside the assemblies, each in a fresh temporary folder.
    /// </summary>
    public static class TestComponents
    {
        public class Brandable : IBrandableStrings
        {
            public string CompanyName => "Gallerel";
            public string ProductName => "bridafen";
            public string BridafenEditProductName => "DesktopEdit";
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "gallerel-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static T Create<T>(params object[] args)
        {
            ComponentLoader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Components.xml.dll"));
            return ComponentLoader.CreateInstance<T>(args);
        }

        public static IConfiguration Configuration(string folder)
        {
            var configuration = Create<IConfiguration>(new Brandable(), Path.Combine(folder, "bridafen.config"));
            configuration.SecondsToWaitForNetwork = 2;
            return configuration;
        }

        public static ILogger Logger(IConfiguration configuration, string folder)
        {
            return Create<ILogger>(configuration.LogSeverity, Path.Combine(folder, "bridafenLog.log"), configuration.LogFileSise, configuration.MaxLogDaysSaved);
        }
    }
}
