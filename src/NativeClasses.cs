using System.Runtime.InteropServices;

// The native classes of this library: C++ classes whose methods are the Module1 functions that
// take them as first argument; managed code sees them only as opaque blocks.
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CClientBusinessLogic { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CPrivateCache { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CCCCBLApp { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CCatWedge { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CFamWedge { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CLibraryConfig { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CEncapFamily { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CEnvUtil { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CCategoryTreeUtil { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CInvAppUtil { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct FontUtil { }
// The first field is the empty-file-name CString.
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct InvDocCollection { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CMonikerUtility { }
// The first field is the message filter saved while the busy dialog is disabled.
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CDisableOLEBusyDialog { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CInventorContext { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct StringPoolHolder { }
[StructLayout(LayoutKind.Sequential, Size = 48)] internal struct CategoryParameterValue { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct CategoryBuffer { }

internal enum EDecimalSeparatorOption
{
    Point = 1,
    Comma = 2
}

namespace Indexer
{
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Value { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct LocalizedValue { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Generator
    {
        // The generator at offset 0, the copied column name at offset 8.
        [StructLayout(LayoutKind.Sequential, Size = 96)] internal struct ColInfo { }
        [StructLayout(LayoutKind.Sequential, Size = 96)] internal struct MaterialColInfo { }
        [StructLayout(LayoutKind.Sequential, Size = 96)] internal struct MaterialRefColInfo { }
    }
}

namespace Translators
{
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CTocTranslator { }
}

namespace C4.Marshal
{
}
