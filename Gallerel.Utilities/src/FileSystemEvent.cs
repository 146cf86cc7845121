/*
 * Holds an event's time, its latest repeat time and a repeated flag.
 */
using System;

namespace Gallerel.Utilities
{
    internal class FileSystemEvent
    {
        internal DateTime EventTime { get; set; }
        internal DateTime LastRepeatedTime { get; set; }
        internal bool IsRepeated { get; set; }
    }
}
