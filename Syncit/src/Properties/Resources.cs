/*
 * Every property read loads a new Icon from the assembly's embedded resources. Nothing is cached.
 */
namespace Syncit.Properties
{
    using System.Drawing;

    /// <summary>
    /// Tray icons, embedded as Syncit.Properties.&lt;name&gt;.ico (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        internal static Icon disconnected
        {
            get { return LoadIcon("disconnected"); }
        }

        internal static Icon product
        {
            get { return LoadIcon("product"); }
        }

        internal static Icon unreachable
        {
            get { return LoadIcon("unreachable"); }
        }

        private static Icon LoadIcon(string name)
        {
            // GetManifestResourceStream returns null when no resource has that name. The using
            // block disposes the stream after the Icon is built.
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("Syncit.Properties." + name + ".ico"))
            {
                return new Icon(stream);
            }
        }
    }
}
