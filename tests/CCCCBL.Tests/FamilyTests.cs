/*
 * Covers publishing families and the helpers around them. CreateFamilyFromIpt takes a family XML
 * and a folder holding the referenced files, builds a package and writes it into library Dst of a
 * TestStore store. GetContentPackage then reads the packets back by aspect and index. Further
 * tests cover the update builders driven by EditStatus, the folder-based private cache, and the
 * TOC translation that moves families out of the category tree.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;
using Xunit;

public unsafe class FamilyTests
{
    static readonly string Ns = TestStore.Ns;
    /// <summary>
    /// The signed value of 0x80004005, the same code EngineTests calls E_FAIL.
    /// </summary>
    const int Fail = -2147467259;
    static readonly string Fam = G(9);

    static string G(int n) => CategoryTests.G(n);

    static char* Str(string text) => (char*)Marshal.StringToHGlobalUni(text);

    /// <summary>
    /// Builds a two-level category path, G(1) above G(2). The leaf carries Domain 'Fa', and the
    /// template file name comes from the caller.
    /// </summary>
    static string NewFamily(string template, string extra = "") => "<Family InternalName='" + Fam + "' Library='Dst' HealthStatus='2'" + extra
        + "><Thumbnail><File FullFileName='t.png'/></Thumbnail><FamilyTemplates><FamilyTemplate FileName='" + template + "' Name='Main'/></FamilyTemplates><Categories>"
        + "<Category InternalName='" + G(1) + "'><Category InternalName='" + G(2) + "' Domain='Fa'/></Category></Categories></Family>";

    static string Use(string source = "")
    {
        string folder = TestStore.Use("<ContentServer>" + source + "<Library Name='Dst'/></ContentServer>");
        // Writes t.png and bolt.ipt into the store folder so the thumbnail and bolt.ipt can be
        // found. no.ipt is never written.
        File.WriteAllText(folder + "/t.png", "png");
        File.WriteAllText(folder + "/bolt.ipt", "part");
        return folder;
    }

    /// <summary>
    /// Without a source library, the overload taking an Application is called with null. With one,
    /// the C4.Library overload is used. ret is an 8-byte slot that receives a pointer to the new
    /// family's id; it stays 0 on failure, which gives id null.
    /// </summary>
    static int Create(string xml, string folder, C4.Library* source, out string id)
    {
        long ret = 0;
        var r = (ATL.StringHandle*)&ret;
        int hr = source == null ? Module1.CreateFamilyFromIpt(Str(xml), Str(folder), (Application*)null, r) : Module1.CreateFamilyFromIpt(Str(xml), Str(folder), source, null, r);
        id = Marshal.PtrToStringUni((IntPtr)ret);
        return hr;
    }

    /// <summary>
    /// Reads the first object type of Dst's package for this family and picks the packet by aspect,
    /// namespace and optional index.
    /// </summary>
    static PackagePacket Get(string aspect, string index = null) => Module1.GetContentPackage("Dst", new Guid(Fam)).Objects[0].ObjectTypes[0].GetPacket(aspect, Ns, index);

    static string Xml(string aspect, string index = null) => Get(aspect, index).Data.GetDataXML().DocumentElement.OuterXml;

    [Fact]
    public void CreateFamilyPublishesUnderTheLeafOrNothing()
    {
        string folder = Use();
        Assert.Equal(Fail, Create(NewFamily("no.ipt"), folder, null, out string id));
        // On failure nothing is written at all: the store file does not even contain the text
        // "Family".
        Assert.True(id == null && !File.ReadAllText(folder + "/store.xml").Contains("Family"));
        Assert.Equal(0, Create(NewFamily("bolt.ipt"), folder, null, out id));
        Assert.Equal(Fam, id);
        // Three bytes, the length of the "png" text written to t.png.
        Assert.Equal(3, Get("Icon").Data.Bytes.Length);
        // The template index is the template Name plus the file's extension, and the format is
        // that extension in capitals.
        Assert.Equal("IPT", Get("Template", "Main.ipt").Data.Format);
        Assert.Equal("<HealthStatus Value=\"2\" />", Xml("HealthStatus"));
        // The FamilyParameters packet is indexed by the leaf category's Domain and names the leaf
        // category.
        Assert.Contains(G(2), Xml("FamilyParameters", "Fa"));
        Assert.Contains(Fam, Xml("NewFamilyXML"));
        var store = new XmlDocument();
        store.Load(folder + "/store.xml");
        // The family reference is placed under the leaf category, one level below the top
        // category.
        Assert.NotNull(store.SelectSingleNode("//Category/Category/FamilyReference[@InternalName='" + Fam + "']"));
    }

    [Fact]
    public void CreateFamilyStartsFromTheSourceFamily()
    {
        // The source family in Src supplies a FamilyStrings packet and a ClientRevision whose
        // client revision is r1.
        string folder = Use("<Library Name='Src'><Families><Family InternalName='" + G(6) + "'>" + "<Packet Aspect='FamilyStrings'>" + TestStore.Base64("<S/>")
            + "</Packet><Packet Aspect='ClientRevision'>" + TestStore.Base64("<ClientRevision ClientFamilyRevision='r1'/>") + "</Packet>" + "</Family></Families></Library>");
        char* name = Str("Src");
        var source = (C4.Library*)&name;
        // SourceFamily names the family to start from, and the library behind the pointer is where
        // it is looked up.
        Assert.Equal(0, Create(NewFamily("bolt.ipt", " SourceFamily='" + G(6) + "'"), folder, source, out string id));
        Assert.Equal("<S />", Xml("FamilyStrings"));
        // The source's ClientFamilyRevision r1 is recorded as the new family's
        // SourceFamilyRevision.
        Assert.Contains("SourceFamilyRevision=\"r1\"", Xml("ClientRevision"));
    }

    [Fact]
    public void UpdateBuildersFollowEditStatus()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<F EditStatus='0'><Thumbnail><File FullFileName='/no.png'/></Thumbnail><FamilyTemplates><FamilyTemplate FileName='/no.ipt'/></FamilyTemplates></F>");
        XmlElement f = doc.DocumentElement;
        Package package = Module1.CreateFamilyPackage();
        package.Objects[0].ObjectTypes[0].AddPacket("HealthStatus", Ns);
        // With EditStatus 0, all three builders succeed even though the referenced files do not
        // exist.
        Assert.True(Module1.UpdateThumbnail(true, f, package) && Module1.UpdateTemplates(true, f, package) && Module1.UpdateHealthStatus(true, f, package));
        // The HealthStatus packet added above has been removed, so no packet is left.
        Assert.Empty(package.Objects[0].ObjectTypes[0].PacketsRef);
        f.SetAttribute("EditStatus", "3");
        // With EditStatus 3, the missing files make both builders fail, and the thumbnail builder
        // also removes the Thumbnail element.
        Assert.False(Module1.UpdateThumbnail(true, f, package) || Module1.UpdateTemplates(true, f, package));
        Assert.Null(f["Thumbnail"]);
    }

    [Fact]
    public void PrivateCacheStoresAndLooksUp()
    {
        // A fresh folder for each run, so no earlier cache entry can answer the lookups.
        Environment.SetEnvironmentVariable("PRIVATE_CACHE_FOLDER", Path.GetTempPath() + Guid.NewGuid());
        // The cache methods are called on a null instance.
        CPrivateCache* c = null;
        string f = "<F InternalName='" + Fam + "' Library='L", xml = f + "1'><T/></F>";
        char* ret = null;
        short exists = 0;
        // Before anything is stored, the lookup fails with Fail rather than reporting that the
        // family is absent.
        Assert.Equal(Fail, Module1.CheckFamilyExists(c, Str("L1"), Str(Fam), &exists));
        Assert.Equal(0, Module1.StoreFamilyXml(c, Str(Fam), Str("L1"), Str(xml)));
        Assert.Equal(0, Module1.CheckFamilyExists(c, Str("L1"), Str(Fam), &exists));
        Assert.Equal(-1, exists);
        // The lookup matches on InternalName and Library and returns the full stored XML,
        // including its child elements.
        Assert.Equal(0, Module1.LookupFamilyByXml(c, Str(f + "1'/>"), &ret));
        Assert.Equal(xml, new string(ret));
        // The same family id under library L2 finds nothing.
        Assert.Equal(Fail, Module1.LookupFamilyByXml(c, Str(f + "2'/>"), &ret));
    }

    [Fact]
    public void TranslateTocMovesFamilies()
    {
        char* ret = null;
        string f = "<Family InternalName='f' Library='L'/>";
        // Each nested Family becomes a FamilyReference carrying only InternalName. A single copy
        // of the family, with its Library, goes into a Families element appended to the root, even
        // though it appeared twice.
        Assert.True(Module1.TranslateTocString(null, Str("<T><Categories><Category>" + f + "<Category>" + f + "</Category></Category></Categories></T>"), &ret));
        Assert.Equal("<T><Categories><Category><FamilyReference InternalName=\"f\" /><Category><FamilyReference InternalName=\"f\" /></Category></Category></Categories>"
            + "<Families><Family InternalName=\"f\" Library=\"L\" /></Families></T>", new string(ret));
        // Malformed XML returns false.
        Assert.False(Module1.TranslateTocString(null, Str("<T><Category>"), &ret));
    }
}
