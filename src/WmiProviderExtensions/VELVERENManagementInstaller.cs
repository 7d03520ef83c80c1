/*
 * Lets installer tools register this assembly's WMI provider classes through the default
 * management installer.
 */
using System.ComponentModel;
using System.Management.Instrumentation;

namespace WmiProviderExtensions
{
    [RunInstaller(true)]
    public class VELVERENManagementInstaller : DefaultManagementInstaller
    {
        public VELVERENManagementInstaller() : base()
        {
        }
    }
}
