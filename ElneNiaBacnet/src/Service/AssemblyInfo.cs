using System.Reflection;
using System.Runtime.CompilerServices;
using ElneNia;

[assembly: AssemblyTitle("elneNia BACnet Support")]
[assembly: AssemblyVersion(ReleaseVersion.Assembly)]
[assembly: AssemblyFileVersion(ReleaseVersion.Assembly)]
[assembly: AssemblyInformationalVersion(ReleaseVersion.Product)]
[assembly: InternalsVisibleTo("ElneNia.Tests")]
