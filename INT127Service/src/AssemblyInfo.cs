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
[assembly: InternalsVisibleTo("DockUtilityTest, PublicKey=0024000004800000940000000602000000240000525341310004000001000100ab85071b110d477e61c5a5ded7b73dd18b695f3f7a189f8e43f5ac86aee94c41ce38f4ab6e09e18fa376a17c02367158ed856f0de2235bedbae7b8677943ebf219c681c275ceb773fba3938a5f10138926a105a3dc35f50d911d3fe552a3128b822e14dee5ad2e443704974c25f046869c09a7a033eacba862cad3c03a189eb6")]
#endif
