/*
 * Builds content-center family packages from new-family XML, publishes them to a library and keeps
 * a file cache of family XML, alongside many thin helpers that cast a native layout pointer and
 * forward it to a destroy, release or init routine. CreateFamilyFromIpt drives the main path: it
 * loads the XML, resolves file paths, gets a package either fresh from CreateFamilyPackage or from
 * a source family through BuildFamilyPackage and CopyFamilyPackets, then adds thumbnail, template,
 * health, category-parameter and client-revision packets before publishing and linking categories.
 * The package helpers read and write Objects[0].ObjectTypes[0], the single object type that
 * CreateFamilyPackage sets up. ProcessFamilyXml, FamilyExists and CheckFamilyExists share the
 * per-library, per-family file layout of CachedFamilyPath. TranslateToc separately rewrites
 * table-of-contents XML.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using CCServerProxies.Content;
using CCServerProxies.Security;
using Connectivity.Library.Common.ContentCenter.Objects;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;

internal partial class Module1
{
    /// <summary>
    /// Type namespace of Family objects and the namespace passed to the packet lookups, AddPacket
    /// calls and service requests in this file.
    /// </summary>
    private const string LibrarySchemaNamespace = "http://www.autodesk.com/msd/plm/schema/library";

    /// <summary>
    /// Copy with memcpy_s-style return codes. A zero source size returns 0 before any pointer is
    /// checked. A null destination gives 22. When the copy cannot happen, the destination is zeroed
    /// first: with destination size 8 and source size 16, the 8 bytes are cleared, errno is set to
    /// 34 and 34 is returned.
    /// </summary>
    internal static unsafe int SecureCopy(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0ul)
        {
            return 0;
        }
        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source != null && _DestinationSize >= _SourceSize)
        {
            memcpy(_Destination, _Source, _SourceSize);
            return 0;
        }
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

    /// <summary>
    /// The same pointer serves as both the container and its allocator argument. Most release
    /// wrappers below use this pattern with their own types.
    /// </summary>
    internal static unsafe void DisposeRange(NativeLayouts.NativeBlock16Part46* p)
    {
        DestroyRange((NativeLayouts.NativeBlock16Part20*)p, (NativeLayouts.NodeAllocator*)p);
    }

    internal static unsafe void ReleaseCollection(NativeLayouts.NativeBlock16Slot33* p)
    {
        DestroyList((NativeLayouts.NativeBlock16Part05*)p, (NativeLayouts.ListNodeAllocator*)p);
    }

    /// <summary>
    /// Only the node pointer is written, into the first 8 bytes. The list argument is not read.
    /// </summary>
    internal static unsafe NativeLayouts.NativeBlock8Part02* InitNodeRef(NativeLayouts.NativeBlock8Part02* p, NativeLayouts.Sized40Block075* _Pnode, NativeLayouts.NativeBlock16Part05* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    /// <summary>
    /// The head node from BuyHeadNode is stored in the first 8 bytes, with p also passed as the
    /// allocator.
    /// </summary>
    internal static unsafe void InitBuffer(NativeLayouts.ListHeadHolder* p)
    {
        *(long*)p = (long)BuyHeadNode((NativeLayouts.NodeAllocator*)p);
    }

    internal static unsafe void DestroyNode(NativeLayouts.Sized16Block132* p)
    {
        DestroyElement((NativeLayouts.ListNodeValue*)p);
    }

    internal static unsafe void FreeString(NativeLayouts.NativeBlock16Part62* p)
    {
        ReleaseString((ATL.StringHandle*)p);
    }

    internal static unsafe void ClearVariant(_variant_t* p)
    {
        VariantClear((tagVARIANT*)p);
    }

    /// <summary>
    /// Returns false for every input without reading the pointer.
    /// </summary>
    internal static unsafe bool HasNoValue(Indexer.Value* p)
    {
        return false;
    }

    /// <summary>
    /// Returns true for every input without reading the pointer.
    /// </summary>
    internal static unsafe bool IsLocalizedValue(Indexer.LocalizedValue* p)
    {
        return true;
    }

    internal static unsafe void ResetRange(NativeLayouts.NativeBlock16Part44* p)
    {
        DestroyRangeEntries((NativeLayouts.NativeBlock16Part18*)p, (NativeLayouts.RangeNodeAllocator*)p);
    }

    /// <summary>
    /// Material columns are released through their ColInfo base, which frees the name string at
    /// offset 8.
    /// </summary>
    internal static unsafe void ReleaseMaterialColumn(Indexer.Generator.MaterialColInfo* p)
    {
        ReleaseColumnInfo((Indexer.Generator.ColInfo*)p);
    }

    internal static unsafe void ReleaseMaterialRefColumn(Indexer.Generator.MaterialRefColInfo* p)
    {
        ReleaseColumnInfo((Indexer.Generator.ColInfo*)p);
    }

    /// <summary>
    /// Base64 output length for nSrcLen input bytes. Bit value 1 of dwFlags leaves out the
    /// leftover-byte term and bit value 2 leaves out line breaks. With neither bit set, 10 bytes
    /// give 18, as the steps below show.
    /// </summary>
    internal static int GetBase64EncodedLength(int nSrcLen, uint dwFlags)
    {
        // The product is formed in a long so that 4 * nSrcLen cannot overflow; results above
        // int.MaxValue raise E_FAIL through ThrowIfFailed.
        long scaledLength = nSrcLen * 4L;
        if (scaledLength > int.MaxValue)
        {
            ThrowIfFailed(-2147467259);
        }
        // Integer division truncates, so for 10 bytes this is 40 / 3 = 13. With flag bit 1 set, 13
        // stays and the rounding below lifts it to 16.
        int length = (int)(scaledLength / 3L);
        if ((dwFlags & 1u) == 0u)
        {
            // Without bit 1, the leftover bytes (nSrcLen mod 3) are added back. For 10 bytes this
            // adds 1, so length becomes 14.
            length += nSrcLen - nSrcLen / 3 * 3;
        }
        // Output lines are 76 characters long. lineCount always counts one more line than the full
        // ones, even when length divides evenly.
        int fullLines = length / 76;
        int lineCount = fullLines + 1;
        int lastLineLength = length - fullLines * 76;
        if (lastLineLength != 0)
        {
            // A partial last line is rounded up to a whole 4-character group. Continuing the
            // example, 14 has remainder 2, so 2 is added and length becomes 16.
            int partialGroup = lastLineLength % 4;
            if (partialGroup != 0)
            {
                length += 4 - partialGroup;
            }
        }
        // Without bit 2, two characters are added for each counted line, including the extra one;
        // in the 10-byte example 16 + 2 gives 18.
        if ((dwFlags & 2u) == 0u)
        {
            length += lineCount * 2;
        }
        return length;
    }

    internal static unsafe void DisposeEntries(NativeLayouts.NativeBlock16Part42* p)
    {
        DestroyEntries((NativeLayouts.NativeBlock16Part16*)p, (NativeLayouts.EntryAllocator*)p);
    }

    internal static unsafe void ReleaseIndexList(NativeLayouts.NativeBlock16Part41* p)
    {
        DestroyIndexList((NativeLayouts.NativeBlock16Part15*)p, (NativeLayouts.IndexListAllocator*)p);
    }

    internal static unsafe void ReleaseSmartArray(NativeLayouts.NativeBlock16Part49* p)
    {
        DestroySmartArray((NativeLayouts.NativeBlock16Part23*)p, (NativeLayouts.SmartArrayAllocator*)p);
    }

    internal static unsafe void ReleaseSlotList(NativeLayouts.NativeBlock16Part47* p)
    {
        DestroySlotList((NativeLayouts.NativeBlock16Part21*)p, (NativeLayouts.SlotAllocator*)p);
    }

    /// <summary>
    /// Passes a null source library, so the family starts from an empty package rather than from a
    /// source family.
    /// </summary>
    internal static unsafe int CreateFamilyFromIpt(char* szFullNewFamily, char* szIptFilesPath, Application* pInvApp, ATL.StringHandle* retIndex)
    {
        return CreateFamilyFromIpt(szFullNewFamily, szIptFilesPath, null, pInvApp, retIndex);
    }

    internal static unsafe void ReleaseWeakPointers(NativeLayouts.NativeBlock16Part43* p)
    {
        DestroyWeakPointers((NativeLayouts.NativeBlock16Part17*)p, (NativeLayouts.WeakPointerAllocator*)p);
    }

    /// <summary>
    /// Allocates a 96-byte ColInfo, zeroes it, then stores the generator and a copy of the name.
    /// </summary>
    internal static unsafe Indexer.Generator.ColInfo* CreateColumnInfo(Indexer.Generator* pGen, char* szName)
    {
        Indexer.Generator.ColInfo* info;
        Indexer.Generator.ColInfo* block = (Indexer.Generator.ColInfo*)@new(96ul);
        bool constructed = false;
        try
        {
            info = block != null ? ConstructColumnInfo(block) : null;
            constructed = true;
        }
        finally
        {
            // The block is freed only when construction threw; after success it belongs to the
            // returned info.
            if (!constructed)
            {
                @delete(block);
            }
        }
        // Runs after the try block, so a throw here does not free the block. info is null if the
        // allocation returned null.
        InitializeColumnInfo(info, pGen, szName);
        return info;
    }

    internal static unsafe void ReleaseRecord(NativeLayouts.NativeBlock16Part34* p)
    {
        FreeRecordNodes(p);
    }

    internal static unsafe void ReleaseSlotArray(NativeLayouts.NativeBlock16Part29* p)
    {
        FreeSlotNodes(p);
    }

    /// <summary>
    /// Reads the interface pointer held in the first 8 bytes. A zero pointer issues a COM error
    /// through _com_issue_error, and null is returned only if that call returns.
    /// </summary>
    internal static unsafe UnitsOfMeasure* GetUnitsOfMeasure(NativeSlotHandle* p)
    {
        ulong units = (ulong)(*(long*)p);
        if (units != 0ul)
        {
            return (UnitsOfMeasure*)units;
        }
        _com_issue_error(-2147467261);
        return null;
    }

    internal static unsafe void ReleaseVariantArray(NativeLayouts.NativeBlock16Part30* p)
    {
        ReleaseVariantBuffer(p);
    }

    internal static unsafe void ReleaseBstrArray(NativeLayouts.NativeBlock16Part31* p)
    {
        ReleaseBstrBuffer(p);
    }

    internal static unsafe void ReleaseVariantTable(NativeLayouts.NativeBlock16Part32* p)
    {
        ReleaseVariantStore(p);
    }

    internal static unsafe NativeLayouts.NativeBlock8Part11* InitTreeHead(NativeLayouts.NativeBlock8Part11* p, NativeLayouts.Sized48Block087* _Pnode, NativeLayouts.NativeBlock16Part17* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal static unsafe NativeLayouts.NativeBlock8Part12* InitIteratorNode(NativeLayouts.NativeBlock8Part12* p, NativeLayouts.Sized56Block088* _Pnode, NativeLayouts.NativeBlock16Part18* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal static unsafe NativeLayouts.MapHeadHolder* InitMapHead(NativeLayouts.MapHeadHolder* p, NativeLayouts.MapNode* _Pnode, NativeLayouts.MapNodeAllocator* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal static unsafe NativeLayouts.NativeBlock8Part14* InitSetHead(NativeLayouts.NativeBlock8Part14* p, NativeLayouts.Sized48Block091* _Pnode, NativeLayouts.NativeBlock16Part21* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    internal static unsafe NativeLayouts.VectorHeadHolder* InitVectorHead(NativeLayouts.VectorHeadHolder* p, NativeLayouts.VectorNode* _Pnode, NativeLayouts.VectorNodeAllocator* _Plist)
    {
        *(long*)p = (long)_Pnode;
        return p;
    }

    /// <summary>
    /// The head pointer at offset 0 is used by the node destroy first and then freed as a 24-byte
    /// block. The two neighbouring Release*Buffer/Store methods follow the same order.
    /// </summary>
    internal static unsafe void ReleaseVariantBuffer(NativeLayouts.NativeBlock16Part30* p)
    {
        DestroyVariantNodes((NativeLayouts.VariantNodeAllocator*)p, *(long*)p);
        FreeBlock(*(long*)p, 24ul);
    }

    internal static unsafe void ReleaseBstrBuffer(NativeLayouts.NativeBlock16Part31* p)
    {
        DestroyBstrNodes((NativeLayouts.BstrNodeAllocator*)p, *(long*)p);
        FreeBlock(*(long*)p, 24ul);
    }

    internal static unsafe void ReleaseVariantStore(NativeLayouts.NativeBlock16Part32* p)
    {
        DestroyVariantStoreNodes((NativeLayouts.VariantStoreAllocator*)p, *(long*)p);
        FreeBlock(*(long*)p, 24ul);
    }

    /// <summary>
    /// Stores a slot node from BuySlotNode in the first 8 bytes, with p also serving as the
    /// allocator.
    /// </summary>
    internal static unsafe void InitFlagCount(NativeLayouts.FlagCounter* p)
    {
        *(long*)p = (long)BuySlotNode((NativeLayouts.SlotAllocator*)p);
    }

    internal static unsafe void ReleaseObjectRef(NativeLayouts.ObjectRefHolder* p)
    {
        ReleaseObject((NativeLayouts.ObjectRefValue*)p);
    }

    internal static unsafe void ReleaseLockedRef(NativeLayouts.LockedRefHolder* p)
    {
        ReleaseLocked((NativeLayouts.LockedRefValue*)p);
    }

    internal static unsafe void ReleaseHandleRef(NativeLayouts.HandleRefHolder* p)
    {
        ReleaseHandle((NativeLayouts.HandleRefValue*)p);
    }

    internal static unsafe void ReleaseEventRef(NativeLayouts.Sized16Block130* p)
    {
        ReleaseEvent((NativeLayouts.EventRefValue*)p);
    }

    internal static unsafe void ReleaseSocketRef(NativeLayouts.Sized16Block128* p)
    {
        ReleaseSocket((NativeLayouts.SocketRefValue*)p);
    }

    internal static unsafe void ReleaseTokenRef(NativeLayouts.Sized16Block127* p)
    {
        ReleaseToken((NativeLayouts.TokenRefValue*)p);
    }

    internal static unsafe void ReleaseStreamRef(NativeLayouts.NativeBlock16Part01* p)
    {
        ReleaseStream((NativeLayouts.StreamRefValue*)p);
    }

    internal static unsafe void ReleaseTimerRef(NativeLayouts.Sized16Block133* p)
    {
        ReleaseTimer((NativeLayouts.TimerRefValue*)p);
    }

    internal static unsafe void ReleaseQueueRef(NativeLayouts.Sized16Block129* p)
    {
        ReleaseQueue((NativeLayouts.QueueRefValue*)p);
    }

    /// <summary>
    /// Returns its argument unchanged; ResetInvAppUtil below does nothing.
    /// </summary>
    internal static unsafe CInvAppUtil* GetInvAppUtil(CInvAppUtil* p)
    {
        return p;
    }

    internal static unsafe void ResetInvAppUtil(CInvAppUtil* p)
    {
    }

    /// <summary>
    /// Writes the static enabledFlag field.
    /// </summary>
    internal static void SetEnabledFlag(bool bEnable)
    {
        enabledFlag = bEnable;
    }

    internal static unsafe FontUtil* GetFontUtil(FontUtil* p)
    {
        return p;
    }

    internal static unsafe void ResetFontUtil(FontUtil* p)
    {
    }

    /// <summary>
    /// The collection's first field is handled as a string handle, which SetEmptyFileName writes
    /// and IsEmptyDocCollection tests.
    /// </summary>
    internal static unsafe void ReleaseDocCollection(InvDocCollection* p)
    {
        ReleaseString((ATL.StringHandle*)p);
    }

    internal static unsafe void ResetDocCollection(InvDocCollection* p)
    {
    }

    /// <summary>
    /// Reports success without storing the document or the file name.
    /// </summary>
    internal static unsafe bool AddDocument(InvDocCollection* p, Document* pDoc, ATL.StringHandle* strFileName)
    {
        return true;
    }

    internal static unsafe void SetEmptyFileName(InvDocCollection* p, ATL.StringHandle* strEmptyFileName)
    {
        AssignString((ATL.StringHandle*)p, strEmptyFileName);
    }

    /// <summary>
    /// Returns 1 when the stored empty-file-name string has no content, 0 otherwise.
    /// </summary>
    internal static unsafe int IsEmptyDocCollection(InvDocCollection* p)
    {
        return !HasContent((ATL.StringHandleBase*)p) ? 1 : 0;
    }

    /// <summary>
    /// Creates one object holding one Family object type. Methods that index
    /// Objects[0].ObjectTypes[0] depend on this shape.
    /// </summary>
    internal static Package CreateFamilyPackage()
    {
        Package package = new Package();
        PackageObjectType objectType = package.AddObject().AddObjectType();
        objectType.TypeName = "Family";
        objectType.TypeNamespace = LibrarySchemaNamespace;
        return package;
    }

    /// <summary>
    /// The id is parsed before the try, so a malformed familyID throws to the caller; service or
    /// marshaling failures give null.
    /// </summary>
    internal static unsafe Package GetFamilyPackage(SignInUtil su, string libraryName, char* familyID)
    {
        Guid familyGuid = new Guid(new string(familyID));
        try
        {
            return PackageMarshaler.FromProxyObject(ContentServiceMethods.GetAllObjectData(su.GetAnonymousSecurityContext(), libraryName, familyGuid, LibrarySchemaNamespace, "Family", (string[][])null));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// For each top-level Category it writes a FamilyParameters packet describing the deepest
    /// category of that tree. It returns false when there is none. A null categoriesNode makes
    /// SelectNodes throw, which CreateFamilyFromIpt turns into E_FAIL.
    /// </summary>
    internal static bool AddCategoryParameters(Package package, XmlElement categoriesNode)
    {
        XmlNodeList categories = categoriesNode.SelectNodes("Category");
        if (categories == null || categories.Count == 0)
        {
            return false;
        }
        foreach (XmlNode category in categories)
        {
            XmlNode leaf = category;
            // Follows only the first Category child at each level: for A > B > C the leaf is C,
            // and sibling categories under A or B are not visited.
            for (XmlNode child = category.SelectSingleNode("Category"); child != null; child = child.SelectSingleNode("Category"))
            {
                leaf = child;
            }
            XmlElement leafCategory = (XmlElement)leaf;
            XmlDocument document = new XmlDocument();
            XmlElement parameters = document.CreateElement("FamilyParameters");
            document.AppendChild(parameters);
            string domain = leafCategory.GetAttribute("Domain");
            parameters.SetAttribute("DomainName", domain);
            string internalName = leafCategory.GetAttribute("InternalName");
            parameters.SetAttribute("CategoryName", internalName);
            XmlElement categoryElement = document.CreateElement("Category");
            parameters.AppendChild(categoryElement);
            categoryElement.SetAttribute("InternalName", internalName);
            parameters.SetAttribute("xmlns", "http://www.autodesk.com/msd/plm/schema/library/FamilyParameters.xsd");
            // The leaf's Domain is passed as the packet index, and the new document replaces the
            // package reference that UpdatePacket takes by ref.
            DeltaPublisher.UpdatePacket(ref package, "FamilyParameters", domain, document);
        }
        return true;
    }

    /// <summary>
    /// Makes a fresh Family package holding clones of just the NewFamilyXML and FamilyStrings
    /// packets, compared without case. Every other aspect of the source is left out.
    /// </summary>
    internal static Package CopyFamilyPackets(Package package)
    {
        PackageObjectType sourceType = package.Objects[0].ObjectTypes[0];
        Package copy = CreateFamilyPackage();
        PackageObjectType targetType = copy.Objects[0].ObjectTypes[0];
        foreach (PackagePacket packet in sourceType.PacketsRef)
        {
            string aspect = packet.PacketAspect;
            if (string.Compare(aspect, "NewFamilyXML", true) == 0 || string.Compare(aspect, "FamilyStrings", true) == 0)
            {
                targetType.AddPacket((PackagePacket)packet.Clone());
            }
        }
        return copy;
    }

    /// <summary>
    /// Fetches a source family's NewFamilyXML packet and then each FamilyStrings entry by index. A
    /// null library or empty id returns null without calling the service, and any exception is
    /// written to debug output and gives null.
    /// </summary>
    internal static unsafe Package BuildFamilyPackage(SignInUtil su, C4.Library* pSourceLib, char* sourceFamID)
    {
        if (pSourceLib == null || wcslen(sourceFamID) == 0ul)
        {
            return null;
        }
        try
        {
            SecurityContext context = su.GetAnonymousSecurityContext();
            string libraryName = new string(GetStringBuffer((ATL.StringHandleBase*)GetLibraryName(pSourceLib)));
            Guid familyGuid = new Guid(new string(sourceFamID));
            Package package = PackageMarshaler.FromProxyObject(ContentServiceMethods.GetObjectData(context, libraryName, familyGuid, LibrarySchemaNamespace, "Family", LibrarySchemaNamespace, "NewFamilyXML", null));
            PackageObjectType objectType = package.Objects[0].ObjectTypes[0];
            string[] indexes = ContentServiceMethods.GetObjectDataIndexes(context, libraryName, familyGuid, LibrarySchemaNamespace, "Family", LibrarySchemaNamespace, "FamilyStrings");
            if (indexes != null)
            {
                foreach (string index in indexes)
                {
                    byte[] data = null;
                    FamilyAspect aspect = ContentServiceMethods.GetFamilyAspect(context, libraryName, familyGuid, "FamilyStrings", index, out data);
                    // An index whose aspect or data comes back null is skipped, not treated as a
                    // failure.
                    if (aspect != null && data != null)
                    {
                        PackagePacketData packetData = objectType.AddPacket(aspect.AspectName, LibrarySchemaNamespace, index).Data;
                        packetData.Format = aspect.Format;
                        packetData.SetDataUncompressedBytes(data);
                    }
                }
            }
            return package;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// In update mode the thumbnail is handled only when EditStatus has bit value 1. Otherwise the
    /// result is true and the package is untouched.
    /// </summary>
    internal static bool UpdateThumbnail(bool bUpdate, XmlElement eFamily, Package package)
    {
        if (bUpdate && (GetEditStatus(eFamily) & 1) == 0)
        {
            return true;
        }
        XmlNode thumbnail = eFamily.SelectSingleNode("Thumbnail");
        if (thumbnail == null)
        {
            return false;
        }
        XmlNode file = thumbnail.SelectSingleNode("File");
        if (file == null)
        {
            return false;
        }
        string fullFileName = ((XmlElement)file).GetAttribute("FullFileName");
        // The Thumbnail element is removed before the file is read, so it is gone from the family
        // XML even if AddFileAspect fails. CreateFamilyFromIpt stores the XML after this step.
        eFamily.RemoveChild(thumbnail);
        return AddFileAspect(fullFileName, "Icon", null, package);
    }

    /// <summary>
    /// In update mode templates are handled only when EditStatus has bit value 2. A FamilyTemplates
    /// element with no FamilyTemplate children gives true.
    /// </summary>
    internal static bool UpdateTemplates(bool bUpdate, XmlElement eFamily, Package package)
    {
        if (bUpdate && (GetEditStatus(eFamily) & 2) == 0)
        {
            return true;
        }
        XmlNode templates = eFamily.SelectSingleNode("FamilyTemplates");
        if (templates == null)
        {
            return false;
        }
        bool result = true;
        foreach (XmlNode node in templates.SelectNodes("FamilyTemplate"))
        {
            XmlElement familyTemplate = (XmlElement)node;
            string fileName = familyTemplate.GetAttribute("FileName");
            string name = familyTemplate.GetAttribute("Name");
            // The loop stops at the first file that cannot be added. Templates before it stay in
            // the package and the method returns false.
            result = AddFileAspect(fileName, "Template", name, package);
            if (!result)
            {
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// When both statuses are 0, create mode adds nothing and update mode removes any HealthStatus
    /// packet. Otherwise the packet is written or replaced: EditStatus="3" with no HealthStatus
    /// gives &lt;HealthStatus Edit="3" Value="0"/&gt;. Non-numeric attribute text makes int.Parse
    /// throw.
    /// </summary>
    internal static bool UpdateHealthStatus(bool bUpdate, XmlElement eFamily, Package package)
    {
        int editStatus = GetEditStatus(eFamily);
        int healthStatus = GetHealthStatus(eFamily);
        PackageObjectType objectType = package.Objects[0].ObjectTypes[0];
        if (editStatus == 0 && healthStatus == 0)
        {
            if (!bUpdate)
            {
                return true;
            }
            if (objectType.GetPacket("HealthStatus", LibrarySchemaNamespace, null) != null)
            {
                objectType.RemoveAspect("HealthStatus", LibrarySchemaNamespace, null);
            }
            return true;
        }
        XmlDocument document = new XmlDocument();
        XmlElement status = document.CreateElement("HealthStatus");
        document.AppendChild(status);
        if (editStatus != 0)
        {
            // The raw attribute text is copied, not the parsed number.
            status.SetAttribute("Edit", eFamily.GetAttribute("EditStatus"));
        }
        if (healthStatus != 0)
        {
            status.SetAttribute("Value", eFamily.GetAttribute("HealthStatus"));
        }
        else
        {
            status.SetAttribute("Value", "0");
        }
        PackagePacket packet = objectType.GetPacket("HealthStatus", LibrarySchemaNamespace, null);
        if (packet == null)
        {
            packet = objectType.AddPacket("HealthStatus", LibrarySchemaNamespace);
        }
        packet.Data.SetDataXML(document);
        return true;
    }

    /// <summary>
    /// True only when a ClientRevision packet exists and its root has a non-empty
    /// SourceFamilyRevision.
    /// </summary>
    internal static bool HasSourceRevision(Package package)
    {
        PackagePacket packet = package.Objects[0].ObjectTypes[0].GetPacket("ClientRevision", LibrarySchemaNamespace, null);
        if (packet != null)
        {
            XmlDocument document = packet.Data.GetDataXML();
            if (document != null)
            {
                XmlElement root = document.DocumentElement;
                if (root != null && !string.IsNullOrEmpty(root.GetAttribute("SourceFamilyRevision")))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces the ClientRevision packet. Each call sets a new ClientFamilyRevision GUID, and an
    /// existing SourceFamilyRevision wins over the argument: existing S1 and new S2 keep S1. It
    /// returns true on every path that does not throw.
    /// </summary>
    internal static bool UpdateClientRevision(Package package, string newSrcFamilyRevision)
    {
        PackageObjectType objectType = package.Objects[0].ObjectTypes[0];
        PackagePacket packet = objectType.GetPacket("ClientRevision", LibrarySchemaNamespace, null);
        string sourceRevision = null;
        if (packet != null)
        {
            XmlDocument existing = packet.Data.GetDataXML();
            if (existing != null)
            {
                XmlElement root = existing.DocumentElement;
                if (root != null)
                {
                    sourceRevision = root.GetAttribute("SourceFamilyRevision");
                }
            }
            // The old packet is removed before the new one is added, so only one ClientRevision
            // packet remains.
            objectType.RemoveAspect("ClientRevision", LibrarySchemaNamespace, null);
        }
        if (string.IsNullOrEmpty(sourceRevision) && !string.IsNullOrEmpty(newSrcFamilyRevision))
        {
            sourceRevision = newSrcFamilyRevision;
        }
        XmlDocument document = new XmlDocument();
        XmlElement revision = document.CreateElement("ClientRevision");
        document.AppendChild(revision);
        revision.SetAttribute("ClientFamilyRevision", Guid.NewGuid().ToString());
        if (!string.IsNullOrEmpty(sourceRevision))
        {
            revision.SetAttribute("SourceFamilyRevision", sourceRevision);
        }
        objectType.AddPacket("ClientRevision", LibrarySchemaNamespace).Data.SetDataXML(document);
        return true;
    }

    /// <summary>
    /// Reads the source family's ClientFamilyRevision, which CreateFamilyFromIpt then stores as the
    /// new family's SourceFamilyRevision. Service errors, missing data, unparsable XML or a root
    /// not named ClientRevision give null. A missing attribute gives an empty string.
    /// </summary>
    internal static string GetClientFamilyRevision(SignInUtil su, Guid srcFamID, string sourceLibName)
    {
        FamilyAspect aspect;
        byte[] data = null;
        try
        {
            aspect = ContentServiceMethods.GetFamilyAspect(su.GetAnonymousSecurityContext(), sourceLibName, srcFamID, "ClientRevision", null, out data);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return null;
        }
        if (data == null || aspect == null)
        {
            return null;
        }
        XmlDocument document = new XmlDocument();
        if (!TryLoadXml(data, document))
        {
            return null;
        }
        // Selecting from the document node matches only a root element named ClientRevision.
        XmlElement revision = (XmlElement)document.SelectSingleNode("ClientRevision");
        if (revision == null)
        {
            return null;
        }
        return revision.GetAttribute("ClientFamilyRevision");
    }

    /// <summary>
    /// Parses UTF-8 bytes, with byte-order-mark detection, into the given document. A parse
    /// exception is written to debug output and gives false. The reader is closed on both outcomes.
    /// </summary>
    internal static bool TryLoadXml(byte[] data, XmlDocument xmlDocument)
    {
        if (data == null || xmlDocument == null)
        {
            return false;
        }
        bool loaded = true;
        XmlTextReader reader = new XmlTextReader(new StreamReader(new MemoryStream(data), Encoding.UTF8, true, 1024, false));
        // With no resolver, external entities and DTDs are not fetched while loading.
        reader.XmlResolver = null;
        try
        {
            xmlDocument.Load(reader);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            loaded = false;
        }
        reader.Close();
        return loaded;
    }

    /// <summary>
    /// A missing or empty attribute counts as 0. Bit values 1 and 2 gate UpdateThumbnail and
    /// UpdateTemplates.
    /// </summary>
    internal static int GetEditStatus(XmlElement family)
    {
        string value = family.GetAttribute("EditStatus");
        if (!string.IsNullOrEmpty(value))
        {
            return int.Parse(value);
        }
        return 0;
    }

    internal static int GetHealthStatus(XmlElement family)
    {
        string value = family.GetAttribute("HealthStatus");
        if (!string.IsNullOrEmpty(value))
        {
            return int.Parse(value);
        }
        return 0;
    }

    /// <summary>
    /// Reads the whole file and stores it as a packet whose format is the uppercased extension
    /// without its dot. For "part.ipt" with index "Std", the index becomes "Std.ipt" and the format
    /// "IPT". An empty path, a short read, a missing extension or an exception gives false.
    /// </summary>
    internal static bool AddFileAspect(string fullPath, string aspectName, string index, Package package)
    {
        if (string.IsNullOrEmpty(fullPath))
        {
            return false;
        }
        try
        {
            using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = stream.Length;
                int size = (int)length;
                byte[] data = new byte[size];
                // A single Read call must return the full length; any shortfall is reported as a
                // failure.
                if (stream.Read(data, 0, size) != length)
                {
                    return false;
                }
                stream.Close();
                string extension = Path.GetExtension(fullPath);
                if (string.IsNullOrEmpty(extension))
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(index))
                {
                    index = string.Concat(index, extension);
                }
                int dot = extension.IndexOf('.');
                if (dot != -1)
                {
                    extension = extension.Remove(dot, 1);
                }
                DeltaPublisher.UpdatePacket(ref package, aspectName, index, data, extension.ToUpper());
                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_', so "a/b" becomes "a_b" and
    /// an id stays one path segment.
    /// </summary>
    internal static void SanitizeFolderName(ref string folderName)
    {
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            folderName = folderName.Replace(invalid, '_');
        }
    }

    /// <summary>
    /// Same checks, zeroing and return codes as SecureCopy.
    /// </summary>
    internal static unsafe int SafeMemoryCopy(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0ul)
        {
            return 0;
        }
        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source != null && _DestinationSize >= _SourceSize)
        {
            memcpy(_Destination, _Source, _SourceSize);
            return 0;
        }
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

    /// <summary>
    /// Codes 0 and 80 pass through and are returned. Code 12 raises the MFC memory exception, and
    /// every other code the invalid-argument exception.
    /// </summary>
    internal static int AfxCrtErrorCheck(int error)
    {
        switch (error)
        {
            case 0:
            case 80:
                break;
            case 12:
                AfxThrowMemoryException();
                break;
            case 22:
            case 34:
                AfxThrowInvalidArgException();
                break;
            default:
                AfxThrowInvalidArgException();
                break;
        }
        return error;
    }

    internal static unsafe void ResetFileEntry(NativeLayouts.NativeBlock16Slot34* p)
    {
        DestroyFileEntries((NativeLayouts.NativeBlock16Part06*)p, (NativeLayouts.FileEntryAllocator*)p);
    }

    /// <summary>
    /// Returns 1 when the two strings compare equal, 0 otherwise. Null arguments raise the
    /// invalid-argument exception before either is read.
    /// </summary>
    internal static unsafe int MatchStringElement(ATL.StringHandle* pElement1, char** pElement2)
    {
        if (pElement1 == null || pElement2 == null)
        {
            AfxThrowInvalidArgException();
        }
        char* text = *pElement2;
        return CompareString(pElement1, text) == 0 ? 1 : 0;
    }

    internal static unsafe CMonikerUtility* GetMonikerUtility(CMonikerUtility* p, CMonikerUtility* source)
    {
        return p;
    }

    internal static unsafe CMonikerUtility* GetMonikerUtilityRef(CMonikerUtility* p, CMonikerUtility* source)
    {
        return p;
    }

    internal static unsafe bool TranslateTocString(Translators.CTocTranslator* p, char* bstrOld, char** pbstrRet)
    {
        return TranslateToc(p, bstrOld, pbstrRet);
    }

    /// <summary>
    /// Runs only when no filter is saved yet. Registering a null filter removes the thread's
    /// current message filter, and the previous one is written into the holder's first field.
    /// </summary>
    internal static unsafe void EnsureMessageFilter(CDisableOLEBusyDialog* p)
    {
        if (*(long*)p == 0L)
        {
            CoRegisterMessageFilter(null, (IMessageFilter**)p);
        }
    }

    /// <summary>
    /// Re-registers the saved filter and then clears the holder, so a second call does nothing.
    /// </summary>
    internal static unsafe void RevokeMessageFilter(CDisableOLEBusyDialog* p)
    {
        ulong filter = (ulong)(*(long*)p);
        if (filter != 0ul)
        {
            CoRegisterMessageFilter((IMessageFilter*)filter, null);
            AssignMessageFilter((ATL.MessageFilterHandle*)p, null);
        }
    }

    internal static unsafe void ResetQueueItem(NativeLayouts.NativeBlock16Part50* p)
    {
        DestroyQueueItems((NativeLayouts.NativeBlock16Part24*)p, (NativeLayouts.QueueItemAllocator*)p);
    }

    internal static unsafe void ResetAadEntry(NativeLayouts.NativeBlock16Part45* p)
    {
        DestroyAadEntries((NativeLayouts.NativeBlock16Part19*)p, (NativeLayouts.AadEntryAllocator*)p);
    }

    /// <summary>
    /// Lookup mode: the cached XML is found through the InternalName and Library attributes of the
    /// given XML.
    /// </summary>
    internal static unsafe int LookupFamilyByXml(CPrivateCache* p, char* szFamilyXml, char** pRetVal)
    {
        return ProcessFamilyXml(p, null, null, szFamilyXml, false, pRetVal, false, null, null);
    }

    /// <summary>
    /// Store mode: the given ids, not the XML's attributes, choose the cache file.
    /// </summary>
    internal static unsafe int StoreFamilyXml(CPrivateCache* p, char* szFamilyId, char* szLibraryId, char* szFamilyXml)
    {
        return ProcessFamilyXml(p, szFamilyId, szLibraryId, szFamilyXml, true, null, false, null, null);
    }

    /// <summary>
    /// Sets -1, which is VARIANT_TRUE, when the family's cache file exists. Otherwise it sets 0 and
    /// returns E_FAIL.
    /// </summary>
    internal static unsafe int CheckFamilyExists(CPrivateCache* p, char* szLibraryId, char* szFamilyId, short* pRetVal)
    {
        if (!FamilyExists(szLibraryId, szFamilyId))
        {
            *pRetVal = 0;
            return -2147467259;
        }
        *pRetVal = -1;
        return 0;
    }

    static bool enabledFlag;

    /// <summary>
    /// Zeroes all 96 bytes; InitializeColumnInfo then fills offsets 0 and 8.
    /// </summary>
    internal static unsafe Indexer.Generator.ColInfo* ConstructColumnInfo(Indexer.Generator.ColInfo* p)
    {
        memset(p, 0, 96ul);
        return p;
    }

    /// <summary>
    /// Stores the generator at offset 0 and a copy of the column name at offset 8.
    /// </summary>
    internal static unsafe void InitializeColumnInfo(Indexer.Generator.ColInfo* p, Indexer.Generator* pGen, char* szName)
    {
        ((long*)p)[0] = (long)pGen;
        ((long*)p)[1] = (long)CopyText(szName);
    }

    /// <summary>
    /// Releases only the name string at offset 8; the generator pointer at offset 0 is not
    /// released.
    /// </summary>
    internal static unsafe void ReleaseColumnInfo(Indexer.Generator.ColInfo* p)
    {
        ReleaseString((ATL.StringHandle*)((long*)p + 1));
    }

    /// <summary>
    /// Builds a new family from the new-family XML, file names taken relative to szIptFilesPath,
    /// and publishes it to the library that its Library attribute names, referenced under the leaf
    /// of each category tree. With a source library the family starts from the packets of the
    /// family that its SourceFamily attribute names there. Any failed step gives E_FAIL, and
    /// nothing is published when a step before publishing fails.
    /// </summary>
    internal static unsafe int CreateFamilyFromIpt(char* szFullNewFamily, char* szIptFilesPath, C4.Library* pSourceLib, Application* pInvApp, ATL.StringHandle* retIndex)
    {
        try
        {
            XmlDocument document = new XmlDocument();
            // Disables external resource resolution while the new-family XML is parsed.
            document.XmlResolver = null;
            document.LoadXml(new string(szFullNewFamily));
            XmlElement family = (XmlElement)document.SelectSingleNode("//Family");
            // Each thumbnail and template file name is made relative to szIptFilesPath.
            // Path.Combine("C:\ipt", "t.png") gives "C:\ipt\t.png", and an already rooted name is
            // kept as it is.
            foreach (XmlAttribute fileName in family.SelectNodes("Thumbnail/File/@FullFileName|FamilyTemplates/FamilyTemplate/@FileName"))
            {
                fileName.Value = Path.Combine(new string(szIptFilesPath), fileName.Value);
            }
            // A family without an InternalName gets a fresh id, written back so that the
            // NewFamilyXML packet names it.
            string familyId = family.GetAttribute("InternalName");
            Guid id = string.IsNullOrEmpty(familyId) ? Guid.NewGuid() : new Guid(familyId);
            family.SetAttribute("InternalName", id.ToString("B"));
            SignInUtil su = new SignInUtil();
            Package package = CreateFamilyPackage();
            string sourceRevision = null;
            if (pSourceLib != null)
            {
                // A missing SourceFamily gives an empty string. BuildFamilyPackage then returns
                // null and the method returns E_FAIL.
                string sourceId = family.GetAttribute("SourceFamily");
                fixed (char* sourceFamID = sourceId)
                {
                    package = BuildFamilyPackage(su, pSourceLib, sourceFamID);
                }
                if (package == null)
                {
                    return -2147467259;
                }
                package = CopyFamilyPackets(package);
                sourceRevision = GetClientFamilyRevision(su, new Guid(sourceId), new string(GetStringBuffer((ATL.StringHandleBase*)GetLibraryName(pSourceLib))));
            }
            // The steps run in this order and the first false one stops the rest. Each step may
            // already have changed the package or the family XML.
            if (!UpdateThumbnail(false, family, package) || !UpdateTemplates(false, family, package) || !UpdateHealthStatus(false, family, package) || !AddCategoryParameters(package, (XmlElement)family.SelectSingleNode("Categories")) || !UpdateClientRevision(package, sourceRevision))
            {
                return -2147467259;
            }
            // Stored after the steps above, so the packet holds the resolved paths and the
            // InternalName, without the Thumbnail element.
            DeltaPublisher.UpdatePacket(ref package, "NewFamilyXML", null, document);
            string library = family.GetAttribute("Library");
            // Publishing uses the signed-in context, unlike the anonymous context used for reads.
            SecurityContext context = su.GetSecurityContext();
            ProxyObject proxy = new ProxyObject();
            proxy.InternalName = id;
            proxy.DisplayName = family.GetAttribute("DisplayName");
            proxy.TypeName = "Family";
            proxy.TypeNamespace = LibrarySchemaNamespace;
            proxy.Packets = PackageMarshaler.ToProxyPackets(package);
            // The family is published before the categories are linked. A later exception returns
            // E_FAIL with the family already in the library.
            ContentServiceMethods.PutObjectData(context, library, proxy);
            foreach (XmlElement tree in family.SelectNodes("Categories/Category"))
            {
                // The same leaf as AddCategoryParameters: the first Category child at each level.
                // The server adds only the categories that the library lacks.
                string parentId = null;
                for (XmlElement category = tree; category != null; category = (XmlElement)category.SelectSingleNode("Category"))
                {
                    // For A > B this calls AddCategory with parent null for A and then with A's
                    // InternalName for B. The family reference is then placed under B.
                    ContentServiceMethods.AddCategory(context, library, parentId, category);
                    parentId = category.GetAttribute("InternalName");
                }
                ContentServiceMethods.AddFamilyReference(context, library, parentId, id);
            }
            // The id goes back in braces format, the same form written to the InternalName
            // attribute.
            SetString(retIndex, id.ToString("B"));
            return 0;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return -2147467259;
        }
    }

    /// <summary>
    /// Stores the family XML in the private cache, or looks up the cached XML of the family that
    /// the given XML's root names by its InternalName and Library attributes. E_FAIL when it is
    /// not cached or on a file or XML error.
    /// </summary>
    internal static unsafe int ProcessFamilyXml(CPrivateCache* p, char* szFamilyId, char* szLibraryId, char* szFamilyXml, bool bStore, char** pRetVal, bool bReserved, char* szReserved1, char* szReserved2)
    {
        try
        {
            if (bStore)
            {
                string path = CachedFamilyPath(new string(szLibraryId), new string(szFamilyId));
                // Creates the library folder when needed; an existing cache file is overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new string(szFamilyXml));
                return 0;
            }
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.LoadXml(new string(szFamilyXml));
            // A lookup finds a stored file only when the XML's Library and InternalName match the
            // ids given at store time after sanitizing.
            string cached = CachedFamilyPath(document.DocumentElement.GetAttribute("Library"), document.DocumentElement.GetAttribute("InternalName"));
            if (!File.Exists(cached))
            {
                return -2147467259;
            }
            *pRetVal = AllocBstr(File.ReadAllText(cached));
            return 0;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            return -2147467259;
        }
    }

    internal static unsafe bool FamilyExists(char* szLibraryId, char* szFamilyId)
    {
        return File.Exists(CachedFamilyPath(new string(szLibraryId), new string(szFamilyId)));
    }

    /// <summary>
    /// The cache file of a family: one folder per library under the folder of the setting
    /// PRIVATE_CACHE_FOLDER (default: a folder under the temp folder), one file per family.
    /// </summary>
    internal static string CachedFamilyPath(string libraryId, string familyId)
    {
        // A cache folder set in the environment takes precedence over the temp-folder default.
        string folder = Environment.GetEnvironmentVariable("PRIVATE_CACHE_FOLDER");
        if (string.IsNullOrEmpty(folder))
        {
            folder = Path.Combine(Path.GetTempPath(), "CCCCBL-PrivateCache");
        }
        // Library "A/B" and family "{F}" give <folder>\A_B\{F}.xml.
        SanitizeFolderName(ref libraryId);
        SanitizeFolderName(ref familyId);
        return Path.Combine(folder, libraryId, familyId + ".xml");
    }

    /// <summary>
    /// Turns a TOC of the older shape, each Family element inside its Category, into the current
    /// one: each such Family is replaced by a FamilyReference and moved, once per library and
    /// family, into a Families element under the root. Malformed XML gives false.
    /// </summary>
    internal static unsafe bool TranslateToc(Translators.CTocTranslator* p, char* bstrOld, char** pbstrRet)
    {
        XmlDocument toc = new XmlDocument();
        toc.XmlResolver = null;
        try
        {
            toc.LoadXml(new string(bstrOld));
        }
        catch (XmlException)
        {
            return false;
        }
        // Takes the first child element named Families, creating one under the root when there is
        // none.
        XmlElement families = toc.DocumentElement["Families"];
        if (families == null)
        {
            families = (XmlElement)toc.DocumentElement.AppendChild(toc.CreateElement("Families"));
        }
        System.Collections.Generic.HashSet<string> moved = new System.Collections.Generic.HashSet<string>();
        // Queried afresh each time, since every pass takes one Family out of its Category.
        for (XmlElement family = (XmlElement)toc.SelectSingleNode("//Category/Family"); family != null; family = (XmlElement)toc.SelectSingleNode("//Category/Family"))
        {
            XmlElement reference = toc.CreateElement("FamilyReference");
            reference.SetAttribute("InternalName", family.GetAttribute("InternalName"));
            // The reference takes the family's place in the Category, leaving it detached from the
            // tree.
            family.ParentNode.ReplaceChild(reference, family);
            // The key is library plus "/" plus InternalName. Family X of library L under two
            // categories gives two FamilyReferences but only one Family under Families; the
            // duplicate stays detached.
            if (moved.Add(family.GetAttribute("Library") + "/" + family.GetAttribute("InternalName")))
            {
                // Moved families sit under Families, not a Category, so the query no longer finds
                // them and the loop ends.
                families.AppendChild(family);
            }
        }
        *pbstrRet = AllocBstr(toc.OuterXml);
        return true;
    }
}
