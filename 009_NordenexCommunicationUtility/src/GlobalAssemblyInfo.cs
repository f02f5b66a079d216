using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyCompany("Nordenex")]
[assembly: AssemblyProduct("Nordenex")]
[assembly: AssemblyCopyright("Copyright © Nordenex 2010")]
[assembly: AssemblyTrademark("Nordenex")]
[assembly: AssemblyCulture("")]

[assembly: AssemblyVersion("6.0.2.0")]
