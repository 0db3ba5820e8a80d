// Stand-in: the Windows, COM, C runtime, MFC, ATL and C++ library pieces that the native half of
// this library links against, small and real on their usual memory layouts.
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct HWND__ { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct IMessageFilter { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CObject { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CException { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CWinApp { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CDumpContext { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CArchive { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AFX_MSGMAP { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CComBSTR { }
// CStringArray: the element buffer, then the count.
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CStringArray { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct tagVARIANT { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _variant_t { }

// SAFEARRAY with one bound.
[StructLayout(LayoutKind.Sequential)]
internal struct tagSAFEARRAY
{
    public ushort cDims;
    public ushort fFeatures;
    public uint cbElements;
    public uint cLocks;
    public IntPtr pvData;
    public tagSAFEARRAYBOUND rgsabound;
}

[StructLayout(LayoutKind.Sequential)]
internal struct tagSAFEARRAYBOUND
{
    public uint cElements;
    public int lLbound;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _bstr_t
{
    // The BSTR, the narrow copy (made on demand) and the reference count.
    [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct Data_t { }
}

internal enum AccessOptionEnum
{
    kReadOnly = 0,
    kReadWrite = 1
}

namespace ATL
{
    // CString: one pointer to a NUL-ended UTF-16 buffer; null is the empty string.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct StringHandle { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct StringHandleBase { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct SafeArrayHolder { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct MessageFilterHandle { }
}

namespace ADSK_CMAPI
{
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CBrowseId { }
}

internal unsafe partial class Module1
{
    static readonly int* errnoCell = (int*)Marshal.AllocHGlobal(4);
    static readonly char* emptyText = (char*)memset((void*)Marshal.AllocHGlobal(2), 0, 2);
    static IMessageFilter* currentMessageFilter;

    // Memory: every block comes from and goes back to the process heap.
    internal static void* @new(ulong size) => (void*)Marshal.AllocHGlobal((IntPtr)(long)size);
    internal static void @delete(void* p) => Marshal.FreeHGlobal((IntPtr)p);
    internal static void @delete(void* p, ulong size) => @delete(p);
    internal static void FreeBlock(long p, ulong size) => @delete((void*)p);

    // C runtime.
    internal static void* memcpy(void* destination, void* source, ulong size)
    {
        Buffer.MemoryCopy(source, destination, size, size);
        return destination;
    }

    internal static void* memset(void* destination, int value, ulong size)
    {
        for (ulong i = 0; i < size; i++)
            ((byte*)destination)[i] = (byte)value;
        return destination;
    }

    /// <summary>
    /// One process-wide cell is shared by every thread in this stub, unlike the C runtime, where
    /// _errno returns a pointer to the calling thread's own errno.
    /// </summary>
    internal static int* _errno() => errnoCell;

    // The handler that lets the failing call return its error code.
    internal static void _invalid_parameter_noinfo() { }

    internal static ulong wcslen(char* s)
    {
        ulong length = 0;
        // A null string gives length 0 here, whereas the C runtime's wcslen reads through the
        // pointer and faults on null.
        while (s != null && s[length] != '\0')
            length++;
        return length;
    }

    internal static int _atexit_m(delegate*<void> function)
    {
        IntPtr address = (IntPtr)function;
        // Functions registered here run on ProcessExit in the order they were registered, unlike
        // the C runtime's atexit, which runs them in reverse order; registration here also always
        // reports success.
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => ((delegate*<void>)address)();
        return 0;
    }

    internal static char GetCultureDecimalSeparator() => System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];

    // Errors.
    internal static void _com_issue_error(int hr) => throw new COMException(null, hr);

    internal static void ThrowIfFailed(int hr)
    {
        if (hr < 0)
            _com_issue_error(hr);
    }

    internal static void AfxThrowMemoryException() => throw new OutOfMemoryException();
    internal static void AfxThrowInvalidArgException() => throw new ArgumentException();
    internal static void ThrowLengthError() => throw new InvalidOperationException("vector<T> too long");

    // CString.
    static char* CopyText(char* text)
    {
        if (text == null)
            return null;
        ulong size = (wcslen(text) + 1) * 2;
        return (char*)memcpy(@new(size), text, size);
    }

    static char* TextOf(void* handle) => *(char**)handle;

    internal static void ReleaseString(ATL.StringHandle* p)
    {
        if (TextOf(p) != null)
            @delete(TextOf(p));
        *(char**)p = null;
    }

    internal static void CopyString(ATL.StringHandle* p, ATL.StringHandle* source) => *(char**)p = CopyText(TextOf(source));

    internal static void MoveString(ATL.StringHandle* p, ATL.StringHandle* source)
    {
        *(char**)p = TextOf(source);
        *(char**)source = null;
    }

    internal static void AssignString(ATL.StringHandle* p, ATL.StringHandle* source)
    {
        char* copy = CopyText(TextOf(source));
        ReleaseString(p);
        *(char**)p = copy;
    }

    internal static int FindChar(ATL.StringHandle* p, char ch, int start)
    {
        int length = GetStringLength((ATL.StringHandleBase*)p);
        // A negative start is not checked here, whereas ATL's Find returns -1 when the start lies
        // below zero or at or past the length.
        for (int i = start; i < length; i++)
            if (TextOf(p)[i] == ch)
                return i;
        return -1;
    }

    internal static int GetStringLength(ATL.StringHandleBase* p) => (int)wcslen(TextOf(p));
    internal static char GetCharAt(ATL.StringHandleBase* p, int index) => TextOf(p)[index];
    internal static bool HasContent(ATL.StringHandleBase* p) => GetStringLength(p) > 0;
    internal static char* GetStringBuffer(ATL.StringHandleBase* p) => TextOf(p) != null ? TextOf(p) : emptyText;

    internal static int CompareString(ATL.StringHandle* p, char* text)
    {
        return string.CompareOrdinal(new string(GetStringBuffer((ATL.StringHandleBase*)p)), new string(text));
    }

    // _bstr_t::Data_t: BSTR at 0, narrow copy at 8, reference count at 16.
    static char* AllocBstr(string text)
    {
        if (text == null)
            return null;
        byte* block = (byte*)@new((ulong)(4 + text.Length * 2 + 2));
        *(int*)block = text.Length * 2;
        char* bstr = (char*)(block + 4);
        for (int i = 0; i < text.Length; i++)
            bstr[i] = text[i];
        bstr[text.Length] = '\0';
        return bstr;
    }

    static string BstrText(_bstr_t* p)
    {
        char* text = *(long*)p == 0L ? null : *(char**)*(long*)p;
        return text == null ? null : new string(text);
    }

    static _bstr_t.Data_t* InitBstrData(_bstr_t.Data_t* data, string text)
    {
        *(char**)data = AllocBstr(text);
        ((long*)data)[1] = 0L;
        ((long*)data)[2] = 1L;
        return data;
    }

    internal static _bstr_t.Data_t* ConstructBstrData(_bstr_t.Data_t* data, char* text, bool copy) => InitBstrData(data, text == null ? null : new string(text));

    internal static _bstr_t.Data_t* ConstructBstrData(_bstr_t.Data_t* data, _bstr_t* first, _bstr_t* second)
    {
        string a = BstrText(first), b = BstrText(second);
        return InitBstrData(data, a == null && b == null ? null : a + b);
    }

    internal static void ReleaseBstrData(ulong data)
    {
        long* fields = (long*)data;
        if (--fields[2] > 0)
            return;
        if (fields[0] != 0L)
            @delete((byte*)fields[0] - 4);
        if (fields[1] != 0L)
            @delete((void*)fields[1]);
        @delete(fields);
    }

    // SAFEARRAY and VARIANT.
    const int E_UNEXPECTED = unchecked((int)0x8000FFFF), E_INVALIDARG = unchecked((int)0x80070057), DISP_E_ARRAYISLOCKED = unchecked((int)0x8002000D);

    internal static bool HasSafeArray(ATL.SafeArrayHolder* p) => *(long*)p != 0L;

    internal static int SafeArrayLock(long array)
    {
        if (array == 0L)
            return E_INVALIDARG;
        ((tagSAFEARRAY*)array)->cLocks++;
        return 0;
    }

    internal static int SafeArrayUnlock(ulong array) => SafeArrayUnlock((long)array);

    internal static int SafeArrayUnlock(long array)
    {
        tagSAFEARRAY* psa = (tagSAFEARRAY*)array;
        if (psa == null)
            return E_INVALIDARG;
        if (psa->cLocks == 0)
            return E_UNEXPECTED;
        psa->cLocks--;
        return 0;
    }

    internal static int SafeArrayDestroy(long array)
    {
        tagSAFEARRAY* psa = (tagSAFEARRAY*)array;
        if (psa == null)
            return 0;
        if (psa->cLocks > 0)
            return DISP_E_ARRAYISLOCKED;
        // Only the data block and the descriptor are freed, and fFeatures is ignored. OLE
        // Automation's SafeArrayDestroy instead frees each BSTR, clears each VARIANT and releases
        // each interface first, and it keeps static or auto data.
        if (psa->pvData != IntPtr.Zero)
            @delete((void*)psa->pvData);
        @delete(psa);
        return 0;
    }

    internal static int SafeArrayRedim(long array, tagSAFEARRAYBOUND* bound)
    {
        tagSAFEARRAY* psa = (tagSAFEARRAY*)array;
        if (psa == null || bound == null)
            return E_INVALIDARG;
        if (psa->cLocks > 0)
            return DISP_E_ARRAYISLOCKED;
        // Dropped elements are discarded without being released, and fixed-size arrays are resized
        // too. OLE Automation's SafeArrayRedim releases elements cut off by a smaller bound and
        // refuses arrays flagged fixed-size.
        ulong oldSize = (ulong)psa->rgsabound.cElements * psa->cbElements, newSize = (ulong)bound->cElements * psa->cbElements;
        void* data = memset(@new(newSize), 0, newSize);
        if (psa->pvData != IntPtr.Zero)
        {
            memcpy(data, (void*)psa->pvData, Math.Min(oldSize, newSize));
            @delete((void*)psa->pvData);
        }
        psa->pvData = (IntPtr)data;
        psa->rgsabound = *bound;
        return 0;
    }

    // VARIANT: the type at 0, a BSTR value at 8 when the type is VT_BSTR.
    internal static int VariantClear(tagVARIANT* p)
    {
        // Only a VT_BSTR value is freed here, and all 24 bytes are zeroed. Interfaces, arrays and
        // other owned values are left unreleased, unlike COM's VariantClear, which releases them
        // according to the type.
        if (*(ushort*)p == 8 && ((long*)p)[1] != 0L)
            @delete((byte*)((long*)p)[1] - 4);
        memset(p, 0, 24);
        return 0;
    }

    // Message filter.
    internal static int CoRegisterMessageFilter(IMessageFilter* filter, IMessageFilter** previous)
    {
        if (previous != null)
            *previous = currentMessageFilter;
        // The filter pointer is stored without a reference being taken, and success is returned on
        // any thread. COM's CoRegisterMessageFilter adds a reference and fails outside a
        // single-threaded apartment.
        currentMessageFilter = filter;
        return 0;
    }

    internal static void AssignMessageFilter(ATL.MessageFilterHandle* p, IMessageFilter* filter) => *(IMessageFilter**)p = filter;

    // Containers. A list is {head, size} with nodes {next, prev, value}; a tree is {head, size}
    // with nodes {left, parent, right, colour, isnil, value}, the head's parent being the root; a
    // vector is {first, last, end}.
    static void FreeListNodes(long head)
    {
        if (head == 0L)
            return;
        for (long node = *(long*)head; node != head;)
        {
            long next = *(long*)node;
            @delete((void*)node);
            node = next;
        }
        ((long*)head)[0] = head;
        ((long*)head)[1] = head;
    }

    static void DestroyListAt(void* list)
    {
        long head = *(long*)list;
        FreeListNodes(head);
        if (head != 0L)
            @delete((void*)head);
        memset(list, 0, 16);
    }

    static void FreeTreeNodes(long node)
    {
        while (node != 0L && ((byte*)node)[25] == 0)
        {
            FreeTreeNodes(((long*)node)[2]);
            long left = ((long*)node)[0];
            @delete((void*)node);
            node = left;
        }
    }

    static void DestroyTreeAt(void* tree)
    {
        long head = *(long*)tree;
        if (head != 0L)
        {
            FreeTreeNodes(((long*)head)[1]);
            @delete((void*)head);
        }
        memset(tree, 0, 16);
    }

    static void DestroyVectorAt(void* vector)
    {
        if (*(long*)vector != 0L)
            @delete((void*)*(long*)vector);
        memset(vector, 0, 24);
    }

    static void ReallocateVector(void* vector, ulong capacity, ulong elementSize)
    {
        long* fields = (long*)vector;
        ulong used = (ulong)(fields[1] - fields[0]);
        byte* data = (byte*)@new(capacity * elementSize);
        if (fields[0] != 0L)
        {
            memcpy(data, (void*)fields[0], used);
            @delete((void*)fields[0]);
        }
        fields[0] = (long)data;
        fields[1] = (long)(data + used);
        fields[2] = (long)(data + capacity * elementSize);
    }

    static long BuyListHead()
    {
        long* head = (long*)@new(24);
        head[0] = head[1] = (long)head;
        head[2] = 0L;
        return (long)head;
    }

    internal static long BuyHeadNode(NativeLayouts.NodeAllocator* p) => BuyListHead();
    internal static long BuySlotNode(NativeLayouts.SlotAllocator* p) => BuyListHead();
    internal static void DestroyListNodes(NativeLayouts.ListContainerBase* p, long head) => FreeListNodes(head);
    internal static void DestroyVariantNodes(NativeLayouts.VariantNodeAllocator* p, long head) => FreeListNodes(head);
    internal static void DestroyBstrNodes(NativeLayouts.BstrNodeAllocator* p, long head) => FreeListNodes(head);
    internal static void DestroyVariantStoreNodes(NativeLayouts.VariantStoreAllocator* p, long head) => FreeListNodes(head);
    internal static void DestroyList(NativeLayouts.NativeBlock16Part09* p, NativeLayouts.ListHeadBase* a) => DestroyListAt(p);
    internal static void DestroyList(NativeLayouts.ListProxyBase* p) => DestroyListAt(p);
    internal static void DestroyList(NativeLayouts.NodeListBase* p) => DestroyListAt(p);
    internal static void DestroyList(NativeLayouts.StringVectorBase* p) => DestroyListAt(p);
    internal static void DestroyList(NativeLayouts.NativeBlock16Part28* p) => DestroyListAt(p);
    internal static void DestroyList(NativeLayouts.DocumentsListHolder* p) => DestroyListAt(p);
    internal static void DestroyList(NativeLayouts.NativeBlock16Part05* p, NativeLayouts.ListNodeAllocator* a) => DestroyListAt(p);
    internal static void DestroyRange(NativeLayouts.NativeBlock16Part20* p, NativeLayouts.NodeAllocator* a) => DestroyListAt(p);
    internal static void DestroyRangeEntries(NativeLayouts.NativeBlock16Part18* p, NativeLayouts.RangeNodeAllocator* a) => DestroyListAt(p);
    internal static void DestroyEntries(NativeLayouts.NativeBlock16Part16* p, NativeLayouts.EntryAllocator* a) => DestroyListAt(p);
    internal static void DestroyIndexList(NativeLayouts.NativeBlock16Part15* p, NativeLayouts.IndexListAllocator* a) => DestroyListAt(p);
    internal static void DestroySmartArray(NativeLayouts.NativeBlock16Part23* p, NativeLayouts.SmartArrayAllocator* a) => DestroyListAt(p);
    internal static void DestroySlotList(NativeLayouts.NativeBlock16Part21* p, NativeLayouts.SlotAllocator* a) => DestroyListAt(p);
    internal static void DestroyWeakPointers(NativeLayouts.NativeBlock16Part17* p, NativeLayouts.WeakPointerAllocator* a) => DestroyListAt(p);
    internal static void DestroyFileEntries(NativeLayouts.NativeBlock16Part06* p, NativeLayouts.FileEntryAllocator* a) => DestroyListAt(p);
    internal static void DestroyQueueItems(NativeLayouts.NativeBlock16Part24* p, NativeLayouts.QueueItemAllocator* a) => DestroyListAt(p);
    internal static void DestroyAadEntries(NativeLayouts.NativeBlock16Part19* p, NativeLayouts.AadEntryAllocator* a) => DestroyListAt(p);
    internal static void FreeRecordNodes(NativeLayouts.NativeBlock16Part34* p) => DestroyListAt(p);
    internal static void FreeSlotNodes(NativeLayouts.NativeBlock16Part29* p) => DestroyListAt(p);
    internal static void DestroyTree(NativeLayouts.NativeBlock16Part11* p, NativeLayouts.SetBaseHead* a) => DestroyTreeAt(p);
    internal static void DestroyTree(NativeLayouts.NativeBlock16Part03* p, NativeLayouts.SetNodeHeadAlt* a) => DestroyTreeAt(p);
    internal static void DestroyTree(NativeLayouts.NativeBlock16Part08* p, NativeLayouts.MapTreeHeadAlt* a) => DestroyTreeAt(p);
    internal static void DestroyTree(NativeLayouts.NativeBlock16Part22* p, NativeLayouts.StringTreeBase* a) => DestroyTreeAt(p);
    internal static void DestroyTree(NativeLayouts.MapNodeBase* p) => DestroyTreeAt(p);
    internal static void DestroyTree(NativeLayouts.StringMapBase* p) => DestroyTreeAt(p);
    internal static void DestroyTree(NativeLayouts.CategoryTreeBase* p) => DestroyTreeAt(p);
    internal static void DestroyTree(NativeLayouts.CategoryTreeNodeBase* p) => DestroyTreeAt(p);
    internal static void DestroyTree(NativeLayouts.MapRootBase* p) => DestroyTreeAt(p);
    internal static void DestroyVector(NativeLayouts.NativeBlock24Slot01* p) => DestroyVectorAt(p);
    internal static void DestroyVector(NativeLayouts.NativeBlock24Slot06* p) => DestroyVectorAt(p);
    internal static void DestroyVector(CategoryBuffer* p) => DestroyVectorAt(p);
    internal static void DestroyVector(NativeLayouts.NativeBlock24Slot09* p) => DestroyVectorAt(p);
    internal static void DestroyVector(NativeLayouts.NativeBlock24Slot08* p) => DestroyVectorAt(p);
    internal static void DestroyVector(NativeLayouts.NativeBlock24Slot12* p) => DestroyVectorAt(p);
    internal static void DestroyVector(StringPoolHolder* p) => DestroyVectorAt(p);
    internal static void Reallocate(NativeLayouts.NativeBlock24Slot03* p, ulong capacity) => ReallocateVector(p, capacity, 8);
    internal static void Reallocate(NativeLayouts.NativeBlock24Slot04* p, ulong capacity) => ReallocateVector(p, capacity, 8);
    internal static void Reallocate(NativeLayouts.ElementVector* p, ulong capacity) => ReallocateVector(p, capacity, 24);
    internal static void Reallocate(NativeLayouts.NativeBlock24Slot02* p, ulong capacity) => ReallocateVector(p, capacity, 24);
    internal static void DestroyElement(NativeLayouts.ListNodeValue* p) => ReleaseString((ATL.StringHandle*)p);

    // Handle holders: the held handle is cleared.
    internal static void ReleaseObject(NativeLayouts.ObjectRefValue* p) => *(long*)p = 0L;
    internal static void ReleaseLocked(NativeLayouts.LockedRefValue* p) => *(long*)p = 0L;
    internal static void ReleaseHandle(NativeLayouts.HandleRefValue* p) => *(long*)p = 0L;
    internal static void ReleaseEvent(NativeLayouts.EventRefValue* p) => *(long*)p = 0L;
    internal static void ReleaseSocket(NativeLayouts.SocketRefValue* p) => *(long*)p = 0L;
    internal static void ReleaseToken(NativeLayouts.TokenRefValue* p) => *(long*)p = 0L;
    internal static void ReleaseStream(NativeLayouts.StreamRefValue* p) => *(long*)p = 0L;
    internal static void ReleaseTimer(NativeLayouts.TimerRefValue* p) => *(long*)p = 0L;
    internal static void ReleaseQueue(NativeLayouts.QueueRefValue* p) => *(long*)p = 0L;
}
