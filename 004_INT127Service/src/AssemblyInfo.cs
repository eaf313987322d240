using ACCommon;
using System.Reflection;
using System.Resources;
// Information about this assembly is defined by the following attributes. 
// Change them to the values specific to your project.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

[assembly: AssemblyTitle("DockUtilityService")]
[assembly: AssemblyDescription("Quavazo Dock Utility Service")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Quavazo International, Inc.")]
[assembly: AssemblyProduct("DockUtility")]
[assembly: AssemblyCopyright("Copyright ©  2015 - 2018")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: NeutralResourcesLanguage("en-US")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.

[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("9142de2a-861e-41a9-aa1a-a037caf0e9be")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//

[assembly: AssemblyVersion(ACVersion.FullVersion)]
[assembly: AssemblyFileVersion(ACVersion.FileVersion)]
[assembly: TargetFramework(ACVersion.FullFrameworkName, FrameworkDisplayName = ACVersion.PublicVersionString)]

#if DEBUG
[assembly: InternalsVisibleTo("DockUtilityTest, PublicKey=00240000048000009400000006020000002400005253413100040000010001002b4af5f322a3a482400f2e594fd82c18c77d7d302bc92387e7a3d4c9ab332b785be96c531520241fe593484d15a5b1e5ddd4dd8802c4e34b4835f0bdd5656d58cdf207167c2d01930ffe5d113c6051af26b68c4659861346c27b7f811f6f61b07ec85ff6aaafc3fb1294c0c81fc0fc55fc01215264004b3d7e151dea846")]
#endif
