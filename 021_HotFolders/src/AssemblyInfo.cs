using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("HotFolders.Tests")]
