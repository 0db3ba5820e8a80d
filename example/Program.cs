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
