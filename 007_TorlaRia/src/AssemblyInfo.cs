using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Report.Tests")]
