/*
 * Connects native callers, which pass raw character pointers, BSTR and CString handles, SAFEARRAYs
 * and COM pointers, to content service calls, and supplies the small native-memory helpers those
 * callers need. A service wrapper turns its pointer arguments into .NET strings and GUIDs, gets an
 * anonymous or signed-in security context from SignInUtil, calls ContentServiceMethods or
 * KnowledgeLibraryServiceMethods, and maps the outcome to a bool or an HRESULT. Exceptions are
 * caught and written with Debug.WriteLine rather than passed on, so callers see only false or a
 * failure code. The memory helpers read the first 8 bytes of a native block as a pointer, free it,
 * or pass it to list, tree and vector teardown routines. The shared centrum and asyncWindow fields
 * are cleared by ReleaseCentrum and ReleaseAsyncWindow, which the two Register methods queue
 * through _atexit_m.
 */
#define DEBUG

using C4;
using C4.Marshal;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;
using Connectivity.Library.Common.ContentCenter.Objects;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

internal partial class Module1
{
    /// <summary>
    /// Replaces the "ClientRevision" packet on the first type of the first object in the package.
    /// If any of the three arguments is null, it returns false without touching the package.
    /// Otherwise it removes any existing packet of that name, builds a one-element XML document,
    /// adds a new packet and stores the XML in that packet's data.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SetClientRevisionAspect(CFamWedge* p, Package package, string familyRevision, string sourceFamilyRevision)
    {
        if (package != null && familyRevision != null && sourceFamilyRevision != null)
        {
            PackageObjectType objectType = package.Objects[0].ObjectTypes[0];
            // The old packet is removed before the new one is added. If AddPacket then returns
            // null, the method returns false and the type has no ClientRevision packet left.
            if (objectType.GetPacket("ClientRevision", LibrarySchemaNamespace, null) != null)
            {
                objectType.RemoveAspect("ClientRevision", LibrarySchemaNamespace, null);
            }
            // The document is a single root element. With familyRevision "3" and
            // sourceFamilyRevision "2" it is <ClientRevision ClientFamilyRevision="3"
            // SourceFamilyRevision="2"/>.
            XmlDocument xmlDocument = new XmlDocument();
            XmlElement element = xmlDocument.CreateElement("ClientRevision");
            xmlDocument.AppendChild(element);
            element.SetAttribute("ClientFamilyRevision", familyRevision);
            element.SetAttribute("SourceFamilyRevision", sourceFamilyRevision);
            PackagePacket packagePacket = objectType.AddPacket("ClientRevision", LibrarySchemaNamespace);
            if (packagePacket == null)
            {
                return false;
            }
            packagePacket.Data.SetDataXML(xmlDocument);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The same address is passed to DestroyList twice, once viewed as the list and once as its
    /// head.
    /// </summary>
    internal unsafe static void ResetListHead(NativeLayouts.NativeBlock16Part35* p)
    {
        DestroyList((NativeLayouts.NativeBlock16Part09*)p, (NativeLayouts.ListHeadBase*)p);
    }

    internal unsafe static void ReleaseStringBuffer(NativeLayouts.NativeBlock16Part56* p)
    {
        ReleaseString((ATL.StringHandle*)p);
    }

    internal unsafe static void ReleaseListContainer(NativeLayouts.NativeBlock16Part25* p)
    {
        FreeListContainer(p);
    }

    /// <summary>
    /// The first 8 bytes of p hold the address of the head node. The nodes are destroyed while that
    /// head is still allocated, and only then is the 24-byte head block freed. Freeing in the other
    /// order would make DestroyListNodes read freed memory.
    /// </summary>
    internal unsafe static void FreeListContainer(NativeLayouts.NativeBlock16Part25* p)
    {
        DestroyListNodes((NativeLayouts.ListContainerBase*)p, *(long*)p);
        FreeBlock(*(long*)p, 24ul);
    }

    /// <summary>
    /// Builds an iterator by writing the node address into the iterator's first 8 bytes, then
    /// returns the same iterator pointer so calls can be chained.
    /// </summary>
    internal unsafe static NativeLayouts.NativeBlock8Part05* InitListIterator(NativeLayouts.NativeBlock8Part05* p, NativeLayouts.Sized48Block079* _Pnode, NativeLayouts.NativeBlock16Part09* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal unsafe static NativeLayouts.NativeBlock8Part03* InitNodeIterator(NativeLayouts.NativeBlock8Part03* p, NativeLayouts.Sized48Block077* _Pnode, NativeLayouts.NativeBlock16Part07* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal unsafe static NativeLayouts.ListBase* AsListBase(NativeLayouts.ListHeadAlt* p)
    {
        return (NativeLayouts.ListBase*)p;
    }

    internal unsafe static NativeLayouts.ListHeadBase* AsListHeadBase(NativeLayouts.ListHeadAltTwo* p)
    {
        return (NativeLayouts.ListHeadBase*)p;
    }

    /// <summary>
    /// Reads the first 8 bytes of the holder as a buffer address and deletes the buffer only when
    /// that address is nonzero. A holder that was never filled is left alone.
    /// </summary>
    internal unsafe static void FreeIfAllocated(NativeLayouts.BufferHolder* p)
    {
        ulong buffer = (ulong)(*(long*)p);
        if (buffer != 0ul)
        {
            @delete((void*)buffer);
        }
    }

    internal unsafe static void DestroyListProxy(NativeLayouts.ListProxy* p)
    {
        DestroyList((NativeLayouts.ListProxyBase*)p);
    }

    /// <summary>
    /// The limit 2305843009213693951 equals (2^64 − 1) / 8 rounded down. Any larger request goes to
    /// ThrowLengthError before Reallocate is reached.
    /// </summary>
    internal unsafe static void ReserveCapacityChecked(NativeLayouts.NativeBlock24Slot03* p, ulong _Newcapacity)
    {
        if (_Newcapacity > 2305843009213693951L)
        {
            ThrowLengthError();
        }
        Reallocate(p, _Newcapacity);
    }

    internal unsafe static void DestroyNodeList(NativeLayouts.Sized16Block098* p)
    {
        DestroyList((NativeLayouts.NodeListBase*)p);
    }

    internal unsafe static void DestroyMapNodes(NativeLayouts.Sized16Block121* p)
    {
        DestroyTree((NativeLayouts.MapNodeBase*)p);
    }

    internal unsafe static void DestroyMapHead(NativeLayouts.Sized16Block119* p)
    {
        DestroyList((NativeLayouts.NodeListBase*)p);
    }

    internal unsafe static void ReleaseSetBase(NativeLayouts.NativeBlock16Part53* p)
    {
        DestroyTree((NativeLayouts.NativeBlock16Part11*)p, (NativeLayouts.SetBaseHead*)p);
    }

    internal unsafe static void ClearSetNodes(NativeLayouts.NativeBlock16Slot31* p)
    {
        DestroyTree((NativeLayouts.NativeBlock16Part03*)p, (NativeLayouts.SetNodeHeadAlt*)p);
    }

    internal unsafe static void ClearMapTree(NativeLayouts.NativeBlock16Part52* p)
    {
        DestroyTree((NativeLayouts.NativeBlock16Part08*)p, (NativeLayouts.MapTreeHeadAlt*)p);
    }

    internal unsafe static void DestroyMapNode(NativeLayouts.NativeBlock24Slot01* p)
    {
        DestroyVector(p);
    }

    internal unsafe static void ClearSetBuckets(NativeLayouts.SetBucketHead* p)
    {
        DestroyTree((NativeLayouts.NativeBlock16Part03*)p, (NativeLayouts.SetNodeHeadAlt*)p);
    }

    internal unsafe static NativeLayouts.NativeBlock8Part04* InitMapIterator(NativeLayouts.NativeBlock8Part04* p, NativeLayouts.Sized80Block078* _Pnode, NativeLayouts.NativeBlock16Part08* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal unsafe static NativeLayouts.SetBaseHead* AsMapBase(NativeLayouts.MapBaseHolder* p)
    {
        return (NativeLayouts.SetBaseHead*)p;
    }

    /// <summary>
    /// The sized delete is passed the element count times 8 bytes. For example, 5 ids release 40
    /// bytes.
    /// </summary>
    internal unsafe static void FreeBrowseIdArray(NativeLayouts.BrowseIdAllocator* p, ADSK_CMAPI.CBrowseId** _Ptr, ulong _Count)
    {
        @delete(_Ptr, _Count * 8uL);
    }

    internal unsafe static void DestroyBrowseIdRange(ADSK_CMAPI.CBrowseId** _First, ADSK_CMAPI.CBrowseId** _Last, NativeLayouts.BrowseIdAllocator* _Al)
    {
    }

    internal unsafe static void ReleaseStringVector(NativeLayouts.Sized16Block095* p)
    {
        DestroyList((NativeLayouts.StringVectorBase*)p);
    }

    internal unsafe static void ReleaseStringVectorBase(NativeLayouts.Sized16Block116* p)
    {
        DestroyList((NativeLayouts.StringVectorBase*)p);
    }

    internal unsafe static void ReleaseStringMap(NativeLayouts.Sized16Block120* p)
    {
        DestroyTree((NativeLayouts.StringMapBase*)p);
    }

    /// <summary>
    /// Same as FreeIfAllocated: the buffer is deleted only when the first 8-byte word is nonzero.
    /// </summary>
    internal unsafe static void FreeWideBufferIfSet(NativeLayouts.WideBufferHolder* p)
    {
        ulong buffer = (ulong)(*(long*)p);
        if (buffer != 0ul)
        {
            @delete((void*)buffer);
        }
    }

    /// <summary>
    /// Uses the same limit as ReserveCapacityChecked, (2^64 − 1) / 8 rounded down. Larger requests
    /// throw before Reallocate.
    /// </summary>
    internal unsafe static void ReserveWideBuffer(NativeLayouts.NativeBlock24Slot04* p, ulong _Newcapacity)
    {
        if (_Newcapacity > 2305843009213693951L)
        {
            ThrowLengthError();
        }
        Reallocate(p, _Newcapacity);
    }

    /// <summary>
    /// Replaces the BSTR wrapper's data with new data built from s. The old data is released and p
    /// is set to zero first, so if a later step throws, p does not point at released data.
    /// </summary>
    internal unsafe static void AssignBstrFromString(_bstr_t* p, char* s)
    {
        _bstr_t.Data_t* data;
        ulong oldData = (ulong)(*(long*)p);
        if (oldData != 0ul)
        {
            ReleaseBstrData(oldData);
            *(long*)p = 0L;
        }
        // A raw 24-byte block is allocated, and ConstructBstrData builds the wrapper's data inside
        // it from s.
        _bstr_t.Data_t* newData = (_bstr_t.Data_t*)@new(24ul);
        bool constructed = false;
        try
        {
            if (newData != null)
            {
                data = ConstructBstrData(newData, s, false);
            }
            else
            {
                data = null;
            }
            // The flag is set only after construction returns, so the finally block frees the raw
            // block only when ConstructBstrData threw.
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                @delete(newData);
            }
        }
        *(long*)p = (long)data;
        // If the allocation returned null, data is null and p is left at zero before
        // _com_issue_error is raised with -2147024882.
        if (data == null)
        {
            _com_issue_error(-2147024882);
        }
    }

    /// <summary>
    /// Turns a native string into a Guid. A null pointer and any text the Guid constructor rejects
    /// both give Guid.Empty, so callers compare against Guid.Empty to detect failure.
    /// </summary>
    internal unsafe static Guid ParseGuidOrEmpty(char* value)
    {
        Guid guid = Guid.Empty;
        if (value != null)
        {
            try
            {
                guid = new Guid(new string(value));
            }
            catch (Exception)
            {
                guid = Guid.Empty;
            }
        }
        return guid;
    }

    /// <summary>
    /// Deletes an object from a library under the anonymous security context. Both a malformed
    /// family id and a service failure are caught, logged, and reported as false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool DeleteLibraryObject(char* szLibraryAttachName, char* szFamilyId)
    {
        try
        {
            SecurityContext anonymousSecurityContext = new SignInUtil().GetAnonymousSecurityContext();
            // The id is parsed inside the try block, so a FormatException from bad text becomes
            // false rather than reaching the native caller.
            Guid guid = new Guid(new string(szFamilyId));
            ContentServiceMethods.DeleteObject(anonymousSecurityContext, new string(szLibraryAttachName), guid);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return false;
        }
        return true;
    }

    /// <summary>
    /// Looks up the library whose GUID is in libraryId and writes its Id, cast to int, into
    /// *libLongId. It returns 0 on success. It returns E_FAIL for an unparseable GUID, a lookup
    /// exception, or a null or empty result, and in each of those cases *libLongId is not written.
    /// </summary>
    internal unsafe static int ResolveLibraryLongId(char* libraryId, int* libLongId)
    {
        SecurityContext anonymousSecurityContext = new SignInUtil().GetAnonymousSecurityContext();
        Guid[] libraryIds = new Guid[1];
        libraryIds[0] = ParseGuidOrEmpty(libraryId);
        // Guid.Empty here means ParseGuidOrEmpty failed, so the method returns before any service
        // call.
        if (libraryIds[0].Equals(Guid.Empty))
        {
            return -2147467259;
        }
        KnowledgeLibrary[] libraries = null;
        try
        {
            libraries = KnowledgeLibraryServiceMethods.FindKnowledgeLibraries(anonymousSecurityContext, libraryIds, KnowledgeLibraryServiceMethods.CurrentPartitionId);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return -2147467259;
        }
        // Only the first library found is used, even if the service returns more than one.
        if (libraries != null && libraries.Length >= 1)
        {
            *libLongId = (int)libraries[0].Id;
            return 0;
        }
        return -2147467259;
    }

    internal unsafe static void DestroyFamilyMapBase(NativeLayouts.NativeBlock16Part48* p)
    {
        DestroyTree((NativeLayouts.NativeBlock16Part22*)p, (NativeLayouts.StringTreeBase*)p);
    }

    /// <summary>
    /// Writes the family's "Icon" aspect to path through SaveBytesToFile. An empty library id
    /// returns false before any server call. A bad GUID is caught and returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SaveFamilyIcon(char* libraryId, char* familyGuidStr, char* path)
    {
        // The security context is obtained before the id is checked. The string(char*) constructor
        // turns a null pointer into an empty string, so a null libraryId also reaches the false
        // return below.
        SecurityContext anonymousSecurityContext = new SignInUtil().GetAnonymousSecurityContext();
        string library = new string(libraryId);
        if (string.IsNullOrEmpty(library))
        {
            return false;
        }
        byte[] iconData = null;
        try
        {
            ContentServiceMethods.GetFamilyAspect(anonymousSecurityContext, library, new Guid(new string(familyGuidStr)), "Icon", string.Empty, out iconData);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return false;
        }
        // If the service left iconData null or empty, SaveBytesToFile returns false and no file is
        // written.
        return SaveBytesToFile(iconData, path);
    }

    /// <summary>
    /// Writes every "Template" aspect of a family into the folder path. It first asks the service
    /// for the template indexes, makes sure the folder exists, then fetches each aspect in turn and
    /// writes its bytes to a file named by the aspect's Index. It returns true after the loop even
    /// if every template was skipped.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool ExportFamilyTemplates(char* libraryId, char* familyGuidStr, char* path)
    {
        SecurityContext anonymousSecurityContext = new SignInUtil().GetAnonymousSecurityContext();
        string library = new string(libraryId);
        if (string.IsNullOrEmpty(library))
        {
            return false;
        }
        string[] indexes = null;
        try
        {
            // A malformed family GUID throws here and returns false, so the loop below can only
            // meet service errors, not parse errors.
            indexes = ContentServiceMethods.GetObjectDataIndexes(anonymousSecurityContext, library, new Guid(new string(familyGuidStr)), LibrarySchemaNamespace, "Family", LibrarySchemaNamespace, "Template");
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return false;
        }
        // A null index list returns false. An empty list passes, creates the folder, and returns
        // true without writing any file.
        if (indexes == null)
        {
            return false;
        }
        string folder = new string(path);
        if (string.IsNullOrEmpty(folder))
        {
            return false;
        }
        // The folder is created only when missing. A creation failure, for example from a bad path
        // or denied access, ends the export with false.
        if (!Directory.Exists(folder))
        {
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                return false;
            }
        }
        byte[] data = null;
        FamilyAspect familyAspect = null;
        for (int i = 0; i < indexes.Length; i++)
        {
            // data and familyAspect are reset on each pass, so a failed fetch cannot leave the
            // previous template's bytes to be written again.
            data = null;
            familyAspect = null;
            try
            {
                familyAspect = ContentServiceMethods.GetFamilyAspect(anonymousSecurityContext, library, new Guid(new string(familyGuidStr)), "Template", indexes[i], out data);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                continue;
            }
            // A template whose fetch returned no bytes or no aspect is skipped, and the loop goes
            // on to the next index.
            if (data == null || familyAspect == null)
            {
                continue;
            }
            // The file name comes from the Index on the returned aspect, not from indexes[i], and
            // it must resolve to a location inside the folder. Otherwise this template is skipped.
            string file = ResolvePathInFolder(folder, familyAspect.Index);
            if (file == null)
            {
                Debug.WriteLine("Template index does not name a file in the target folder: " + familyAspect.Index);
                continue;
            }
            // Attributes on an existing file are reset to Normal, which clears read-only, so that
            // opening it with FileMode.Create can overwrite it. A failure here ends the whole
            // export with false.
            if (File.Exists(file))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.ToString());
                    return false;
                }
            }
            // An open failure returns false at once. Files written on earlier passes stay on disk.
            FileStream fileStream = null;
            BinaryWriter binaryWriter = null;
            try
            {
                // FileMode.Create truncates an existing file or creates a new one, so each
                // template fully replaces the previous contents.
                fileStream = new FileStream(file, FileMode.Create);
                binaryWriter = new BinaryWriter(fileStream);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                return false;
            }
            binaryWriter.Write(data);
            binaryWriter.Close();
            fileStream.Close();
        }
        return true;
    }

    /// <summary>
    /// Joins name onto folder and returns the full path only when it lies strictly below the
    /// folder. It returns null for an empty name, for a path outside the folder, for the folder
    /// itself, or when path resolution throws.
    /// </summary>
    private static string ResolvePathInFolder(string folder, string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        try
        {
            string baseFull = Path.GetFullPath(folder);
            // Adding the separator makes the prefix test match whole directory names. Without it,
            // base "C:\t" would accept "C:\tmp\x" because "C:\tmp\x" starts with "C:\t".
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            // Path.Combine with a rooted name returns that name unchanged, and GetFullPath
            // collapses "..". Both results still face the prefix test. For example, folder "C:\t"
            // with name "..\x.bin" resolves to "C:\x.bin", which does not start with "C:\t\", so
            // null is returned.
            string full = Path.GetFullPath(Path.Combine(baseFull, name));
            // The length test rejects names such as "." that resolve to the folder itself. The
            // prefix comparison ignores case.
            if (full.Length <= baseFull.Length || !full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return full;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// Deletes a category using the signed-in security context from GetSecurityContext, not the
    /// anonymous one used for the other deletes here.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool DeleteLibraryCategory(char* szLibraryAttachName, char* szCategoryId, char* szDomainName)
    {
        try
        {
            SecurityContext securityContext = new SignInUtil().GetSecurityContext();
            // The service takes the domain name before the category id, which is the reverse of
            // this method's parameter order.
            ContentServiceMethods.DeleteCategory(securityContext, new string(szLibraryAttachName), new string(szDomainName), new string(szCategoryId));
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return false;
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSignedInAnonymously()
    {
        return new SignInUtil().IsSignedInAsAnonymous_Quiet();
    }

    /// <summary>
    /// Passes the change-description XML to CopyFamToLibProc.ManageFamilies under the signed-in
    /// context. It returns 0 when that call returns true and 1 when it returns false. If getting
    /// the context, building the processor or running it throws, it returns E_FAIL.
    /// </summary>
    internal unsafe static int ManageFamiliesChanges(char* changeDescXML, HWND__* handle)
    {
        bool result = false;
        SignInUtil signInUtil = new SignInUtil();
        SecurityContext securityContext = null;
        try
        {
            securityContext = signInUtil.GetSecurityContext();
            string changeDescriptionInputString = new string(changeDescXML);
            CopyFamToLibProc copyFamToLibProc = new CopyFamToLibProc(securityContext, true, handle);
            result = copyFamToLibProc.ManageFamilies(changeDescriptionInputString);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return -2147467259;
        }
        return result ? 0 : 1;
    }

    /// <summary>
    /// Clears the content service cache under the anonymous context. Any exception goes straight to
    /// the caller.
    /// </summary>
    internal static void InvalidateContentCache()
    {
        ContentServiceMethods.InvalidateCache(new SignInUtil().GetAnonymousSecurityContext());
    }

    internal unsafe static void ReleaseStringTreeRoot(NativeLayouts.StringTreeRoot* p)
    {
        DestroyTree((NativeLayouts.NativeBlock16Part22*)p, (NativeLayouts.StringTreeBase*)p);
    }

    internal unsafe static void ReleaseWideStringList(NativeLayouts.NativeBlock24Slot06* p)
    {
        DestroyVector(p);
    }

    /// <summary>
    /// Stores the argument's address in the first 8 bytes of p and returns p.
    /// </summary>
    internal unsafe static NativeLayouts.NativeBlock8Part20* InitWithStringArg(NativeLayouts.NativeBlock8Part20* p, ATL.StringHandle* _Parg, NativeLayouts._Container_base0* _Pvector)
    {
        *(long*)p = (long)_Parg;
        return p;
    }

    internal unsafe static NativeLayouts.NativeBlock8Part15* InitTreeIterator(NativeLayouts.NativeBlock8Part15* p, NativeLayouts.Sized48Block092* _Pnode, NativeLayouts.NativeBlock16Part22* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal unsafe static void FreeCategoryParameterValues(NativeLayouts.CategoryValueHolder* p, CategoryParameterValue* _Ptr, ulong _Count)
    {
        @delete(_Ptr, _Count * 48uL);
    }

    internal unsafe static void ReleaseCategoryBuffer(CategoryBuffer* p)
    {
        DestroyVector(p);
    }

    internal unsafe static void ReleaseCategoryTreeBase(NativeLayouts.Sized16Block134* p)
    {
        DestroyTree((NativeLayouts.CategoryTreeBase*)p);
    }

    internal unsafe static void ReleaseCategoryTreeNodes(NativeLayouts.Sized16Block124* p)
    {
        DestroyTree((NativeLayouts.CategoryTreeNodeBase*)p);
    }

    /// <summary>
    /// Maps one Base64 alphabet code to its 6-bit value, and returns 64 for any code outside the
    /// alphabet. Traced: 'A' (65) gives 0, 'a' (97) gives 97 − 71 = 26, '0' (48) gives 48 + 4 = 52,
    /// '+' (43) gives 62, '/' (47) gives 63, and '=' (61) gives 64.
    /// </summary>
    internal static int DecodeBase64Char(uint nCode)
    {
        // The subtraction is unsigned, so a code below 65 wraps to a very large value and fails
        // the 0..25 test. One comparison therefore checks both ends of the range.
        uint offset = nCode - 65u;
        if (offset <= 25u)
        {
            return (int)offset;
        }
        if (nCode - 97u <= 25u)
        {
            return (int)nCode - 71;
        }
        if (nCode - 48u <= 9u)
        {
            return (int)nCode + 4;
        }
        return (nCode == 43) ? 62 : ((nCode == 47) ? 63 : 64);
    }

    internal unsafe static CCategoryTreeUtil* AssignCategoryTree(CCategoryTreeUtil* p, CCategoryTreeUtil* source)
    {
        return p;
    }

    internal unsafe static CCategoryTreeUtil* AssignCategoryTreeCopy(CCategoryTreeUtil* p, CCategoryTreeUtil* source)
    {
        return p;
    }

    /// <summary>
    /// Queues ReleaseCentrum to run at process exit through _atexit_m.
    /// </summary>
    internal unsafe static void RegisterFirstExitHandler()
    {
        _atexit_m((delegate*<void>)(&ReleaseCentrum));
    }

    /// <summary>
    /// Queues ReleaseAsyncWindow to run at process exit through _atexit_m.
    /// </summary>
    internal unsafe static void RegisterSecondExitHandler()
    {
        _atexit_m((delegate*<void>)(&ReleaseAsyncWindow));
    }

    internal unsafe static void ReleaseFileSpecVector(NativeLayouts.NativeBlock24Slot09* p)
    {
        DestroyVector(p);
    }

    internal unsafe static void ReleaseLibraryNameVector(NativeLayouts.NativeBlock16Part28* p)
    {
        DestroyList(p);
    }

    internal unsafe static void ReleaseCategoryVector(NativeLayouts.NativeBlock24Slot08* p)
    {
        DestroyVector(p);
    }

    internal unsafe static NativeLayouts.NativeBlock8Part25* InitVectorIteratorArg(NativeLayouts.NativeBlock8Part25* p, NativeLayouts.NativeBlock48Part01* _Parg, NativeLayouts._Container_base0* _Pvector)
    {
        *(long*)p = (long)_Parg;
        return p;
    }

    internal unsafe static NativeLayouts.NodeIteratorHead* InitNodeIteratorBase(NativeLayouts.NodeIteratorHead* p, NativeLayouts.NodeIteratorNode* _Pnode, NativeLayouts.NodeIteratorBase* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal unsafe static NativeLayouts.NativeBlock8Part24* InitStringVectorArg(NativeLayouts.NativeBlock8Part24* p, NativeLayouts.NativeBlock16Part28* _Parg, NativeLayouts._Container_base0* _Pvector)
    {
        *(long*)p = (long)_Parg;
        return p;
    }

    /// <summary>
    /// Each element takes 48 bytes, so for example 3 categories release 144 bytes.
    /// </summary>
    internal unsafe static void FreeCategoryArray(NativeLayouts.CategoryArrayHolder* p, NativeLayouts.NativeBlock48Part01* _Ptr, ulong _Count)
    {
        @delete(_Ptr, _Count * 48uL);
    }

    /// <summary>
    /// Each element takes 16 bytes, so for example 4 names release 64 bytes.
    /// </summary>
    internal unsafe static void FreeNameArray(NativeLayouts.NameArrayHolder* p, NativeLayouts.NativeBlock16Part28* _Ptr, ulong _Count)
    {
        @delete(_Ptr, _Count * 16uL);
    }

    internal unsafe static void FreeBufferIfSet(NativeLayouts.BufferHolderAlt* p)
    {
        ulong buffer = (ulong)(*(long*)p);
        if (buffer != 0ul)
        {
            @delete((void*)buffer);
        }
    }

    internal unsafe static void FreeBufferIfAllocated(NativeLayouts.BufferHolderBase* p)
    {
        ulong buffer = (ulong)(*(long*)p);
        if (buffer != 0ul)
        {
            @delete((void*)buffer);
        }
    }

    /// <summary>
    /// The limit 768614336404564650 equals (2^64 − 1) / 24 rounded down. Larger requests go to
    /// ThrowLengthError before Reallocate.
    /// </summary>
    internal unsafe static void ReserveElementsChecked(NativeLayouts.ElementVector* p, ulong _Newcapacity)
    {
        if (_Newcapacity > 768614336404564650L)
        {
            ThrowLengthError();
        }
        Reallocate(p, _Newcapacity);
    }

    /// <summary>
    /// Same limit as ReserveElementsChecked, (2^64 − 1) / 24 rounded down.
    /// </summary>
    internal unsafe static void ReserveBytesChecked(NativeLayouts.NativeBlock24Slot02* p, ulong _Newcapacity)
    {
        if (_Newcapacity > 768614336404564650L)
        {
            ThrowLengthError();
        }
        Reallocate(p, _Newcapacity);
    }

    internal unsafe static CInvAppUtil* AssignInvAppUtil(CInvAppUtil* p, CInvAppUtil* source)
    {
        return p;
    }

    internal unsafe static FontUtil* AssignFontUtil(FontUtil* p, FontUtil* source)
    {
        return p;
    }

    /// <summary>
    /// The start of the collection is treated as a CString handle and copied from source.
    /// MoveDocCollection below does the same with a move.
    /// </summary>
    internal unsafe static InvDocCollection* CopyDocCollection(InvDocCollection* p, InvDocCollection* source)
    {
        CopyString((ATL.StringHandle*)p, (ATL.StringHandle*)source);
        return p;
    }

    internal unsafe static InvDocCollection* MoveDocCollection(InvDocCollection* p, InvDocCollection* source)
    {
        MoveString((ATL.StringHandle*)p, (ATL.StringHandle*)source);
        return p;
    }

    internal unsafe static AFX_MSGMAP* GetMessageMap(CCCCBLApp* p)
    {
        return GetThisMessageMap();
    }

    internal unsafe static void ExitAppInstance(CCCCBLApp* p)
    {
        ExitInstance((CWinApp*)p);
    }

    internal unsafe static int RunAppInstance(CCCCBLApp* p)
    {
        Run((CWinApp*)p);
        // Returns 1 whatever Run does.
        return 1;
    }

    internal unsafe static int GetLibraryLanguages(CClientBusinessLogic* p, char* bstrLibraryId, char* bstrLanguage, [MarshalAs(UnmanagedType.U1)] bool bEnumOnly, char** pbstrRet)
    {
        return -2147467263;
    }

    internal unsafe static int GetLibraryIcons(CClientBusinessLogic* p, tagSAFEARRAY* pLibraryIds, tagSAFEARRAY** ppIcons)
    {
        return -2147467263;
    }

    internal unsafe static int GetCategoryLanguages(CClientBusinessLogic* p, char* bstrCatId, char* bstrLibraryId, char* bstrLanguageID, [MarshalAs(UnmanagedType.U1)] bool bEnumOnly, char** pbstrRet)
    {
        return -2147467263;
    }

    internal unsafe static int CheckCategoryStrings(CClientBusinessLogic* p, char* bstrCatId, char* bstrLibraryId, char* bstrCategoryStrings, short* pRetVal)
    {
        return -2147467263;
    }

    internal unsafe static int CheckCategoryIcon(CClientBusinessLogic* p, char* bstrCatId, char* bstrLibraryId, char* bstrIconFile, short* pRetVal)
    {
        return -2147467263;
    }

    internal unsafe static int CheckFamilyExists(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, short* pRetVal)
    {
        return -2147467263;
    }

    internal unsafe static int GetFamilyName(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, char** pbstrRet)
    {
        return -2147467263;
    }

    internal unsafe static int CheckFamilyProperties(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, char* bstrProps, short* pRetVal)
    {
        return -2147467263;
    }

    internal unsafe static int CheckFamilyTemplate(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, char* bstrTemplate, short* pRetVal)
    {
        return -2147467263;
    }

    internal unsafe static int CheckFamilyTemplateFile(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, char* bstrTemplate, short* pRetVal)
    {
        return -2147467263;
    }

    internal unsafe static int CheckFamilyParameterMap(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, char* bstrParameterMap, short* pRetVal)
    {
        return -2147467263;
    }

    internal unsafe static int GetFamilyLanguages(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, char* bstrLanguageID, [MarshalAs(UnmanagedType.U1)] bool bEnumOnly, char** pbstrRet)
    {
        return -2147467263;
    }

    internal unsafe static int CheckFamilyStrings(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, char* bstrFamilyStrings, short* pRetVal)
    {
        return -2147467263;
    }

    internal unsafe static int CheckFamilyFile(CClientBusinessLogic* p, char* bstrFamilyId, char* bstrLibraryId, char* bstrFile, short* pRetVal)
    {
        return -2147467263;
    }

    /// <summary>
    /// Fills every output through GetSignedInUserInfo and returns 0. Exceptions thrown inside that
    /// call are not caught here.
    /// </summary>
    internal unsafe static int GetUserSecurityInfo(CClientBusinessLogic* p, long* userID, ATL.StringHandle* Ticket, ATL.StringHandle* RemoteHost, ATL.StringHandle* UserName, ATL.StringHandle* Password, ATL.StringHandle* KnowledgeVault, AccessOptionEnum* AccessOption, bool* CanEdit)
    {
        GetSignedInUserInfo(userID, Ticket, RemoteHost, UserName, Password, KnowledgeVault, AccessOption, CanEdit);
        return 0;
    }

    /// <summary>
    /// Reloads the library configuration and then the library locations, as the two flags ask. With
    /// neither flag set it returns 0 without checking sign-in. With either flag set it returns
    /// E_FAIL unless the current sign-in is anonymous, and E_UNEXPECTED when there is no centrum or
    /// a reload returns false.
    /// </summary>
    internal unsafe static int ApplyLibraryConfigChanges(CClientBusinessLogic* p, [MarshalAs(UnmanagedType.U1)] bool bLibConfigChanged, [MarshalAs(UnmanagedType.U1)] bool bLibLocationsConfigChanged)
    {
        if (!bLibConfigChanged && !bLibLocationsConfigChanged)
        {
            return 0;
        }
        if (!IsSignedInAnonymously())
        {
            return -2147467259;
        }
        Centrum* pCentrum = GetCentrum();
        if (bLibConfigChanged)
        {
            IsCentrumReady(pCentrum);
        }
        if (pCentrum == null)
        {
            return E_UNEXPECTED;
        }
        // The configuration reload comes first. If it fails, the method returns before the
        // locations reload runs.
        if (bLibConfigChanged)
        {
            if (!ReloadLibraryConfig(pCentrum))
            {
                return E_UNEXPECTED;
            }
        }
        if (bLibLocationsConfigChanged)
        {
            if (!ReloadLibraryLocations(pCentrum))
            {
                return E_UNEXPECTED;
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 only when a centrum exists and IsValid reports it valid. Otherwise it returns
    /// E_UNEXPECTED.
    /// </summary>
    internal unsafe static int VerifyLibraryCenter(CClientBusinessLogic* p)
    {
        Centrum* pCentrum = GetCentrum();
        if (pCentrum == null)
        {
            return E_UNEXPECTED;
        }
        return IsValid(pCentrum) ? 0 : E_UNEXPECTED;
    }

    /// <summary>
    /// Returns 0 when the library holds the family named by the moniker and 1 otherwise.
    /// </summary>
    internal unsafe static int CheckLibraryMoniker(CClientBusinessLogic* p, char* libraryName, char* moniker)
    {
        return !LibraryHasMoniker(libraryName, moniker) ? 1 : 0;
    }

    internal unsafe static int SetFamilyActiveState(CClientBusinessLogic* p, char* libraryID, char* familyId, [MarshalAs(UnmanagedType.U1)] bool bActive)
    {
        return SetFamilyActive(libraryID, familyId, bActive);
    }

    internal unsafe static int ManageFamilyChanges(CClientBusinessLogic* p, char* changeDescXML, HWND__* handle)
    {
        return ManageFamiliesChanges(changeDescXML, handle);
    }

    internal unsafe static CEncapFamily* EncapsulateFamily(CClientBusinessLogic* p, Application* pApp, uint dwAppCookie, char* familyID, char* libraryID, [MarshalAs(UnmanagedType.U1)] bool bWorkWithAllLang, [MarshalAs(UnmanagedType.U1)] bool bDownloadAllFamStrings)
    {
        return CreateEncapFamily(pApp, dwAppCookie, familyID, libraryID, bWorkWithAllLang, bDownloadAllFamStrings);
    }

    /// <summary>
    /// Checks for a '{' followed later by a '}'. For "a{b}" the open brace is at 1 and the close
    /// brace at 3, so the result is true. The search for '}' starts at the open brace's index.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HasBraceEnclosure(ATL.StringHandle* text)
    {
        int openIndex = FindChar(text, '{', 0);
        return openIndex >= 0 && FindChar(text, '}', openIndex) > openIndex;
    }

    /// <summary>
    /// Returns the interface pointer stored in the smart pointer. If it is null, _com_issue_error
    /// is raised with -2147467261, and null is returned only if that call returns.
    /// </summary>
    internal unsafe static ReferenceKeyManager* GetReferenceKeyManager(ReferenceKeyManagerPtr* p)
    {
        ulong manager = (ulong)(*(long*)p);
        if (manager != 0ul)
        {
            return (ReferenceKeyManager*)manager;
        }
        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static void ReleaseLibraryStrings(NativeLayouts.NativeBlock24Slot12* p)
    {
        DestroyVector(p);
    }

    /// <summary>
    /// Same rule as GetReferenceKeyManager, applied to the Documents pointer.
    /// </summary>
    internal unsafe static Documents* GetDocuments(DocumentsPtr* p)
    {
        ulong documents = (ulong)(*(long*)p);
        if (documents != 0ul)
        {
            return (Documents*)documents;
        }
        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static void ReleaseDocumentsList(NativeLayouts.DocumentsListHolder* p)
    {
        DestroyList(p);
    }

    /// <summary>
    /// Same rule as GetReferenceKeyManager, applied to the Document pointer.
    /// </summary>
    internal unsafe static Document* GetDocument(NativeRefHandle* p)
    {
        ulong document = (ulong)(*(long*)p);
        if (document != 0ul)
        {
            return (Document*)document;
        }
        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static void ReleaseSafeArray(ATL.SafeArrayHolder* p)
    {
        UnlockAndDestroySafeArray(p);
    }

    /// <summary>
    /// True only when the string is exactly one character long and that character equals ch2. For
    /// example, "," matches ',' but ",," does not.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsSingleChar(ATL.StringHandle* str1, [MarshalAs(UnmanagedType.U2)] char ch2)
    {
        return GetStringLength((ATL.StringHandleBase*)str1) == 1 && GetCharAt((ATL.StringHandleBase*)str1, 0) == ch2;
    }

    /// <summary>
    /// Unlocks the held SAFEARRAY and then destroys it. The holder's pointer is set to zero only
    /// when both calls succeed, so after a failure it still points at the array. An empty holder
    /// returns 0.
    /// </summary>
    internal unsafe static int UnlockAndDestroySafeArray(ATL.SafeArrayHolder* p)
    {
        int result = 0;
        ulong array = (ulong)(*(long*)p);
        if (array != 0ul)
        {
            result = SafeArrayUnlock(array);
            if (result >= 0)
            {
                result = SafeArrayDestroy(*(long*)p);
                if (result >= 0)
                {
                    *(long*)p = 0L;
                }
            }
        }
        return result;
    }

    internal unsafe static void FreeStringArray(NativeLayouts.StringArrayHolder* p, char** _Ptr, ulong _Count)
    {
        @delete(_Ptr, _Count * 8uL);
    }

    /// <summary>
    /// Resizes the held SAFEARRAY. It must be unlocked for SafeArrayRedim and is locked again
    /// afterwards. Without an array it returns E_FAIL, and if the unlock fails it returns that
    /// failure with nothing changed.
    /// </summary>
    internal unsafe static int ResizeSafeArray(ATL.SafeArrayHolder* p, tagSAFEARRAYBOUND* pBound)
    {
        if (!HasSafeArray(p))
        {
            return -2147467259;
        }
        int result = SafeArrayUnlock(*(long*)p);
        if (result >= 0)
        {
            result = SafeArrayRedim(*(long*)p, pBound);
            // The array is locked again even when the resize failed, so it ends up locked as it
            // started. The returned code is the resize failure if there was one, otherwise the
            // lock result.
            int lockResult = SafeArrayLock(*(long*)p);
            result = (result >= 0) ? lockResult : result;
        }
        return result;
    }

    internal unsafe static void ReleaseStringPool(StringPoolHolder* p)
    {
        DestroyVector(p);
    }

    internal unsafe static void DestroyStringRange(char** _First, char** _Last, NativeLayouts.StringArrayHolder* _Al)
    {
    }

    /// <summary>
    /// Frees the 16-byte node only when _Dealloc is true. Otherwise the call does nothing.
    /// </summary>
    internal unsafe static void DeleteBufferNode(NativeLayouts.BufferNode* p, [MarshalAs(UnmanagedType.U1)] bool _Dealloc)
    {
        if (_Dealloc)
        {
            @delete((void*)p, 16ul);
        }
    }

    internal unsafe static void ReleaseMapRoot(NativeLayouts.NativeBlock16Part02* p)
    {
        DestroyTree((NativeLayouts.MapRootBase*)p);
    }

    internal unsafe static uint GetAppTimeout(CWinApp* p)
    {
        return 5000u;
    }

    internal unsafe static void* GetAppHandle(CWinApp* p)
    {
        return null;
    }

    internal unsafe static uint GetAppFlags(CWinApp* p)
    {
        return 0u;
    }

    internal unsafe static void DumpObject(CObject* p, CDumpContext* dc)
    {
    }

    internal unsafe static void DisposeObject(CObject* p)
    {
    }

    internal unsafe static void SerializeObject(CObject* p, CArchive* ar)
    {
    }

    internal unsafe static void FreeMemory(void* p)
    {
        @delete(p);
    }

    /// <summary>
    /// Maps the option to a decimal separator character.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U2)]
    internal static char GetDecimalSeparator(EDecimalSeparatorOption eDecimalSeparator)
    {
        // Only the low byte of the option is used. Values other than 1 and 2 use the culture's
        // separator.
        return unchecked((byte)eDecimalSeparator) switch
        {
            1 => '.', 
            2 => ',', 
            _ => GetCultureDecimalSeparator(), 
        };
    }

    /// <summary>
    /// Copies bytes in the manner of memcpy_s, returning 0 on success or an errno value. Copying
    /// zero bytes succeeds even with null pointers. A null destination gives EINVAL (22) and
    /// nothing is written. Once the destination is known, a null source or a destination smaller
    /// than the source makes the whole destination zero-filled before the error is returned.
    /// </summary>
    internal unsafe static int CopySafeMemory(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0)
        {
            return 0;
        }
        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        // The copy happens only when a source exists and fits. For example, 8 source bytes into a
        // 16-byte destination copies 8 bytes and returns 0.
        if (_Source != null && _DestinationSize >= _SourceSize)
        {
            memcpy(_Destination, _Source, _SourceSize);
            return 0;
        }
        // The destination is zeroed before the error is reported, so a caller never sees partial
        // data. For example, 8 source bytes into a 4-byte destination zero those 4 bytes and
        // return ERANGE (34).
        memset(_Destination, 0, _DestinationSize);
        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }
        return 22;
    }

    internal unsafe static CEnvUtil* AssignEnvUtil(CEnvUtil* p, CEnvUtil* source)
    {
        return p;
    }

    internal unsafe static CEnvUtil* CopyConstructEnvUtil(CEnvUtil* p)
    {
        return p;
    }

    internal unsafe static void DestroyEnvUtil(CEnvUtil* p)
    {
    }

    /// <summary>
    /// Returns the address held by the BSTR wrapper, reinterpreted as char**. If the wrapper is
    /// empty, it first builds empty data in a new 24-byte block. If construction throws, the block
    /// is deleted. If allocation returns null, _com_issue_error is raised.
    /// </summary>
    internal unsafe static char** GetBstrBuffer(_bstr_t* p)
    {
        if (*(long*)p == 0L)
        {
            _bstr_t.Data_t* data;
            _bstr_t.Data_t* newData = (_bstr_t.Data_t*)@new(24ul);
            bool constructed = false;
            try
            {
                if (newData != null)
                {
                    data = ConstructBstrData(newData, null, false);
                }
                else
                {
                    data = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    @delete(newData);
                }
            }
            *(long*)p = (long)data;
            if (data == null)
            {
                _com_issue_error(-2147024882);
            }
        }
        return (char**)(*(long*)p);
    }

    /// <summary>
    /// Builds new data from p and s before releasing p's old data. If construction throws, p still
    /// holds its previous value. Only after the new data exists is the old data released and
    /// replaced.
    /// </summary>
    internal unsafe static _bstr_t* AssignBstrFromBstr(_bstr_t* p, _bstr_t* s)
    {
        _bstr_t.Data_t* data;
        _bstr_t.Data_t* newData = (_bstr_t.Data_t*)@new(24ul);
        bool constructed = false;
        try
        {
            if (newData != null)
            {
                data = ConstructBstrData(newData, p, s);
            }
            else
            {
                data = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                @delete(newData);
            }
        }
        if (data == null)
        {
            _com_issue_error(-2147024882);
        }
        // The old data is released only after the null check, so a failed allocation that leads to
        // _com_issue_error leaves the original data in place.
        ulong oldData = (ulong)(*(long*)p);
        if (oldData != 0ul)
        {
            ReleaseBstrData(oldData);
            *(long*)p = 0L;
        }
        *(long*)p = (long)data;
        return p;
    }

    internal unsafe static void DestroyCObject(CObject* p)
    {
    }

    internal unsafe static void DestroyCException(CException* p)
    {
    }

    /// <summary>
    /// Writes the whole array to the path, replacing any existing file. Null or empty data returns
    /// false without creating a file. An I/O failure is logged and returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SaveBytesToFile(byte[] data, char* path)
    {
        if (data == null || data.Length == 0)
        {
            return false;
        }
        try
        {
            File.WriteAllBytes(new string(path), data);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when the library (by attach name) holds the family whose id the moniker is.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool LibraryHasMoniker(char* libraryName, char* moniker)
    {
        // Any exception, including a malformed moniker GUID or a failed sign-in lookup, is
        // reported as false. The result cannot tell a missing family from a failed call.
        try
        {
            ContentServiceMethods.GetAllObjectData(new SignInUtil().SecurityContext, new string(libraryName), new Guid(new string(moniker)), LibrarySchemaNamespace, "Family", (string[][])null);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// libraryId is the library's attach name, handed to the server as SaveFamilyIcon hands its
    /// libraryId. E_FAIL for an unknown library or family.
    /// </summary>
    internal unsafe static int SetFamilyActive(char* libraryId, char* familyId, [MarshalAs(UnmanagedType.U1)] bool bActive)
    {
        try
        {
            // Uses the SecurityContext property of SignInUtil. A bad family GUID and a service
            // failure both become E_FAIL.
            ContentServiceMethods.SetFamilyActive(new SignInUtil().SecurityContext, new string(libraryId), new Guid(new string(familyId)), bActive);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return -2147467259;
        }
        return 0;
    }

    /// <summary>
    /// The sign-in knows only the user's name: a signed-in user has id 1, read-write access and a
    /// ticket made of name and vault; the anonymous user id 0, read-only access and no ticket.
    /// The vault is the store's file name, the host this machine.
    /// </summary>
    internal unsafe static void GetSignedInUserInfo(long* userID, ATL.StringHandle* ticket, ATL.StringHandle* remoteHost, ATL.StringHandle* userName, ATL.StringHandle* password, ATL.StringHandle* knowledgeVault, AccessOptionEnum* accessOption, bool* canEdit)
    {
        SecurityContext securityContext = new SignInUtil().GetSecurityContext();
        // The vault is the file name of the CONTENT_SERVER_STORE variable without its extension.
        // For example, "D:\data\main.vault" gives "main".
        string vault = Path.GetFileNameWithoutExtension(Environment.GetEnvironmentVariable("CONTENT_SERVER_STORE"));
        bool signedIn = !securityContext.IsAnonymous;
        *userID = signedIn ? 1 : 0;
        // The ticket is the Base64 of the UTF-8 bytes of name + "@" + vault. For user "user" and
        // vault "main", that is the Base64 of "user@main". The anonymous user gets an empty
        // ticket.
        SetString(ticket, signedIn ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(securityContext.UserName + "@" + vault)) : "");
        SetString(remoteHost, Environment.MachineName);
        SetString(userName, securityContext.UserName);
        SetString(password, "");
        SetString(knowledgeVault, vault);
        *accessOption = signedIn ? AccessOptionEnum.kReadWrite : AccessOptionEnum.kReadOnly;
        *canEdit = signedIn;
    }

    /// <summary>
    /// Replaces the CString's text with a heap copy of the text.
    /// </summary>
    internal unsafe static void SetString(ATL.StringHandle* p, string text)
    {
        // The old text is released before the new pointer from CopyText is stored, so the handle
        // owns only the new copy.
        ReleaseString(p);
        fixed (char* s = text)
        {
            *(char**)p = CopyText(s);
        }
    }

    /// <summary>
    /// Releases the library centre that GetCentrum made.
    /// </summary>
    internal unsafe static void ReleaseCentrum()
    {
        // The null check and the reset to null make a second call do nothing. The string at the
        // start of the centrum block is released before the block itself is deleted.
        if (centrum != null)
        {
            ReleaseString((ATL.StringHandle*)centrum);
            @delete(centrum);
            centrum = null;
        }
    }

    /// <summary>
    /// Lets go of the window that asynchronous notifications went to.
    /// </summary>
    internal unsafe static void ReleaseAsyncWindow()
    {
        asyncWindow = null;
    }
}
