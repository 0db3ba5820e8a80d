// Stand-in: the native half of the library that the managed code calls into (Centrum, C4.Library,
// the encapsulated family, the MFC application) and the CAD host's types. Not rebuilt: it answers
// from the content server replacement.
using System;
using System.Runtime.InteropServices;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;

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
    // The centre: a CString with the configured libraries (the setting CONTENT_LIBRARIES) at 0.
    static Centrum* centrum;
    static HWND__* asyncWindow;
    static Application* application;
    static AFX_MSGMAP* messageMap;

    static SecurityContext EngineContext() => new SignInUtil().SecurityContext;

    // The centre's configured libraries that the server has (all of the store when none are
    // configured); all tells whether it has every configured one.
    static KnowledgeLibrary[] CentreLibraries(Centrum* p, out bool all)
    {
        string setting = new string(*(char**)p);
        Guid[] ids = setting.Length == 0 ? null : Array.ConvertAll(setting.Split(';'), id => new Guid(id));
        KnowledgeLibrary[] found = KnowledgeLibraryServiceMethods.FindKnowledgeLibraries(EngineContext(), ids, KnowledgeLibraryServiceMethods.CurrentPartitionId);
        all = ids == null || Array.TrueForAll(ids, id => Array.Exists(found, library => library.InternalName == id));
        return found;
    }

    internal static Centrum* GetCentrum()
    {
        if (centrum == null)
        {
            centrum = (Centrum*)memset(@new(8), 0, 8);
            ReloadLibraryConfig(centrum);
        }
        return centrum;
    }

    // Ready when valid (every configured library on the server), active when it has any library.
    internal static bool IsReady(Centrum* p) => IsValid(p);
    internal static bool IsActive(Centrum* p) => CentreLibraries(p, out bool all).Length > 0;

    internal static bool IsValid(Centrum* p)
    {
        CentreLibraries(p, out bool all);
        return all;
    }

    // Reloading the configuration re-reads the setting; reloading the locations re-reads the
    // server's store. Both succeed when the centre is then valid.
    internal static bool ReloadLibraryConfig(Centrum* p)
    {
        SetString((ATL.StringHandle*)p, Environment.GetEnvironmentVariable("CONTENT_LIBRARIES"));
        return IsValid(p);
    }

    internal static bool ReloadLibraryLocations(Centrum* p)
    {
        ContentServiceMethods.InvalidateCache(EngineContext());
        return IsValid(p);
    }

    // libIDs holds library InternalNames; false when the server lacks one of them. The language
    // and the local path are not used.
    internal static bool LoadMergedToc(CStringArray* libIDs, char* szLanguage, char* szLocalPath, CComBSTR* bstrMToc)
    {
        Guid[] ids = new Guid[((long*)libIDs)[1]];
        for (int i = 0; i < ids.Length; i++)
            ids[i] = new Guid(new string((*(char***)libIDs)[i]));
        SecurityContext sc = EngineContext();
        KnowledgeLibrary[] libraries = KnowledgeLibraryServiceMethods.FindKnowledgeLibraries(sc, ids, KnowledgeLibraryServiceMethods.CurrentPartitionId);
        if (libraries.Length < ids.Length)
            return false;
        *(char**)bstrMToc = AllocBstr(C4.ManagedCentrum.GetToc(sc, Array.ConvertAll(libraries, library => library.Name)).OuterXml);
        return true;
    }

    internal static void SetAsyncWindow(HWND__* hWnd) => asyncWindow = hWnd;

    // A library is online, cached and valid when the server has a library of its attach name.
    internal static bool IsOnline(C4.Library* p) => FindServerLibrary(p) != null;
    internal static bool IsCached(C4.Library* p) => FindServerLibrary(p) != null;

    internal static C4.Library* FindServerLibrary(C4.Library* p)
    {
        string name = new string(*(char**)GetLibraryName(p));
        return Array.Exists(KnowledgeLibraryServiceMethods.FindKnowledgeLibraries(EngineContext(), null, KnowledgeLibraryServiceMethods.CurrentPartitionId), library => library.Name == name) ? p : null;
    }

    internal static bool IsValid(C4.Library* p) => p != null;
    internal static ATL.StringHandle* GetLibraryName(C4.Library* p) => (ATL.StringHandle*)p;
    internal static Application* GetActiveApplication() => application != null ? application : application = (Application*)memset(@new(8), 0, 8);

    // libraryID is the library's attach name, as the server addresses it.
    internal static CEncapFamily* CreateEncapFamily(Application* pApp, uint dwAppCookie, char* familyID, char* libraryID, bool bWorkWithAllLang, bool bDownloadAllFamStrings)
    {
        return LibraryHasMoniker(libraryID, familyID) ? (CEncapFamily*)memset(@new(8), 0, 8) : null;
    }

    internal static AFX_MSGMAP* GetThisMessageMap() => messageMap != null ? messageMap : messageMap = (AFX_MSGMAP*)memset(@new(8), 0, 8);

    // With no main window the message loop ends at once and the instance exits.
    internal static void Run(CWinApp* p) => ExitInstance(p);

    // Exiting releases the centre and the async window.
    internal static void ExitInstance(CWinApp* p)
    {
        ReleaseCentrum();
        ReleaseAsyncWindow();
    }
}
