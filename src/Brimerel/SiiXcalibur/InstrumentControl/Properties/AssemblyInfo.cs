using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Brimerel.SiiXcalibur.InstrumentControl")]
[assembly: AssemblyDescription("LC instrument control driver")]
[assembly: AssemblyCompany("Brimerel")]
[assembly: AssemblyProduct("Brimerel.SiiXcalibur.InstrumentControl")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// The driver logs into its own repository; ConfigureLog4Net configures this one by name.
[assembly: log4net.Config.Repository("Brimerel.SiiXcalibur.InstrumentControl")]

[assembly: InternalsVisibleTo("Brimerel.SiiXcalibur.InstrumentControl.Tests")]
