using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TorlaRiaSVC.Tests")]
