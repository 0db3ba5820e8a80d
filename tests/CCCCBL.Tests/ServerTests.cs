/*
 * Tests drive Module1's functions against an XML content store that TestStore.Use writes to a temp
 * folder before each test. Each test builds the store with Store(), passes arguments as unmanaged
 * UTF-16 strings, and then checks the return values or re-reads the rewritten store file. The
 * module caches what it reads from the store. A rewrite of the file is therefore seen only after
 * InvalidateContentCache or ReleaseCentrumState, and Use calls the former so each test starts from
 * its own fresh store.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;
using Xunit;

public unsafe class ServerTests
{
    const string Lib = "{11111111-1111-1111-1111-111111111111}";
    const string Fam = "{aaaaaaaa-0000-0000-0000-000000000001}";
    const string Bare = "{aaaaaaaa-0000-0000-0000-000000000002}";
    /// <summary>
    /// The HRESULT E_FAIL value, which Resolve returns unchanged when resolution fails.
    /// </summary>
    const int E_FAIL = -2147467259;

    /// <summary>
    /// Copies the text into unmanaged memory as null-terminated UTF-16 and hands the pointer over
    /// as char*, the form the module's exported functions take.
    /// </summary>
    static char* Str(string text) => (char*)Marshal.StringToHGlobalUni(text);

    /// <summary>
    /// The payload is the text as UTF-8, Base64-encoded, and the namespace is the one the module
    /// itself writes packets in, so the module treats these packets as its own.
    /// </summary>
    static string Packet(string aspect, string index, string text) =>
        "<Packet Aspect='" + aspect + "' Namespace='" + TestStore.Ns + "' Index='" + index + "' Format='XML'>" + TestStore.Base64(text) + "</Packet>";

    /// <summary>
    /// Holds one library with the given Id and a category nested in another, where the inner one
    /// references Fam. Fam is written upper-case, so lookups must ignore case, and carries seven
    /// packets, including a Template whose index climbs out of the target folder. Bare has only
    /// NewFamilyXML.
    /// </summary>
    static string Store(int id = 7) =>
        "<ContentServer><Library InternalName='" + Lib + "' Id='" + id + "' Name='Lib A' DisplayName='A'><Categories>" +
        "<Category InternalName='{22222222-2222-2222-2222-222222222222}' Domain='D'><Category InternalName='{33333333-3333-3333-3333-333333333333}' Domain='D'>" +
        "<FamilyReference InternalName='" + Fam + "'/></Category></Category></Categories><Families>" +
        "<Family InternalName='" + Fam.ToUpper() + "' DisplayName='Bolt'>" + Packet("NewFamilyXML", "", "<Family/>") + Packet("FamilyStrings", "en-US", "<S/>") +
        Packet("FamilyStrings", "de-DE", "<T/>") + Packet("Icon", "", "ICON") + Packet("Template", "bolt.ipt", "TPL") + Packet("Template", "../evil.ipt", "EVIL") +
        Packet("ClientRevision", "", "<ClientRevision ClientFamilyRevision='c-3' SourceFamilyRevision='s-2'/>") + "</Family>" +
        "<Family InternalName='" + Bare + "' DisplayName='Bare'>" + Packet("NewFamilyXML", "", "<Family/>") + "</Family></Families></Library></ContentServer>";

    static string StoreFile() => Environment.GetEnvironmentVariable("CONTENT_SERVER_STORE");

    /// <summary>
    /// Folds both outcomes into one int: the library id when hr is 0, otherwise hr itself. For
    /// example, Lib gives 7 and an unknown GUID gives E_FAIL.
    /// </summary>
    static int Resolve(string id)
    {
        int longId = -1;
        int hr = Module1.ResolveLibraryLongId(Str(id), &longId);
        return hr == 0 ? longId : hr;
    }

    /// <summary>
    /// Lists "aspect:index" pairs of the first object's first type in stored order; an empty index
    /// yields "NewFamilyXML:".
    /// </summary>
    static string[] Aspects(Package package) => package.Objects[0].ObjectTypes[0].PacketsRef.Select(p => p.PacketAspect + ":" + p.Index).ToArray();

    [Fact]
    public void DeleteLibraryObjectRemovesFamilyAndItsReferences()
    {
        TestStore.Use(Store());
        // A family id that is not a GUID is rejected.
        Assert.False(Module1.DeleteLibraryObject(Str("Lib A"), Str("not a guid")));
        Assert.True(Module1.DeleteLibraryObject(Str("Lib A"), Str(Fam)));
        string written = File.ReadAllText(StoreFile());
        // Checked case-insensitively because the family sits in the store upper-case; the
        // FamilyReference must go as well.
        Assert.DoesNotContain("aaaaaaaa-0000-0000-0000-000000000001", written, StringComparison.OrdinalIgnoreCase);
        Assert.Contains(Bare, written);
        // The family is already gone, so a second delete fails, as does a library name that does
        // not exist.
        Assert.False(Module1.DeleteLibraryObject(Str("Lib A"), Str(Fam)));
        Assert.False(Module1.DeleteLibraryObject(Str("Lib B"), Str(Bare)));
    }

    [Fact]
    public void DeleteLibraryCategoryRemovesCategoryWithWhatItHolds()
    {
        TestStore.Use(Store());
        Assert.False(Module1.DeleteLibraryCategory(Str("Lib A"), Str("{44444444-4444-4444-4444-444444444444}"), Str("D")));
        // Deleting the outer category also removes the nested one and its FamilyReference, while
        // the Bolt family itself stays.
        Assert.True(Module1.DeleteLibraryCategory(Str("Lib A"), Str("{22222222-2222-2222-2222-222222222222}"), Str("D")));
        string written = File.ReadAllText(StoreFile());
        Assert.DoesNotContain("<Category", written);
        Assert.DoesNotContain("FamilyReference", written);
        Assert.Contains("Bolt", written);
    }

    [Fact]
    public void ResolveLibraryLongIdGivesIdOrEFail()
    {
        TestStore.Use(Store());
        Assert.Equal(7, Resolve(Lib));
        // Empty, truncated and unknown GUIDs all give E_FAIL.
        Assert.Equal(E_FAIL, Resolve(""));
        Assert.Equal(E_FAIL, Resolve("{1111"));
        Assert.Equal(E_FAIL, Resolve("{11111111-1111-1111-1111-111111111112}"));
    }

    [Fact]
    public void SaveFamilyIconWritesIconBytes()
    {
        string folder = TestStore.Use(Store());
        string file = Path.Combine(folder, "icon.bmp");
        Assert.True(Module1.SaveFamilyIcon(Str("Lib A"), Str(Fam), Str(file)));
        Assert.Equal("ICON", File.ReadAllText(file));
        // Neither an empty library name nor a family without an Icon packet writes a file.
        Assert.False(Module1.SaveFamilyIcon(Str(""), Str(Fam), Str(file + "2")));
        Assert.False(Module1.SaveFamilyIcon(Str("Lib A"), Str(Bare), Str(file + "3")));
        Assert.False(File.Exists(file + "2") || File.Exists(file + "3"));
    }

    [Fact]
    public void ExportFamilyTemplatesWritesOnlyTemplatesInsideFolder()
    {
        string folder = TestStore.Use(Store());
        string target = Path.Combine(folder, "out");
        Assert.True(Module1.ExportFamilyTemplates(Str("Lib A"), Str(Fam), Str(target)));
        Assert.Equal(new[] { "bolt.ipt" }, Directory.GetFiles(target).Select(Path.GetFileName).ToArray());
        Assert.Equal("TPL", File.ReadAllText(Path.Combine(target, "bolt.ipt")));
        // The "../evil.ipt" index would land in folder itself if it were followed.
        Assert.False(File.Exists(Path.Combine(folder, "evil.ipt")));
    }

    [Fact]
    public void OutsideChangeIsSeenOnlyAfterInvalidating()
    {
        TestStore.Use(Store());
        Assert.Equal(7, Resolve(Lib));
        File.WriteAllText(StoreFile(), Store(9));
        // The cached store still answers 7 after the file changed.
        Assert.Equal(7, Resolve(Lib));
        Module1.InvalidateContentCache();
        Assert.Equal(9, Resolve(Lib));
        File.WriteAllText(StoreFile(), Store(11));
        // Releasing state with null also drops the cache.
        Module1.ReleaseCentrumState(null);
        Assert.Equal(11, Resolve(Lib));
    }

    [Fact]
    public void ClientRevisionIsReadFromAndWrittenIntoItsPacket()
    {
        TestStore.Use(Store());
        Package package = Module1.GetContentPackage("Lib A", new Guid(Fam));
        Assert.Equal("s-2", Module1.GetSourceFamilyRevision(null, package));
        Assert.Equal("c-3", Module1.GetClientFamilyRevision(new SignInUtil(), new Guid(Fam), "Lib A"));
        Assert.Null(Module1.GetClientFamilyRevision(new SignInUtil(), new Guid(Bare), "Lib A"));
        Assert.True(Module1.SetClientRevisionAspect(null, package, "c-9", "s-9"));
        Assert.Equal("s-9", Module1.GetSourceFamilyRevision(null, package));
        Assert.True(Module1.HasSourceRevision(package));
        // A source revision already present is kept: the value stays s-9 and the package still has
        // exactly one ClientRevision packet.
        Assert.True(Module1.UpdateClientRevision(package, "s-new"));
        Assert.Equal("s-9", Module1.GetSourceFamilyRevision(null, package));
        Assert.Single(package.Objects[0].ObjectTypes[0].PacketsRef, p => p.PacketAspect == "ClientRevision");

        Package bare = Module1.GetContentPackage("Lib A", new Guid(Bare));
        Assert.False(Module1.HasSourceRevision(bare));
        Assert.Null(Module1.GetSourceFamilyRevision(null, bare));
        // With no ClientRevision packet, UpdateClientRevision adds one holding the given source
        // revision.
        Module1.UpdateClientRevision(bare, "s-new");
        Assert.Equal("s-new", Module1.GetSourceFamilyRevision(null, bare));
        Assert.Null(Module1.GetContentPackage("Lib A", Guid.NewGuid()));
    }

    [Fact]
    public void FamilyPackagesHoldTheNamedPackets()
    {
        TestStore.Use(Store());
        Package all = Module1.GetFamilyPackage(new SignInUtil(), "Lib A", Str(Fam));
        Assert.Equal(7, Aspects(all).Length);
        // Copying keeps only the NewFamilyXML and FamilyStrings packets, in stored order.
        Assert.Equal(new[] { "NewFamilyXML:", "FamilyStrings:en-US", "FamilyStrings:de-DE" }, Aspects(Module1.CopyFamilyPackets(all)));
        Assert.Null(Module1.GetFamilyPackage(new SignInUtil(), "Lib B", Str(Fam)));

        // Only the first pointer-sized slot of the 8-byte block is filled, with the library name,
        // and BuildFamilyPackage reads the library from that block.
        var library = (C4.Library*)Marshal.AllocHGlobal(8);
        *(char**)library = Str("Lib A");
        Package built = Module1.BuildFamilyPackage(new SignInUtil(), library, Str(Fam));
        Assert.Equal(new[] { "NewFamilyXML:", "FamilyStrings:en-US", "FamilyStrings:de-DE" }, Aspects(built));
        // Looks up the de-DE strings packet under the first packet's namespace and expects its
        // decoded bytes to be "<T/>".
        Assert.Equal("<T/>", Encoding.UTF8.GetString(built.Objects[0].ObjectTypes[0].GetPacket("FamilyStrings", built.Objects[0].ObjectTypes[0].PacketsRef[0].Namespace, "de-DE").Data.Bytes));
        Assert.Null(Module1.BuildFamilyPackage(new SignInUtil(), library, Str(Guid.NewGuid().ToString())));
    }
}
