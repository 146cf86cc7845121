/*
 * Proxy choice: automatic, manual or none; Direct aliases None and Default aliases Auto.
 */
namespace Gallerel.Sync.Common
{
    public enum ProxyType
    {
        Auto,

        Manual,

        None,

        Direct = None,
        Default = Auto
    }
}
