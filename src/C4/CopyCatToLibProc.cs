using System;
using System.Runtime.InteropServices;
using CCServerProxies.Security;

namespace C4;

internal class CopyCatToLibProc
{
    public unsafe CopyCatToLibProc(SecurityContext sc, [MarshalAs(UnmanagedType.U1)] bool bProgBar, HWND__* handle)
    {
    }
}
