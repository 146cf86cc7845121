using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Gallerel.Tests")]
