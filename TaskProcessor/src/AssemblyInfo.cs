using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TaskProcessor.Tests")]
