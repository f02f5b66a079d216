using System.Runtime.CompilerServices;

// The tests reach the index, expression and query builders that the part keeps internal.
[assembly: InternalsVisibleTo("Nordenex.Tests")]
