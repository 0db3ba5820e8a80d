using System;
using System.Linq;

/// <summary>The copy and move jobs' commands.</summary>
internal static unsafe partial class Program
{
    // copy TARGET SOURCES FAMILY...: copies the families from the source libraries (comma-separated
    // ids, or * for every available library) into the target library; prints the ids of those copied.
    static void CopyFamilies(string[] a)
    {
        string target = a[1], sources = a[2];
        string[] familyIds = a.Skip(3).ToArray();
        var proc = new C4.CopyFamToLibProc(new SignInUtil().GetSecurityContext(), false, null);
        bool cancel = false;
        string[] retFams = null;
        proc.CopyFamilies(familyIds, sources.Split(','), target, sources == "*", ref cancel, ref retFams);
        Console.WriteLine("copied " + retFams.Length + ": " + string.Join(" ", retFams));
    }
}
