using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The host's part: each command makes what the CAD host would hand in (a business-logic block,
/// BSTR-like strings), calls the library's entry function and prints what came back.
/// </summary>
internal static unsafe partial class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Example.exe COMMAND ARGS (see README.md)");
            return 2;
        }
        CClientBusinessLogic* logic = (CClientBusinessLogic*)Marshal.AllocHGlobal(sizeof(CClientBusinessLogic));
        string[] a = args;
        switch (a[0])
        {
            // Content server jobs.
            case "delete-object": Console.WriteLine(Module1.DeleteLibraryObject(Str(a[1]), Str(a[2]))); break;
            case "delete-category": Console.WriteLine(Module1.DeleteLibraryCategory(Str(a[1]), Str(a[2]), Str(a[3]))); break;
            case "resolve-library": ResolveLibrary(a[1]); break;
            case "save-icon": Console.WriteLine(Module1.SaveFamilyIcon(Str(a[1]), Str(a[2]), Str(a[3]))); break;
            case "export-templates": Console.WriteLine(Module1.ExportFamilyTemplates(Str(a[1]), Str(a[2]), Str(a[3]))); break;
            case "invalidate": Invalidate(a[1], a[2]); break;
            case "revision": Revision(a[1], a[2]); break;
            case "family-package": PrintPackage(Module1.GetFamilyPackage(new SignInUtil(), a[1], Str(a[2]))); break;
            case "build-package": BuildPackage(a[1], a[2]); break;
            // Copy and move.
            // Categories, new families, private cache, TOC translator.
            // Engine jobs.
            default:
                Console.Error.WriteLine("unknown command: " + a[0]);
                return 2;
        }
        return 0;
    }

    /// <summary>A NUL-ended UTF-16 copy of the text, as a BSTR argument is read.</summary>
    static char* Str(string text) => (char*)Marshal.StringToHGlobalUni(text);

    static string Text(char* text) => text == null ? "(null)" : new string(text);

    static string Hr(int hr) => "0x" + hr.ToString("X8");
}
