using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ElleZo.Tests")]
