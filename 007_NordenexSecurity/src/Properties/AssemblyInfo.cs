using System.Runtime.CompilerServices;

// The request filter, its processors and the confirmation handler are internal; the tests reach them.
[assembly: InternalsVisibleTo("Nordenex.Tests")]
