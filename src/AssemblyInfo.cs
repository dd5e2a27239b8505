using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Desktop Pets Setup")]
[assembly: AssemblyProduct("Desktop Pets")]
[assembly: AssemblyVersion("1.4.0.0")]
[assembly: AssemblyFileVersion("1.4.0.0")]
[assembly: ComVisible(false)]
