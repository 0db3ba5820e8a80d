/*
 * Drives Module1's client business-logic entry points against a two-library store. LibA lists F1
 * under one category, while LibB holds F2 only in its families. Store() sets CONTENT_LIBRARIES and
 * writes the store through TestStore, optionally signed in as a named user, and Dispose clears the
 * variable after each test. Most calls return HRESULT-style ints, with 0 for success and 1 for a
 * "no" answer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Xunit;

public unsafe class EngineTests : IDisposable
{
    const string A = "{11111111-1111-1111-1111-111111111111}", B = "{22222222-2222-2222-2222-222222222222}";
    const string F1 = "{aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa}", F2 = "{bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb}";
    /// <summary>
    /// LibA references F1 from a category, while LibB lists F2 only under Families. The catalog
    /// test therefore counts two families and one category.
    /// </summary>
    const string Xml = "<ContentServer><Library InternalName='" + A + "' Id='1' Name='LibA'><Categories><Category InternalName='{33333333-3333-3333-3333-333333333333}'>"
        + "<FamilyReference InternalName='" + F1 + "'/></Category></Categories><Families><Family InternalName='" + F1 + "'/></Families></Library>"
        + "<Library InternalName='" + B + "' Id='2' Name='LibB'><Families><Family InternalName='" + F2 + "'/></Families></Library></ContentServer>";
    const int E_FAIL = unchecked((int)0x80004005), E_UNEXPECTED = unchecked((int)0x8000FFFF);
    /// <summary>
    /// An 8-byte unmanaged block used only as the instance pointer. It is never initialised or
    /// freed.
    /// </summary>
    readonly CClientBusinessLogic* logic = (CClientBusinessLogic*)Marshal.AllocHGlobal(8);

    public void Dispose() => Environment.SetEnvironmentVariable("CONTENT_LIBRARIES", null);

    static char* S(string s) => (char*)Marshal.StringToHGlobalUni(s);

    static string Store(string user = null, string libraries = null)
    {
        // Set before the store is written, so the library list is in effect for the calls that
        // follow.
        Environment.SetEnvironmentVariable("CONTENT_LIBRARIES", libraries);
        return Path.Combine(TestStore.Use(Xml, user), "store.xml");
    }

    [Fact]
    public void VerifyLibraryCenterKeepsItsConfigurationUntilApplied()
    {
        Store(null, A + ";" + B);
        // Applying with the first flag set records the configured list A;B, so the verification
        // that follows succeeds.
        Assert.Equal(0, Module1.ApplyLibraryConfigChanges(logic, true, false));
        Assert.Equal(0, Module1.VerifyLibraryCenter(logic));
        // Changing the variable does not affect VerifyLibraryCenter until the new list is applied.
        Environment.SetEnvironmentVariable("CONTENT_LIBRARIES", A + ";{44444444-4444-4444-4444-444444444444}");
        Assert.Equal(0, Module1.VerifyLibraryCenter(logic));
        // The new list names a library the server lacks, so applying fails. From then on,
        // verification reports the same error.
        Assert.Equal(E_UNEXPECTED, Module1.ApplyLibraryConfigChanges(logic, true, false));
        Assert.Equal(E_UNEXPECTED, Module1.VerifyLibraryCenter(logic));
    }

    [Fact]
    public void ApplyLibraryConfigChangesNeedsAChangeAndTheAnonymousSignIn()
    {
        Store("alice");
        // With both flags false there is nothing to apply, so even a named user gets 0.
        Assert.Equal(0, Module1.ApplyLibraryConfigChanges(logic, false, false));
        // The second flag fails with E_FAIL while a named user is signed in. It succeeds only for
        // the anonymous sign-in.
        Assert.Equal(E_FAIL, Module1.ApplyLibraryConfigChanges(logic, false, true));
        string store = Store(null, B);
        Assert.Equal(0, Module1.ApplyLibraryConfigChanges(logic, true, false));
        // Emptying the store removes library B, so the same request now fails with E_UNEXPECTED.
        File.WriteAllText(store, "<ContentServer/>");
        Assert.Equal(E_UNEXPECTED, Module1.ApplyLibraryConfigChanges(logic, false, true));
    }

    [Fact]
    public void LibraryIsActiveAndValidWhenItsAttachNameIsOnTheServer()
    {
        Store();
        // The address of a char* stands in for a C4.Library, so the library's first field is read
        // as its attach name.
        char* name = S("LibB");
        Assert.True(Module1.IsLibraryActive((C4.Library*)&name) && Module1.IsLibraryValid((C4.Library*)&name));
        name = S("LibC");
        // LibC is not on the server, so both checks are false.
        Assert.False(Module1.IsLibraryActive((C4.Library*)&name) || Module1.IsLibraryValid((C4.Library*)&name));
    }

    [Fact]
    public void TryLoadLibraryCatalogMergesTheListedLibraries()
    {
        Store();
        // Lays out a CStringArray by hand: the first 8 bytes point to the string pointers and the
        // next 8 hold the count, 2.
        IntPtr* ids = stackalloc IntPtr[2];
        ids[0] = (IntPtr)S(A);
        ids[1] = (IntPtr)S(B.ToLower());
        long* array = stackalloc long[2];
        array[0] = (long)ids;
        array[1] = 2;
        char* toc = null;
        // The catalog is returned through a CComBSTR, which is laid out as a single char* here.
        Assert.True(Module1.TryLoadLibraryCatalog(null, (CStringArray*)array, S("en-US"), S(""), (CComBSTR*)&toc));
        string text = new string(toc);
        // The BSTR stores its length in bytes in the int just before the text, so 2 bytes per
        // character.
        Assert.Equal(text.Length * 2, ((int*)toc)[-1]);
        XmlDocument document = new XmlDocument();
        document.LoadXml(text);
        // Two families (F1 and F2) plus the one category from LibA.
        Assert.Equal(3, document.SelectNodes("/Toc/Families/Family|/Toc/Categories/Category").Count);
        // Each family in the merged catalog records the id of the library it came from.
        Assert.Equal(B, document.SelectSingleNode("//Family[@InternalName='" + F2 + "']/@Library").Value);
        ids[1] = (IntPtr)S("{44444444-4444-4444-4444-444444444444}");
        // One unknown library id makes the whole load fail.
        Assert.False(Module1.TryLoadLibraryCatalog(null, (CStringArray*)array, S("en-US"), S(""), (CComBSTR*)&toc));
    }

    [Fact]
    public void CheckLibraryMonikerLooksForTheFamilyInThatLibrary()
    {
        Store();
        // F1 is passed in upper case and still matches, so family ids are compared without regard
        // to letter case.
        Assert.Equal(0, Module1.CheckLibraryMoniker(logic, S("LibA"), S(F1.ToUpper())));
        Assert.Equal(1, Module1.CheckLibraryMoniker(logic, S("LibA"), S(F2)));
        Assert.Equal(1, Module1.CheckLibraryMoniker(logic, S("LibC"), S(F1)));
        // An id that cannot be parsed gives 1, not an error.
        Assert.Equal(1, Module1.CheckLibraryMoniker(logic, S("LibA"), S("not a family")));
    }

    [Fact]
    public void SetFamilyActiveStateWritesTheStore()
    {
        string store = Store("alice");
        // Sets Active="false" on F2 in the store file; the file is reloaded below to check it.
        Assert.Equal(0, Module1.SetFamilyActiveState(logic, S("LibB"), S(F2), false));
        XmlDocument document = new XmlDocument();
        document.Load(store);
        Assert.Equal("false", document.SelectSingleNode("//Family[@InternalName='" + F2 + "']/@Active").Value);
        // E_FAIL when the family is not in the named library, or when the library does not exist.
        Assert.Equal(E_FAIL, Module1.SetFamilyActiveState(logic, S("LibA"), S(F2), true));
        Assert.Equal(E_FAIL, Module1.SetFamilyActiveState(logic, S("LibC"), S(F2), true));
    }

    [Fact]
    public void GetUserSecurityInfoDescribesTheSignedInUser()
    {
        // Runs the same checks for a named user and for the anonymous sign-in (null).
        foreach (string user in new[] { "alice", null })
        {
            Store(user);
            long id = -1;
            char* ticket = null, host = null, name = null, password = null, vault = null;
            AccessOptionEnum access;
            bool canEdit;
            Assert.Equal(0, Module1.GetUserSecurityInfo(logic, &id, (ATL.StringHandle*)&ticket, (ATL.StringHandle*)&host, (ATL.StringHandle*)&name, (ATL.StringHandle*)&password, (ATL.StringHandle*)&vault, &access, &canEdit));
            Assert.Equal(user ?? "", new string(name));
            // The anonymous sign-in gives id 0, an empty name, no ticket and read-only access,
            // while the named user gets id 1 and read-write access.
            Assert.Equal(user == null ? 0 : 1, id);
            Assert.Equal(user != null, canEdit);
            Assert.Equal(user == null ? AccessOptionEnum.kReadOnly : AccessOptionEnum.kReadWrite, access);
            Assert.Equal(user == null, new string(ticket).Length == 0);
            Assert.Equal("store", new string(vault));
            // The host is always the local machine name, and the password is always empty.
            Assert.Equal(Environment.MachineName, new string(host));
            Assert.Equal("", new string(password));
        }
    }

    [Fact]
    public void EncapsulateFamilyOnlyForAFamilyTheServerHolds()
    {
        Store();
        // A result is returned only when the family is in the named library. F2 belongs to LibB,
        // so the second call gets null.
        Assert.True(Module1.EncapsulateFamily(logic, Module1.GetApplication(), 1, S(F1), S("LibA"), false, false) != null);
        Assert.True(Module1.EncapsulateFamily(logic, Module1.GetApplication(), 1, S(F2), S("LibA"), false, false) == null);
    }

    [Fact]
    public void UnimplementedMethodsReportENotImpl()
    {
        // One pointer serves as every string argument, since each listed method returns the same
        // code without using its inputs.
        char* s = S("x"), r = null;
        short v;
        int[] results =
        {
            Module1.GetLibraryLanguages(logic, s, s, false, &r), Module1.GetLibraryIcons(logic, null, null), Module1.GetCategoryLanguages(logic, s, s, s, false, &r),
            Module1.CheckCategoryStrings(logic, s, s, s, &v), Module1.CheckCategoryIcon(logic, s, s, s, &v), Module1.CheckFamilyExists(logic, s, s, &v),
            Module1.GetFamilyName(logic, s, s, &r), Module1.CheckFamilyProperties(logic, s, s, s, &v), Module1.CheckFamilyTemplate(logic, s, s, s, &v),
            Module1.CheckFamilyTemplateFile(logic, s, s, s, &v), Module1.CheckFamilyParameterMap(logic, s, s, s, &v), Module1.GetFamilyLanguages(logic, s, s, s, false, &r),
            Module1.CheckFamilyStrings(logic, s, s, s, &v), Module1.CheckFamilyFile(logic, s, s, s, &v), Module1.GetLibraryConfigXml(null, &r)
        };
        Assert.All(results, hr => Assert.Equal(unchecked((int)0x80004001), hr));
    }

    [Fact]
    public void AppInstanceRunsAndExits()
    {
        CCCCBLApp* app = (CCCCBLApp*)Marshal.AllocHGlobal(8);
        Assert.True(Module1.GetMessageMap(app) != null);
        // RunAppInstance returns 1 for this raw 8-byte instance.
        Assert.Equal(1, Module1.RunAppInstance(app));
        Module1.ExitAppInstance(app);
    }
}
