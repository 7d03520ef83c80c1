/*
 * Declares COM-imported Windows Update Agent classes: new instantiates the COM class registered
 * under the Guid, and each extern member, having no managed body, is forwarded by the runtime to
 * that object, with MarshalAs fixing how strings (BSTR) and results (interface or IDispatch
 * pointers) cross.
 */
namespace WUApiLib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    // The Windows Update Agent's COM classes; Windows builds only (elsewhere stubs/WindowsUpdate
    // stands in for them).
    [ComImport, Guid("F8D253D9-89A4-4DAA-87B6-1168369F0B21"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateServiceManagerClass : UpdateServiceManager
    {
        [DispId(0x60020001)]
        public virtual extern IUpdateServiceCollection Services { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
        public virtual extern void RemoveService([In, MarshalAs(UnmanagedType.BStr)] string serviceID);

        /// <summary>
        /// The result is marshaled as IDispatch and so is typed only as object; a caller must cast
        /// it to a COM interface or bind late to reach its members.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030003)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object AddService2([In, MarshalAs(UnmanagedType.BStr)] string serviceID, [In] int flags, [In, MarshalAs(UnmanagedType.BStr)] string authorizationCabPath);
    }

    [ComImport, Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateSessionClass : UpdateSession
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern IUpdateSearcher CreateUpdateSearcher();
    }
}
