using System.Management.Instrumentation;

// The WMI namespace the provider's classes are registered in, and the account WMI hosts them
// under.
[assembly: WmiConfiguration(@"root\cimv2", HostingModel = ManagementHostingModel.LocalSystem)]
