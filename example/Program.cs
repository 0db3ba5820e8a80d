/*
 * Main dispatches on the first argument to a command. It converts string arguments with Str, calls
 * the matching entry function and prints what comes back. One business-logic block is allocated
 * before dispatch and shared by every engine command. The exit code is 2 when there are no
 * arguments or the command is unknown, and 0 otherwise. A missing argument throws
 * IndexOutOfRangeException out of Main.
 */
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
        // The block is allocated for every command, including those that never use it.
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
            case "revision": Revision(a); break;
            case "family-package": PrintPackage(Module1.GetFamilyPackage(new SignInUtil(), a[1], Str(a[2]))); break;
            case "build-package": BuildPackage(a[1], a[2]); break;
            // Copy and move.
            case "manage": Console.WriteLine(Hr(Module1.ManageFamilyChanges(logic, Str(File.ReadAllText(a[1])), null))); break;
            case "copy": CopyFamilies(a); break;
            // Categories, new families, private cache, TOC translator.
            case "parse-category": PrintCategory(Module1.ParseCategoryXml(Str(File.ReadAllText(a[1]))), ""); break;
            // The category id is optional. Without it the full tree is printed.
            case "convert-category": ConvertCategory(a[1], a.Length > 2 ? a[2] : null); break;
            case "create-family": CreateFamily(a[1], a[2]); break;
            // The entry gets a[2] before a[1], followed by the contents of the file named by a[3].
            case "cache-store": Console.WriteLine(Hr(Module1.StoreFamilyXml(null, Str(a[2]), Str(a[1]), Str(File.ReadAllText(a[3]))))); break;
            case "cache-lookup": CacheLookup(a[1]); break;
            case "cache-exists": CacheExists(a[1], a[2]); break;
            case "translate-toc": TranslateToc(a[1]); break;
            // Engine jobs.
            case "verify": Console.WriteLine(Hr(Module1.VerifyLibraryCenter(logic))); break;
            // bool.Parse accepts "true" or "false" in any case and throws FormatException on
            // anything else.
            case "apply-config": Console.WriteLine(Hr(Module1.ApplyLibraryConfigChanges(logic, bool.Parse(a[1]), bool.Parse(a[2])))); break;
            case "catalog": Catalog(a); break;
            case "check-moniker": Console.WriteLine(Module1.CheckLibraryMoniker(logic, Str(a[1]), Str(a[2]))); break;
            case "set-active": Console.WriteLine(Hr(Module1.SetFamilyActiveState(logic, Str(a[1]), Str(a[2]), bool.Parse(a[3])))); break;
            case "user-info": UserInfo(logic); break;
            case "app": App(); break;
            // The entry gets a[2] before a[1]. Only whether it returned a pointer is printed, as
            // "block" or "null".
            case "encapsulate": Console.WriteLine(Module1.EncapsulateFamily(logic, Module1.GetApplication(), 0, Str(a[2]), Str(a[1]), false, false) != null ? "block" : "null"); break;
            default:
                Console.Error.WriteLine("unknown command: " + a[0]);
                return 2;
        }
        return 0;
    }

    /// <summary>A NUL-ended UTF-16 copy of the text, as a BSTR argument is read.</summary>
    static char* Str(string text) => (char*)Marshal.StringToHGlobalUni(text);

    /// <summary>
    /// A null pointer prints "(null)". Otherwise characters are read up to the first NUL.
    /// </summary>
    static string Text(char* text) => text == null ? "(null)" : new string(text);

    /// <summary>
    /// The value is printed as eight uppercase hex digits. For example, 0 gives 0x00000000 and
    /// -2147467259 gives 0x80004005.
    /// </summary>
    static string Hr(int hr) => "0x" + hr.ToString("X8");
}
