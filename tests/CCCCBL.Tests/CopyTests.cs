/*
 * Exercises copying and moving content between two libraries of a file-backed store that TestStore
 * builds. Each test rebuilds the store, then drives either ManageFamiliesChanges with a
 * ChangeDescription XML or CopyFamToLibProc.CopyFamilies. Afterwards it reloads the file named by
 * CONTENT_SERVER_STORE and checks the result by XPath. CONTENT_LIBRARIES limits which libraries
 * may be used, so it is cleared before each setup and reset after it is used.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using Xunit;

public unsafe class CopyTests
{
    const string A = "{aaaaaaaa-0000-0000-0000-000000000001}", B = "{bbbbbbbb-0000-0000-0000-000000000002}";
    static readonly string Ns = TestStore.Ns;

    /// <summary>
    /// The number is written as a single trailing digit, so only n from 0 to 9 gives a valid id.
    /// For example, Id('c', 2) is {c0000000-0000-0000-0000-000000000002}.
    /// </summary>
    static string Id(char kind, int n) => "{" + kind + "0000000-0000-0000-0000-00000000000" + n + "}";

    static string Cat(int n, string inner) => $"<Category InternalName='{Id('c', n)}' DisplayName='C{n}' Domain='D' Hidden='false'>{inner}</Category>";

    static string Ref(int n) => $"<FamilyReference InternalName='{Id('f', n)}'/>";

    /// <summary>
    /// Packet payloads are Base64 text from TestStore. The ClientRevision packet is added only when
    /// a revision is given.
    /// </summary>
    static string Fam(int n, string modified, string revision = null) =>
        $"<Family InternalName='{Id('f', n)}' DisplayName='F{n}' SourceMoniker='' LastModifiedTime='{modified}'>" +
        $"<Packet Aspect='NewFamilyXML' Namespace='{Ns}' Index='' Format='XML'>{TestStore.Base64("<Family N='" + n + "'/>")}</Packet>" +
        (revision == null ? "" : $"<Packet Aspect='ClientRevision' Namespace='{Ns}' Index='' Format='XML'>{TestStore.Base64(revision)}</Packet>") + "</Family>";

    // Library A: C1 { C2 { F1, C3 { F2 } }, C4 { C5 { F3 } } }; library B holds F3 unchanged.
    static void Use()
    {
        // Clears any restriction a previous test left, so both libraries can be reached.
        Environment.SetEnvironmentVariable("CONTENT_LIBRARIES", null);
        TestStore.Use("<ContentServer>" +
            $"<Library InternalName='{A}' Id='1' Name='LibA'><Categories>{Cat(1, Cat(2, Ref(1) + Cat(3, Ref(2))) + Cat(4, Cat(5, Ref(3))))}</Categories>" +
            $"<Families>{Fam(1, "t1", "<ClientRevision ClientFamilyRevision='r1' SourceFamilyRevision='r0'/>")}{Fam(2, "t2")}{Fam(3, "t3")}</Families></Library>" +
            $"<Library InternalName='{B}' Id='2' Name='LibB'><Categories/><Families>{Fam(3, "t3")}</Families></Library></ContentServer>");
    }

    /// <summary>
    /// Reads the file again because the code under test writes its changes to disk, not to a shared
    /// document.
    /// </summary>
    static XmlDocument Reload()
    {
        var store = new XmlDocument();
        store.Load(Environment.GetEnvironmentVariable("CONTENT_SERVER_STORE"));
        return store;
    }

    /// <summary>
    /// Returns 0 on success and 1 when the request is rejected. The item may be either a category
    /// or a family.
    /// </summary>
    static int Manage(string action, string source, string target, string containing, string item) =>
        Module1.ManageFamiliesChanges((char*)Marshal.StringToHGlobalUni(
            $"<ChangeDescription Action='{action}' SourceLibrary='{source}' TargetLibrary='{target}' ContainingCategory='{containing}'><Item InternalName='{item}'/></ChangeDescription>"), null);

    /// <summary>
    /// Selects the library by its Name, not by its InternalName.
    /// </summary>
    static XmlElement Node(XmlDocument store, string lib, string path) => (XmlElement)store.SelectSingleNode($"//Library[@Name='{lib}']/{path}");

    [Fact]
    public void CopyOfCategoryTakesItsFamiliesAndNestedCategory()
    {
        Use();
        // Copying C2 out of containing category C1 recreates the C1/C2 path in B. It takes C2's
        // family F1 and the nested C3 with F2, but not the sibling C4.
        Assert.Equal(0, Manage("Copy", A, B, Id('c', 1), Id('c', 2)));
        XmlDocument store = Reload();
        Assert.NotNull(Node(store, "LibB", $"Categories/Category[@InternalName='{Id('c', 1)}']/Category[@InternalName='{Id('c', 2)}']/FamilyReference[@InternalName='{Id('f', 1)}']"));
        Assert.NotNull(Node(store, "LibB", $"Categories//Category[@InternalName='{Id('c', 3)}']/FamilyReference[@InternalName='{Id('f', 2)}']"));
        Assert.Null(Node(store, "LibB", $"Categories//Category[@InternalName='{Id('c', 4)}']"));
        // The copied family keeps its LastModifiedTime.
        Assert.Equal("t2", Node(store, "LibB", $"Families/Family[@InternalName='{Id('f', 2)}']").GetAttribute("LastModifiedTime"));
        Assert.Equal("<Family N='2'/>", DataOf(store, 2, "NewFamilyXML"));
        var revision = new XmlDocument();
        revision.LoadXml(DataOf(store, 1, "ClientRevision"));
        // SourceFamilyRevision stays r0, while the checks below expect ClientFamilyRevision to be
        // replaced by a GUID.
        Assert.Equal("r0", revision.DocumentElement.GetAttribute("SourceFamilyRevision"));
        Assert.True(Guid.TryParse(revision.DocumentElement.GetAttribute("ClientFamilyRevision"), out _));
        // A copy leaves the family in the source library.
        Assert.NotNull(Node(store, "LibA", $"Families/Family[@InternalName='{Id('f', 1)}']"));
    }

    static string DataOf(XmlDocument store, int fam, string aspect) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(
        Node(store, "LibB", $"Families/Family[@InternalName='{Id('f', fam)}']/Packet[@Aspect='{aspect}']").InnerText));

    [Fact]
    public void MoveOfFamilyDeletesEmptiedCategoriesUpToContainingOne()
    {
        Use();
        // Moves F3 with C4 as the containing category.
        Assert.Equal(0, Manage("Move", A, B, Id('c', 4), Id('f', 3)));
        XmlDocument store = Reload();
        Assert.Null(Node(store, "LibA", $"Families/Family[@InternalName='{Id('f', 3)}']"));
        // C5 held only F3, so it is deleted once emptied. C4, the containing category, stays in
        // place.
        Assert.Null(Node(store, "LibA", $"Categories//Category[@InternalName='{Id('c', 5)}']"));
        Assert.NotNull(Node(store, "LibA", $"Categories/Category/Category[@InternalName='{Id('c', 4)}']"));
        // The target gets the whole path down to the family, with C4 under the top category and C5
        // under C4.
        Assert.NotNull(Node(store, "LibB", $"Categories/Category/Category[@InternalName='{Id('c', 4)}']/Category[@InternalName='{Id('c', 5)}']/FamilyReference[@InternalName='{Id('f', 3)}']"));
    }

    [Fact]
    public void CopySkipsFamilyTheTargetHoldsUnchanged()
    {
        Use();
        bool cancel = false;
        string[] retFams = null;
        // B already holds F3 with the same LastModifiedTime t3, so F3 is skipped and only F1 comes
        // back in retFams.
        new C4.CopyFamToLibProc(new SignInUtil().GetSecurityContext(), false, null).CopyFamilies(new[] { Id('f', 3), Id('f', 1) }, new[] { A }, B, false, ref cancel, ref retFams);
        Assert.Equal(new[] { Id('f', 1) }, retFams);
        // Because F3 was skipped, its category C5 is not created in B either.
        Assert.Null(Node(Reload(), "LibB", $"Categories//Category[@InternalName='{Id('c', 5)}']"));
    }

    [Fact]
    public void UnknownActionOrLibraryGivesSFalse()
    {
        Use();
        // An unknown action is rejected.
        Assert.Equal(1, Manage("Rename", A, B, "", Id('f', 1)));
        // A target library that is not on the server is rejected.
        Assert.Equal(1, Manage("Copy", A, "{dddddddd-0000-0000-0000-000000000004}", "", Id('f', 1)));
        // Limiting the libraries to B makes the source A unavailable, so both entry points refuse
        // the copy.
        Environment.SetEnvironmentVariable("CONTENT_LIBRARIES", B);
        Assert.Equal(1, Manage("Copy", A, B, "", Id('f', 1)));
        bool cancel = false;
        string[] retFams = null;
        new C4.CopyFamToLibProc(new SignInUtil().GetSecurityContext(), false, null).CopyFamilies(new[] { Id('f', 1) }, new[] { A }, B, false, ref cancel, ref retFams);
        Assert.Empty(retFams);
        // Cleared before Reload so that the final check sees the store with no restriction in
        // place.
        Environment.SetEnvironmentVariable("CONTENT_LIBRARIES", null);
        Assert.Null(Node(Reload(), "LibB", $"Families/Family[@InternalName='{Id('f', 1)}']"));
    }
}
