/*
 * Exercises Module1's low-level helpers that reproduce CRT, ATL and COM runtime pieces. These
 * cover guarded memory copies, CRT error mapping, Base64 sizes and characters, decimal separators,
 * CString and BSTR handling, SAFEARRAY resizing and destruction, the OLE message filter, interface
 * holders, text helpers, document collections and column info. Native objects are built as raw
 * unmanaged blocks whose pointer fields the tests write and read directly.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class RuntimeTests
{
    /// <summary>
    /// A shared signature lets the three copy functions run through the same checks.
    /// </summary>
    delegate int CopyFunction(void* destination, ulong destinationSize, void* source, ulong sourceSize);

    static char* Str(string text) => (char*)Marshal.StringToHGlobalUni(text);

    static void* Block(int size) => (void*)Marshal.AllocHGlobal(size);

    /// <summary>
    /// An 8-byte block whose first field points to the text; null text leaves that field null.
    /// </summary>
    static ATL.StringHandle* CString(string text)
    {
        var handle = (ATL.StringHandle*)Block(8);
        *(char**)handle = text == null ? null : Str(text);
        return handle;
    }

    static void* Zeroed(int size) => Module1.memset(Block(size), 0, (ulong)size);

    [Fact]
    public void MemoryCopiesFollowMemcpySRules()
    {
        byte* source = stackalloc byte[] { 1, 2, 3, 4 };
        byte* destination = stackalloc byte[4];
        foreach (CopyFunction copy in new CopyFunction[] { Module1.SecureCopy, Module1.CopySafeMemory, Module1.SafeMemoryCopy })
        {
            // A zero-size copy with null pointers is accepted.
            Assert.Equal(0, copy(null, 0, null, 0));
            Assert.Equal(0, copy(destination, 4, source, 4));
            Assert.Equal(4, destination[3]);
            Assert.Equal(22, copy(null, 4, source, 4));
            // A null source returns 22 and also clears the destination, so destination[3] goes
            // from 4 to 0.
            Assert.Equal(22, copy(destination, 4, null, 4));
            Assert.Equal(0, destination[3]);
            destination[0] = 9;
            // A 4-byte source into a 2-byte destination returns 34, zeroes the destination and
            // sets errno to the same value.
            Assert.Equal(34, copy(destination, 2, source, 4));
            Assert.Equal(0, destination[0]);
            Assert.Equal(34, *Module1._errno());
        }
    }

    [Fact]
    public void CrtErrorsBecomeExceptions()
    {
        Assert.Equal(0, Module1.AfxCrtErrorCheck(0));
        // 0 and 80 are returned unchanged. 12, 34 and 5 are turned into the exceptions shown.
        Assert.Equal(80, Module1.AfxCrtErrorCheck(80));
        Assert.Throws<OutOfMemoryException>(() => Module1.AfxCrtErrorCheck(12));
        Assert.Throws<ArgumentException>(() => Module1.AfxCrtErrorCheck(34));
        Assert.Throws<ArgumentException>(() => Module1.AfxCrtErrorCheck(5));
    }

    [Fact]
    public void Base64LengthsAndCharacters()
    {
        // With flags 0 the result is above the plain 4-per-3 count (16 for 10 bytes, 76 for 57).
        // Flags 2 and 3 give exactly that count.
        Assert.Equal(18, Module1.GetBase64EncodedLength(10, 0));
        Assert.Equal(16, Module1.GetBase64EncodedLength(10, 2));
        Assert.Equal(80, Module1.GetBase64EncodedLength(57, 0));
        Assert.Equal(76, Module1.GetBase64EncodedLength(57, 3));
        // A size that would overflow throws a COMException instead of returning a wrapped length.
        Assert.Throws<COMException>(() => Module1.GetBase64EncodedLength(int.MaxValue, 0));
        // Standard Base64 alphabet order: 'A' is 0, 'a' is 26, '0' is 52, '+' is 62 and '/' is 63.
        // '=' and any other character both give 64.
        Assert.Equal(new[] { 0, 26, 52, 62, 63, 64, 64 }, Array.ConvertAll("Aa0+/=@".ToCharArray(), c => Module1.DecodeBase64Char(c)));
    }

    [Fact]
    public void DecimalSeparatorOptionsPickTheirCharacter()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Option 0x101 gives '.' even under de-DE, while options 2 and 3 follow the culture's
            // ','.
            Assert.Equal('.', Module1.GetDecimalSeparator((EDecimalSeparatorOption)0x101));
            Assert.Equal(',', Module1.GetDecimalSeparator((EDecimalSeparatorOption)2));
            Assert.Equal(',', Module1.GetDecimalSeparator((EDecimalSeparatorOption)3));
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal('.', Module1.GetDecimalSeparator((EDecimalSeparatorOption)0));
        }
        finally
        {
            // Restores the culture so the setting does not leak into other tests on this thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void CStringTestsReadTheText()
    {
        // True only when '{' is first and '}' is last; a null text is false.
        Assert.True(Module1.HasBraceEnclosure(CString("{a-b}")));
        Assert.False(Module1.HasBraceEnclosure(CString("}a{")));
        Assert.False(Module1.HasBraceEnclosure(CString("{a")));
        Assert.False(Module1.HasBraceEnclosure(CString(null)));
        // True only for exactly one character equal to the given one.
        Assert.True(Module1.IsSingleChar(CString("x"), 'x'));
        Assert.False(Module1.IsSingleChar(CString("xx"), 'x'));
        Assert.False(Module1.IsSingleChar(CString("y"), 'x'));
        var text = (char**)Block(8);
        *text = Str("abc");
        Assert.Equal(1, Module1.MatchStringElement(CString("abc"), text));
        Assert.Equal(0, Module1.MatchStringElement(CString("abd"), text));
        // A null handle throws instead of returning 0.
        Assert.Throws<ArgumentException>(() => Module1.MatchStringElement(null, text));
    }

    [Fact]
    public void BstrAssignmentsBuildNewData()
    {
        var bstr = (_bstr_t*)Zeroed(8);
        // A zeroed holder has a null buffer.
        Assert.True(*Module1.GetBstrBuffer(bstr) == null);
        Module1.AssignBstrFromString(bstr, Str("abc"));
        char* text = *Module1.GetBstrBuffer(bstr);
        Assert.Equal("abc", new string(text));
        // The BSTR length prefix counts bytes: 3 characters give 6.
        Assert.Equal(6, ((int*)text)[-1]);
        var other = (_bstr_t*)Zeroed(8);
        Module1.AssignBstrFromString(other, Str("de"));
        // Assigning from another BSTR appends its text, so "abc" plus "de" gives "abcde".
        Module1.AssignBstrFromBstr(bstr, other);
        Assert.Equal("abcde", new string(*Module1.GetBstrBuffer(bstr)));
        // Assigning a holder to itself doubles its text.
        Module1.AssignBstrFromBstr(other, other);
        Assert.Equal("dede", new string(*Module1.GetBstrBuffer(other)));
    }

    [Fact]
    public void SafeArrayResizeAndDestroyKeepTheLockRules()
    {
        var array = (tagSAFEARRAY*)Zeroed(sizeof(tagSAFEARRAY));
        // A one-dimensional array of two 4-byte ints, holding one lock.
        array->cDims = 1;
        array->cbElements = 4;
        array->cLocks = 1;
        array->rgsabound.cElements = 2;
        array->pvData = (IntPtr)Block(8);
        ((int*)array->pvData)[0] = 7;
        ((int*)array->pvData)[1] = 8;
        var holder = (ATL.SafeArrayHolder*)Zeroed(8);
        var bound = new tagSAFEARRAYBOUND { cElements = 3 };
        // A holder with no array returns 0x80004005.
        Assert.Equal(unchecked((int)0x80004005), Module1.ResizeSafeArray(holder, &bound));
        *(tagSAFEARRAY**)holder = array;
        // Growing the array to 3 keeps 7 and 8, fills the new slot with 0 and leaves the lock
        // count at 1.
        Assert.Equal(0, Module1.ResizeSafeArray(holder, &bound));
        Assert.Equal(new[] { 7, 8, 0 }, new[] { ((int*)array->pvData)[0], ((int*)array->pvData)[1], ((int*)array->pvData)[2] });
        Assert.Equal(1u, array->cLocks);
        array->cLocks = 2;
        // With two locks, destruction fails and the holder still points to the array.
        Assert.Equal(unchecked((int)0x8002000D), Module1.UnlockAndDestroySafeArray(holder));
        Assert.True(*(tagSAFEARRAY**)holder == array);
        // The failed call released one lock, so this second call succeeds and clears the holder.
        Assert.Equal(0, Module1.UnlockAndDestroySafeArray(holder));
        Assert.True(*(long*)holder == 0L);
        *(tagSAFEARRAY**)holder = (tagSAFEARRAY*)Zeroed(sizeof(tagSAFEARRAY));
        // An array with zero dimensions cannot be resized.
        Assert.Equal(unchecked((int)0x8000FFFF), Module1.ResizeSafeArray(holder, &bound));
    }

    [Fact]
    public void BusyDialogSavesAndPutsBackTheFilter()
    {
        // 0x1234 is only stored and compared, never dereferenced.
        var saved = (IMessageFilter*)0x1234;
        IMessageFilter* current;
        Module1.CoRegisterMessageFilter(saved, null);
        var dialog = (CDisableOLEBusyDialog*)Zeroed(8);
        Module1.EnsureMessageFilter(dialog);
        // A second call keeps the filter saved by the first, so the original stays recoverable.
        Module1.EnsureMessageFilter(dialog);
        Assert.True(*(IMessageFilter**)dialog == saved);
        Module1.CoRegisterMessageFilter(null, &current);
        // While the dialog is active, no filter is registered.
        Assert.True(current == null);
        // Revoking puts the saved filter back and clears the dialog's field.
        Module1.RevokeMessageFilter(dialog);
        Assert.True(*(long*)dialog == 0L);
        Module1.CoRegisterMessageFilter(null, &current);
        Assert.True(current == saved);
    }

    [Fact]
    public void NullInterfaceHolderRaisesEPointer()
    {
        var holder = (NativeRefHandle*)Zeroed(8);
        // A null interface pointer raises a COMException carrying the code checked here.
        Assert.Equal(unchecked((int)0x80004003), Assert.Throws<COMException>(() => Module1.GetDocument(holder)).ErrorCode);
        *(long*)holder = 0x40;
        // A non-null pointer is returned unchanged; 0x40 is only compared.
        Assert.True(Module1.GetDocument(holder) == (Document*)0x40);
    }

    [Fact]
    public void TextHelpersParseAndSanitize()
    {
        Guid id = Guid.NewGuid();
        // Text in the braced "B" form parses back to the same GUID. Invalid text or a null pointer
        // gives Guid.Empty.
        Assert.Equal(id, Module1.ParseGuidOrEmpty(Str(id.ToString("B"))));
        Assert.Equal(Guid.Empty, Module1.ParseGuidOrEmpty(Str("not a guid")));
        Assert.Equal(Guid.Empty, Module1.ParseGuidOrEmpty(null));
        string name = "a/b\0c";
        // Both '/' and the NUL character become '_'.
        Module1.SanitizeFolderName(ref name);
        Assert.Equal("a_b_c", name);
    }

    [Fact]
    public void DocCollectionIsEmptyUntilItHasAFileName()
    {
        var documents = (InvDocCollection*)Zeroed(8);
        // A zeroed collection counts as empty (1).
        Assert.Equal(1, Module1.IsEmptyDocCollection(documents));
        // Adding a document does not make the collection non-empty; only the empty file name set
        // below does.
        Assert.True(Module1.AddDocument(documents, null, CString("a.ipt")));
        ATL.StringHandle* name = CString("empty.ipt");
        Module1.SetEmptyFileName(documents, name);
        // The name handle is released before the check, and the collection still counts as
        // non-empty.
        Module1.ReleaseString(name);
        Assert.Equal(0, Module1.IsEmptyDocCollection(documents));
        // Releasing the collection makes it empty again.
        Module1.ReleaseDocCollection(documents);
        Assert.Equal(1, Module1.IsEmptyDocCollection(documents));
    }

    [Fact]
    public void ColumnInfoHoldsGeneratorAndOwnName()
    {
        var generator = (Indexer.Generator*)Zeroed(8);
        char* name = Str("Material");
        Indexer.Generator.ColInfo* column = Module1.CreateColumnInfo(generator, name);
        long* fields = (long*)column;
        Assert.True(fields[0] == (long)generator);
        // Field 1 holds a different pointer than the name passed in, while the text it points to
        // is the same.
        Assert.True(fields[1] != (long)name);
        Assert.Equal("Material", new string((char*)fields[1]));
        // Fields 2, 6 and 11 start at zero.
        Assert.All(new[] { fields[2], fields[6], fields[11] }, field => Assert.Equal(0L, field));
        Module1.ReleaseMaterialColumn((Indexer.Generator.MaterialColInfo*)column);
        // Releasing the column clears its name field.
        Assert.Equal(0L, fields[1]);
    }
}
