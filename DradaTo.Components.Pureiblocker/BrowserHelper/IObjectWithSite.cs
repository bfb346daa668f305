/*
 * Declares the COM IObjectWithSite contract: a host gives the object its site with SetSite and
 * asks for it back by interface id, both returning raw HRESULTs.
 */
using System;
using System.Runtime.InteropServices;

namespace DradaTo.Components.Pureiblocker.BrowserHelper
{
    #region Interfaces

    [Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface IObjectWithSite
    {
        [PreserveSig]
        int SetSite([MarshalAs(UnmanagedType.IUnknown)]object site);

        [PreserveSig]
        int GetSite(ref Guid guid, out IntPtr ppvSite);
    }

    #endregion
}
