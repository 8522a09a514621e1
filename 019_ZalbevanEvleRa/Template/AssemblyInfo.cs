using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("%%PluginName%%")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany("%%Company%%")]
[assembly: AssemblyProduct("%%PluginName%%")]
[assembly: AssemblyCopyright("%%Copyright%%")]
[assembly: ComVisible(false)]
[assembly: Guid("%%ProjectGuid%%")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
