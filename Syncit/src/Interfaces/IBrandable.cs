/*
 * Extends the shared brandable strings with a full product name.
 */
using Gallerel.Sync.Common.Interfaces;

namespace Syncit.Interfaces
{
    internal interface IBrandable : IBrandableStrings
    {
        string FullProductName { get; }
    }
}
