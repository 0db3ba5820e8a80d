using System;
using System.IO;
using System.Runtime.InteropServices;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;

/// <summary>The content server jobs' commands.</summary>
internal static unsafe partial class Program
{
    static void ResolveLibrary(string libraryId)
    {
        int id = 0;
        int hr = Module1.ResolveLibraryLongId(Str(libraryId), &id);
        Console.WriteLine(Hr(hr) + " id " + id);
    }

    // Resolves the library id, puts the second store file in place of the store (as another process
    // would), resolves again, releases the centre's state and resolves once more.
    static void Invalidate(string libraryId, string newStore)
    {
        ResolveLibrary(libraryId);
        File.Copy(newStore, Environment.GetEnvironmentVariable("CONTENT_SERVER_STORE"), true);
        ResolveLibrary(libraryId);
        Module1.ReleaseCentrumState(null);
        ResolveLibrary(libraryId);
    }

    // With the two revisions after the family id, tags the fetched package (SetClientRevisionAspect)
    // and prints its result and the package's source revision again.
    static void Revision(string[] a)
    {
        string library = a[1], familyId = a[2];
        Package package = Module1.GetContentPackage(library, new Guid(familyId));
        Console.WriteLine("source revision: " + (Module1.GetSourceFamilyRevision(null, package) ?? "(null)"));
        Console.WriteLine("client revision: " + (Module1.GetClientFamilyRevision(new SignInUtil(), new Guid(familyId), library) ?? "(null)"));
        Console.WriteLine("has source revision: " + (package == null ? "(null)" : Module1.HasSourceRevision(package).ToString()));
        if (a.Length > 4)
        {
            Console.WriteLine(Module1.SetClientRevisionAspect(null, package, a[3], a[4]));
            Console.WriteLine("source revision: " + (Module1.GetSourceFamilyRevision(null, package) ?? "(null)"));
        }
    }

    static void PrintPackage(Package package)
    {
        if (package == null)
        {
            Console.WriteLine("(null)");
            return;
        }
        foreach (PackagePacket packet in package.Objects[0].ObjectTypes[0].PacketsRef)
        {
            Console.WriteLine(packet.PacketAspect + " [" + packet.Index + "] " + packet.Data.Format + " " + (packet.Data.Bytes?.Length ?? 0) + " bytes");
        }
    }

    // The source library is a C4.Library block holding its attach name.
    static void BuildPackage(string library, string familyId)
    {
        IntPtr block = Marshal.AllocHGlobal(8);
        Marshal.WriteIntPtr(block, Marshal.StringToHGlobalUni(library));
        Package package = Module1.BuildFamilyPackage(new SignInUtil(), (C4.Library*)block, Str(familyId));
        PrintPackage(package);
        Console.WriteLine("copied:");
        PrintPackage(package == null ? null : Module1.CopyFamilyPackets(package));
    }
}
