using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("RenviNor.Tests")]
