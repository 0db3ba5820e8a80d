/*
 * These commands hand the native entry functions the blocks the host would supply. UserInfo passes
 * the addresses of locals so the call can fill them, Catalog lays out a two-word string array on
 * the stack, and App runs an application block through message map, run and exit in that order.
 */
using System;
using System.Runtime.InteropServices;

internal static unsafe partial class Program
{
    static void UserInfo(CClientBusinessLogic* logic)
    {
        long id;
        char* ticket = null, host = null, name = null, password = null, vault = null;
        AccessOptionEnum access;
        bool canEdit;
        int hr = Module1.GetUserSecurityInfo(logic, &id, (ATL.StringHandle*)&ticket, (ATL.StringHandle*)&host, (ATL.StringHandle*)&name, (ATL.StringHandle*)&password, (ATL.StringHandle*)&vault, &access, &canEdit);
        Console.WriteLine(Hr(hr) + " id=" + id + " ticket=" + Text(ticket) + " host=" + Text(host) + " user=" + Text(name) + " password=" + Text(password) + " vault=" + Text(vault) + " access=" + access + " canEdit=" + canEdit);
    }

    // catalog: the library ids after the command as a CStringArray (element buffer, count).
    static void Catalog(string[] a)
    {
        // The buffer has one slot more than needed because args[0] is the command name. Each id is
        // shifted down one slot.
        IntPtr* buffer = stackalloc IntPtr[a.Length];
        for (int i = 1; i < a.Length; i++)
            buffer[i - 1] = (IntPtr)Str(a[i]);
        // The array holds the element buffer's address, then the count. For example, "catalog A B"
        // gives a count of 2.
        long* array = stackalloc long[2];
        array[0] = (long)buffer;
        array[1] = a.Length - 1;
        char* toc = null;
        Console.WriteLine(Module1.TryLoadLibraryCatalog(null, (CStringArray*)array, Str(""), Str(""), (CComBSTR*)&toc));
        Console.WriteLine(Text(toc));
    }

    // app: the application block as the host's MFC loader would make it.
    static void App()
    {
        // The same block is passed to all three calls in order, and exit comes last.
        CCCCBLApp* app = (CCCCBLApp*)Marshal.AllocHGlobal(sizeof(CCCCBLApp));
        Console.WriteLine("message map: " + (Module1.GetMessageMap(app) != null));
        Console.WriteLine("run: " + Module1.RunAppInstance(app));
        Module1.ExitAppInstance(app);
        Console.WriteLine("exited");
    }
}
