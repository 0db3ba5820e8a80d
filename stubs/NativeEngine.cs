// Stand-in: the native half of the library that the managed code calls into (Centrum, C4.Library,
// the encapsulated family, the MFC application) and the CAD host's types. Not rebuilt: it answers
// from the content server replacement.
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Centrum { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Application { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Document { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Documents { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct DocumentsPtr { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct UnitsOfMeasure { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ReferenceKeyManager { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ReferenceKeyManagerPtr { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct NativeRefHandle { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct NativeSlotHandle { }

namespace C4
{
    // A configured library: its attach name (a CString) first.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Library { }
}

internal unsafe partial class Module1
{
    internal static Centrum* cpk() => throw new NotImplementedException();
    internal static bool cpo(Centrum* p) => throw new NotImplementedException();
    internal static bool cpp(Centrum* p) => throw new NotImplementedException();
    internal static bool cph(Centrum* p) => throw new NotImplementedException();
    internal static bool cqf(Centrum* p) => throw new NotImplementedException();
    internal static bool cqg(Centrum* p) => throw new NotImplementedException();
    internal static bool dpr(CStringArray* libIDs, char* szLanguage, char* szLocalPath, CComBSTR* bstrMToc) => throw new NotImplementedException();
    internal static void dqs(HWND__* hWnd) => throw new NotImplementedException();
    internal static bool cwb(C4.Library* p) => throw new NotImplementedException();
    internal static bool cwc(C4.Library* p) => throw new NotImplementedException();
    internal static C4.Library* cvu(C4.Library* p) => throw new NotImplementedException();
    internal static bool cwd(C4.Library* p) => throw new NotImplementedException();
    internal static ATL.StringHandle* GetLibraryName(C4.Library* p) => (ATL.StringHandle*)p;
    internal static Application* fwu() => throw new NotImplementedException();
    internal static CEncapFamily* egp(Application* pApp, uint dwAppCookie, char* familyID, char* libraryID, bool bWorkWithAllLang, bool bDownloadAllFamStrings) => throw new NotImplementedException();
    internal static AFX_MSGMAP* dyg() => throw new NotImplementedException();
    internal static void gcx(CWinApp* p) => throw new NotImplementedException();
    internal static void gcy(CWinApp* p) => throw new NotImplementedException();
}
