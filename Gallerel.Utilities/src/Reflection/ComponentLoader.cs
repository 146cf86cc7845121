using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Gallerel.Utilities.Reflection
{
    /// <summary>
    /// Creates the program's components from the map file (Components.xml.dll): for each
    /// interface, the implementing type, its assembly (beside the map, or in DesignTimeFolder) and
    /// optionally the static method that creates it instead of a constructor.
    /// </summary>
    public static class ComponentLoader
    {
        /// <summary>
        /// Keyed by interface full name. A later entry for the same interface replaces the earlier
        /// one, and repeated Load calls add to the map.
        /// </summary>
        public static readonly Dictionary<string, XElement> ComponentList = new Dictionary<string, XElement>();

        public static string DesignTimeFolder { get; set; }

        private static string _folder;

        public static void Load(string path)
        {
            // Assemblies are looked up beside the map file unless DesignTimeFolder is set.
            _folder = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (var component in XDocument.Load(path).Root.Elements("Component"))
            {
                ComponentList[(string)component.Attribute("interface")] = component;
            }
        }

        public static T CreateInstance<T>(params object[] args)
        {
            if (!ComponentList.TryGetValue(typeof(T).FullName, out var component))
            {
                throw new InvalidOperationException("No component is mapped for " + typeof(T).FullName);
            }

            var assembly = Assembly.LoadFrom(Path.Combine(DesignTimeFolder ?? _folder, (string)component.Attribute("assembly")));
            // true makes an unknown type name throw instead of giving null.
            var type = assembly.GetType((string)component.Attribute("type"), true);
            var factory = (string)component.Attribute("factory");
            if (factory != null)
            {
                // Only public static methods declared on the type itself with as many parameters
                // as args are considered. Single throws when none or several match.
                return (T)type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Single(m => m.Name == factory && m.DeclaringType == type && m.GetParameters().Length == args.Length)
                    .Invoke(null, args);
            }

            // Without a factory, any constructor that fits args is used, public or not.
            return (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }
    }
}
