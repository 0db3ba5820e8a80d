/*
 * Copies or moves content families, and the categories that hold them, from one or more source
 * libraries into a target library on the content server. Callers enter through CopyFamilies with
 * id arrays or through ManageFamilies with an XML change description. Both record the selection
 * and load two tables of contents: one merged from the source libraries and one for the target.
 * ProcessCopyOrMove then builds an ordered list of items. It copies categories through
 * CopyCatToLibProc and copies families as full server packages. For a move, it also deletes the
 * families and any categories left empty. The two XmlDocument tables of contents are shared state
 * read by every lookup helper, and a move edits the source one as it deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CCServerProxies.Security;

namespace C4;

internal partial class CopyFamToLibProc
{
    /// <summary>
    /// XML namespace used both for the ClientRevision packet and as the type namespace of every
    /// family written to the target.
    /// </summary>
    const string m_cClientNamespace = "http://www.autodesk.com/msd/plm/schema/library";

    readonly SecurityContext m_sc;
    /// <summary>
    /// Selected item ids as boxed Guid values; ProcessCopyOrMove unboxes each one and formats it in
    /// brace form to query the tables of contents.
    /// </summary>
    ValueType[] m_srcItemsToLib;
    /// <summary>
    /// Maps a source library id to its library name; only ids that m_cntr resolves are entered, and
    /// the names pick which tables of contents are merged into m_toc.
    /// </summary>
    readonly Dictionary<string, string> m_srcLibs;
    /// <summary>
    /// Target library id as a boxed Guid; IsPublishToSelf compares it by value with an item's
    /// Library attribute.
    /// </summary>
    ValueType m_destLib;
    bool m_bMergeAllAvailableSrcLibs = false;
    ManagedCentrum m_cntr;
    /// <summary>
    /// Merged table of contents of all source libraries; a move removes FamilyReference and
    /// Category nodes from it so later emptiness checks see the deletions.
    /// </summary>
    System.Xml.XmlDocument m_toc;
    /// <summary>
    /// Table of contents of the target library, used to tell whether a family already exists there
    /// and when it was last modified.
    /// </summary>
    System.Xml.XmlDocument m_TargetLibToc;
    /// <summary>
    /// Library id of the item being processed; it is set before each copy and before each
    /// DeleteCategories call, which reads it to name the library to delete from.
    /// </summary>
    string m_srcLib;
    bool m_bProgBar = false, m_bPerformDelete = false, m_bSingleFamilySelect = false;
    readonly unsafe HWND__* m_handle;
    readonly CopyCatToLibProc m_copyCatToLibProc;
    bool m_hasSkippedFams = false;
    /// <summary>
    /// Kind of each listed id: true for a family, false for a category; GetLibId and
    /// GetItemDisplayName index it directly, so an id missing here throws KeyNotFoundException.
    /// </summary>
    readonly Dictionary<string, bool> m_SelItemIsFam;
    /// <summary>
    /// Ids in processing order, with categories ahead of the families under them and ancestors
    /// ahead of descendants; the final reverse loop relies on this order to delete the innermost
    /// categories first.
    /// </summary>
    readonly List<string> m_AllSelItems;
    readonly List<string> m_SelTopCats;
    /// <summary>
    /// Brace-form id of the category that holds the moved items; upward deletion in
    /// DeleteCategories stops when it reaches this id.
    /// </summary>
    string m_containingCatId;
    private unsafe CInventorContext* m_pSrcCtx = null;
    private unsafe CInventorContext* m_pDestCtx = null;

    /// <summary>
    /// Keeps the security context, window handle and both context pointers, starts in copy mode
    /// with no skipped families, and creates the category copier with its progress bar turned off.
    /// </summary>
    public unsafe CopyFamToLibProc(SecurityContext sc, [MarshalAs(UnmanagedType.U1)] bool bProgBar, HWND__* handle, CInventorContext* pSrcCtx, CInventorContext* pDestCtx)
    {
        m_sc = sc;                                                  // 1. initialize done
        m_cntr = new ManagedCentrum();
        m_bProgBar = bProgBar;
        m_handle = handle;
        m_hasSkippedFams = false;
        m_bPerformDelete = false;
        m_srcLibs = new Dictionary<string, string>();
        m_copyCatToLibProc = new CopyCatToLibProc(m_sc, false, m_handle);
        m_SelItemIsFam = new Dictionary<string, bool>();
        m_AllSelItems = new List<string>();
        m_SelTopCats = new List<string>();
        m_pSrcCtx = pSrcCtx;
        m_pDestCtx = pDestCtx;
    }

    /// <summary>
    /// Same setup as the other constructor, leaving both context pointers null.
    /// </summary>
    public unsafe CopyFamToLibProc(SecurityContext sc, [MarshalAs(UnmanagedType.U1)] bool bProgBar, HWND__* handle)
    {
        m_sc = sc;                                                  // 1. initialize done
        m_cntr = new ManagedCentrum();
        m_bProgBar = bProgBar;
        m_handle = handle;
        m_hasSkippedFams = false;
        m_bPerformDelete = false;
        m_srcLibs = new Dictionary<string, string>();
        m_copyCatToLibProc = new CopyCatToLibProc(m_sc, false, m_handle);
        m_SelItemIsFam = new Dictionary<string, bool>();
        m_AllSelItems = new List<string>();
        m_SelTopCats = new List<string>();
    }

    /// <summary>
    /// Resolves the libraries and then copies the given families; when no source or target library
    /// resolves, retFams becomes an empty array and nothing is copied. With
    /// bMergeAllAvailableSrcLibs set, every library id known to m_cntr is used as a source in place
    /// of sourceLibsIds. Any exception is written to the debug output and thrown again.
    /// </summary>
    public void CopyFamilies(string[] familyIds, string[] sourceLibsIds, string destLibId,
        [MarshalAs(UnmanagedType.U1)] bool bMergeAllAvailableSrcLibs, ref bool bSelectCancel, ref string[] retFams)
    {
        try
        {
            if (!Initialize(familyIds, sourceLibsIds, destLibId, bMergeAllAvailableSrcLibs))
            {
                retFams = new string[0];
                return;         // 2. leave ctpgui if there're no libs available to connect, bug #2485818
            }
            ProcessCopyOrMove(ref retFams);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Runs the copy or move that the XML describes. It returns false only when the action or
    /// libraries are rejected, and true once processing finishes; the processed family ids are
    /// dropped. Malformed XML or ids throw to the caller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool ManageFamilies(string changeDescXML)
    {
        string[]? retFams = null;

        try
        {
            if (!AnalyseInput(changeDescXML))
                return false;

            retFams = new string[0];
            ProcessCopyOrMove(ref retFams);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        return true;
    }

    /// <summary>
    /// Deletes the category and then each ancestor in turn. It stops at the first category that
    /// still has a child category or family reference, at the containing category, at the top of
    /// the category tree, or when the server call fails. Example: with A &gt; B &gt; C and C empty,
    /// C is deleted; B then goes if C was its only child, and A is checked next.
    /// </summary>
    void DeleteCategories(string itemId)
    {
        var query = string.Format("//Category[@InternalName='{0}']", itemId);
        var catNd = (System.Xml.XmlElement)m_toc.SelectSingleNode(query);
        if (catNd == null)
            return;

        var intName = itemId;
        // The loop ends when the parent is no longer a Category element, such as the Categories
        // container.
        while (catNd.Name == "Category" && intName != m_containingCatId)
        {
            var catDomain = catNd.GetAttribute("Domain");

            if (IsCatHasCatorFam(catNd))
                return;

            try
            {
                // Deletes from the library named by m_srcLib, so the caller must first set it to
                // the category's library.
                var attName = m_cntr.GetLibrary(m_srcLib).GetLibraryName();
                CCServerProxies.Content.ContentServiceMethods.DeleteCategory(m_sc, attName, catDomain, intName);
            }
            catch (Exception ex)
            {
                // A failed server delete leaves this category and its ancestors in place both on
                // the server and in m_toc.
                Debug.WriteLine(ex.ToString());
                return;
            }
            var cndNode = catNd;
            catNd = (System.Xml.XmlElement)catNd.ParentNode;
            // Detaching the node here keeps m_toc in line with the server before the parent is
            // tested.
            catNd.RemoveChild(cndNode);
            intName = catNd.GetAttribute("InternalName");
        }
    }

    void ServerDeleteFamily(string libAttName, string familyId)
    {
        // The family id must parse as a Guid; a malformed id throws FormatException before any
        // server call.
        var guid = new Guid(familyId);
        CCServerProxies.Content.ContentServiceMethods.DeleteObject(m_sc, libAttName, guid);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    bool LibraryHasFamily(string libAttName, string familyId)
    {
        // Answers from m_TargetLibToc, the target library's table of contents loaded by
        // LoadLibraries.
        var query = string.Format("//Families/Family[@InternalName='{0}']", familyId);
        var famNd = (System.Xml.XmlElement)m_TargetLibToc.SelectSingleNode(query);
        return famNd != null;
    }

    /// <summary>
    /// Returns the Library attribute of the item's node in m_toc, querying Family or Category by
    /// the kind recorded in m_SelItemIsFam. It returns an empty string when no node matches; the id
    /// must already be in m_SelItemIsFam.
    /// </summary>
    string GetLibId(string intName)
    {
        string query;
        if (m_SelItemIsFam[intName])
            query = string.Format("//Families/Family[@InternalName='{0}']", intName);
        else
            query = string.Format("//Category[@InternalName='{0}']", intName);

        var itemNd = (System.Xml.XmlElement)m_toc.SelectSingleNode(query);
        if (itemNd == null)
            return string.Empty;

        return itemNd.GetAttribute("Library");
    }

    /// <summary>
    /// Lists every family referenced anywhere beneath a selected category, each with its chain of
    /// ancestor categories. It skips families that would publish back to the target, link to
    /// another family, or already match in the target. Ancestors are inserted just after the
    /// previous family, so they land ahead of their family in outer-to-inner order. Example:
    /// starting empty with A &gt; B &gt; F1 and A &gt; F2, F1 gives [F1], B at 0 gives [B, F1], A
    /// at 0 gives [A, B, F1], then F2 is appended: [A, B, F1, F2].
    /// </summary>
    void PrepareCatsAndFamsForCopy(string cateName)
    {
        var query = string.Format("//Categories//Category[@InternalName='{0}']", cateName);
        var tNode = m_toc.SelectSingleNode(query);
        if (tNode == null)
            return;

        var curNdIdx = m_AllSelItems.Count;                         // 3. used as insert index of category nodes

        var catList = tNode.SelectNodes(".//FamilyReference");      // 4. find all FamilyReference nodes
        foreach (System.Xml.XmlElement famRef in catList)
        {
            var famId = famRef.GetAttribute("InternalName");        // 5. get the cated family Id

            if (IsPublishToSelf(famId))                             // 6. publishes to self
            {
                m_hasSkippedFams = true;
                continue;
            }

            if (!m_bPerformDelete)                                  
            {
                if (IsSaveAsLinkFamily(famId) || IsSameFamForCopyTo(famId))
                {
                    m_hasSkippedFams = true;
                    continue;
                }
            }

            if (!m_AllSelItems.Contains(famId))                     // 7. push back family Id to m_AllSelItems to be displayed in UI
            {
                m_AllSelItems.Add(famId);
                m_SelItemIsFam.Add(famId, true);
            }

            var parNode = (System.Xml.XmlElement)famRef.ParentNode;
            while (parNode.Name == "Category")                      // 8. traverse up the tree to curNdIdx to add all ancestor categories
            {
                var catId = parNode.GetAttribute("InternalName");
                // Ancestors already listed by an earlier family keep their place.
                if(!m_AllSelItems.Contains(catId))
                {
                    m_AllSelItems.Insert(curNdIdx, catId);
                    m_SelItemIsFam.Add(catId, false);
                }
                parNode = (System.Xml.XmlElement)parNode.ParentNode;
            }
            curNdIdx = m_AllSelItems.Count;                         // update the counter so family Ids will be inserted after the category nodes
        }
    }

    /// <summary>
    /// Lists a category selected for a move together with its ancestors, then depth first every
    /// child category and family reference beneath it, with no skip checks. Children are appended,
    /// and each child category recurses, where its own walk up finds everything already listed.
    /// Example: selecting B in A &gt; B &gt; {F1, C &gt; F2} from empty gives [A, B], then F1 and
    /// C, then F2 from the recursion: [A, B, F1, C, F2].
    /// </summary>
    void PrepareCatsAndFamsForMove(string cateName)
    {
        var query = string.Format("//Categories//Category[@InternalName='{0}']", cateName);
        var tNode = m_toc.SelectSingleNode(query);
        if (tNode == null)
            return;

        // Calculate the current counter in the current categoryId tag
        int curNdIdx = m_AllSelItems.Count;

        // Walk up from the current category node and add it and its ancestor categories.
        System.Xml.XmlElement childNode = (System.Xml.XmlElement)tNode;
        if (childNode.Name == "Category")
        {
            do
            {
                string gInternalName = childNode.GetAttribute("InternalName");
                if (!m_AllSelItems.Contains(gInternalName))
                {
                    m_AllSelItems.Insert(curNdIdx, gInternalName);
                    m_SelItemIsFam.Add(gInternalName, false);
                }

                // Pointing to the parent of the child node
                childNode = (System.Xml.XmlElement)childNode.ParentNode;
            }
            while (childNode.Name == "Category");
        }

        // Iterate through the child nodes of the current category node,
        // including the child Category-Nodes & FamilyReference-nodes.
        foreach (System.Xml.XmlNode tmpNode in tNode.ChildNodes)
        {
            var childNd = (System.Xml.XmlElement)tmpNode;
            if (childNd.Name == "Category" || childNd.Name == "FamilyReference")
            {
                var id = childNd.GetAttribute("InternalName");
                if (!m_AllSelItems.Contains(id))
                    m_AllSelItems.Add(id);

                // The indexer sets the kind without throwing when the id is already present,
                // unlike Add.
                if (childNd.Name == "Category")
                    m_SelItemIsFam[id] = false;
                else if (childNd.Name == "FamilyReference")
                    m_SelItemIsFam[id] = true;

                if (childNd.Name == "Category")
                    PrepareCatsAndFamsForMove(id);
            }
        }
    }

    /// <summary>
    /// Reads DisplayName from the source or target table of contents, querying by the kind recorded
    /// for the id; empty when no node matches.
    /// </summary>
    string GetItemDisplayName(string itemId, [MarshalAs(UnmanagedType.U1)] bool isInSrcLib)
    {
        string query;
        if (m_SelItemIsFam[itemId])
            query = string.Format("//Family[@InternalName='{0}']", itemId);
        else
            query = string.Format("//Category[@InternalName='{0}']", itemId);

        System.Xml.XmlElement itemNd;
        if (isInSrcLib)
            itemNd = (System.Xml.XmlElement)m_toc.SelectSingleNode(query);
        else
            itemNd = (System.Xml.XmlElement)m_TargetLibToc.SelectSingleNode(query);

        if (itemNd == null)
            return string.Empty;

        return itemNd.GetAttribute("DisplayName");
    }

    private string GetCatNameFromFamily(string famId)
    {
        // Uses the first non-hidden category in m_toc that references the family; a category
        // counts as visible only when its Hidden attribute is the literal text false.
        var query = string.Format("//Category[@Hidden='{0}']/FamilyReference[@InternalName='{1}']", "false", famId);
        var child = (System.Xml.XmlElement)m_toc.SelectSingleNode(query);
        if (child == null)
            return string.Empty;

        var cat = (System.Xml.XmlElement)child.ParentNode;
        if (cat == null)
            return string.Empty;

        return cat.GetAttribute("DisplayName");
    }

    /// <summary>
    /// Reads LastModifiedTime as stored text; empty when the family is absent, so two absent
    /// lookups compare equal.
    /// </summary>
    string GetFamLastModified(string familyGuid, [MarshalAs(UnmanagedType.U1)] bool isInSrcLib)
    {
        var query = string.Format("//Families/Family[@InternalName='{0}']", familyGuid);
        var familyNode = (System.Xml.XmlElement)(isInSrcLib ? m_toc.SelectSingleNode(query) : m_TargetLibToc.SelectSingleNode(query));
        if (familyNode == null)
            return string.Empty;

        return familyNode.GetAttribute("LastModifiedTime");
    }

    /// <summary>
    /// True when the family's SourceMoniker is set and names an id other than its own; a family not
    /// in m_toc, or one whose moniker is empty or equals its id, gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private bool IsSaveAsLinkFamily(string famId)
    {
        var query = string.Format("//Family[@InternalName ='{0}']", famId);
        var child = (System.Xml.XmlElement)m_toc.SelectSingleNode(query);
        if (child == null)
            return false;

        var sourceMoniker = child.GetAttribute("SourceMoniker");
        if (!string.IsNullOrEmpty(sourceMoniker) && famId != sourceMoniker)
            return true;
        return false;
    }

    /// <summary>
    /// Checks direct children only, since both XPath expressions are relative child steps; deeper
    /// descendants are not examined.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private bool IsCatHasCatorFam(System.Xml.XmlNode catNd)
    {
        var famRef = catNd.SelectSingleNode("FamilyReference");
        var catRef = catNd.SelectSingleNode("Category");
        return famRef != null || catRef != null;
    }


    /// <summary>
    /// Fetches the family's full object data from the named library and converts it to a Package;
    /// any failure yields null.
    /// </summary>
    private Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package GetPackageFromServer(string libraryName, Guid familyGuid)
    {
        Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package package = null;
        try
        {
            var ccServerPackage = CCServerProxies.Content.ContentServiceMethods.GetAllObjectData(m_sc, libraryName, familyGuid, m_cClientNamespace, "Family", (string[][])null);
            package = Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackageMarshaler.FromProxyObject(ccServerPackage);
        }
        catch (Exception)
        {
            return null;
        }
        return package;
    }

    /// <summary>
    /// Replaces the ClientRevision packet on the first type of the first object with one that
    /// carries both revisions. It returns false without touching the package when any argument is
    /// null. That happens in ProcessCopyOrMove when the source package has no ClientRevision
    /// packet, so such a family is copied with its packets unchanged.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private bool UpdateClientRevisionAspect(Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package package, string familyRevision, string sourceFamilyRevision)
    {
        if (package != null && familyRevision != null && sourceFamilyRevision != null)
        {
            var pkgObjType = package.Objects[0].ObjectTypes[0];

            if (pkgObjType.GetPacket("ClientRevision", m_cClientNamespace, null) != null)
                pkgObjType.RemoveAspect("ClientRevision", m_cClientNamespace, null);

            var clRevXmlDoc = new System.Xml.XmlDocument();
            var node = clRevXmlDoc.CreateElement("ClientRevision");
            clRevXmlDoc.AppendChild(node);
            node.SetAttribute("ClientFamilyRevision", familyRevision);
            node.SetAttribute("SourceFamilyRevision", sourceFamilyRevision);

            var pkgPacket = pkgObjType.AddPacket("ClientRevision", m_cClientNamespace);
            if (pkgPacket == null)
                return false;

            pkgPacket.Data.SetDataXML(clRevXmlDoc);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns SourceFamilyRevision if set, otherwise ClientFamilyRevision, so chained copies keep
    /// pointing at the first source. Example: Client r2 with Source r1 yields r1; only Client r2
    /// yields r2. It returns null when the package, packet or XML is missing.
    /// </summary>
    private string GetSourceFamilyRevision(Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package package)
    {
        if (package == null)
            return null;

        string srcFamRev = null;

        var clRevPacket = package.Objects[0].ObjectTypes[0].GetPacket("ClientRevision", m_cClientNamespace, null);
        if (clRevPacket == null)
            return null;

        var clRevXmlDocument = clRevPacket.Data.GetDataXML();
        if (clRevXmlDocument != null)
        {
            var clRevElement = clRevXmlDocument.DocumentElement;
            if (clRevElement != null)
            {
                srcFamRev = clRevElement.GetAttribute("SourceFamilyRevision");
                if (string.IsNullOrEmpty(srcFamRev))
                    srcFamRev = clRevElement.GetAttribute("ClientFamilyRevision");
            }

            return srcFamRev;
        }
        return null;
    }

    /// <summary>
    /// Stores the merge flag, converts each family id to a boxed Guid (a malformed id throws), and
    /// loads either the given sources or all known libraries.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    bool Initialize(string[] familyIds, string[] sourceLibsIds, string destLibId, bool bMergeAllAvailableSrcLibs)
    {
        m_bMergeAllAvailableSrcLibs = bMergeAllAvailableSrcLibs;
        m_srcItemsToLib = Array.ConvertAll(familyIds, id => (ValueType)new Guid(id));
        return LoadLibraries(m_bMergeAllAvailableSrcLibs ? m_cntr.GetLibraryIds() : sourceLibsIds, destLibId);
    }

    /// <summary>
    /// Reads the change description: <ChangeDescription Action="Copy|Move" SourceLibrary=""
    /// TargetLibrary="" ContainingCategory=""><Item InternalName=""/></ChangeDescription>, each
    /// item a family or a category. False for an unknown action or library.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    bool AnalyseInput(string changeDescXML)
    {
        var changeDoc = new System.Xml.XmlDocument();
        changeDoc.LoadXml(changeDescXML);
        var changeNd = changeDoc.DocumentElement;
        var action = changeNd.GetAttribute("Action");
        if (action != "Copy" && action != "Move")
            return false;

        m_bPerformDelete = action == "Move";
        m_containingCatId = changeNd.GetAttribute("ContainingCategory");
        // Normalises the id to lowercase brace form so DeleteCategories can compare it with
        // InternalName values; AB12CD34-0000-0000-0000-000000000000 becomes
        // {ab12cd34-0000-0000-0000-000000000000}.
        if (m_containingCatId != string.Empty)
            m_containingCatId = new Guid(m_containingCatId).ToString("B");
        // Only Item elements directly under the root are read, and each InternalName must parse as
        // a Guid.
        var itemNds = changeNd.SelectNodes("Item");
        m_srcItemsToLib = new ValueType[itemNds.Count];
        for (var i = 0; i < itemNds.Count; i++)
            m_srcItemsToLib[i] = new Guid(((System.Xml.XmlElement)itemNds[i]).GetAttribute("InternalName"));
        return LoadLibraries(new[] { changeNd.GetAttribute("SourceLibrary") }, changeNd.GetAttribute("TargetLibrary"));
    }

    /// <summary>
    /// Finds the source and target libraries among the configured ones and loads their contents;
    /// false when the target or every source is unknown.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    bool LoadLibraries(IEnumerable<string> srcLibIds, string destLibId)
    {
        // Ids that m_cntr cannot resolve are dropped; assigning by key means a repeated id is
        // entered once.
        foreach (var libId in srcLibIds)
        {
            var srcLib = m_cntr.GetLibrary(libId);
            if (srcLib != null)
                m_srcLibs[libId] = srcLib.GetLibraryName();
        }
        var destLib = m_cntr.GetLibrary(destLibId);
        if (m_srcLibs.Count == 0 || destLib == null)
            return false;

        // destLibId must parse as a Guid here, after its library lookup has succeeded.
        m_destLib = new Guid(destLibId);
        // One merged table of contents covers all sources, so an item's library is found through
        // its Library attribute rather than by which document holds it.
        m_toc = ManagedCentrum.GetToc(m_sc, m_srcLibs.Values);
        m_TargetLibToc = ManagedCentrum.GetToc(m_sc, new[] { destLib.GetLibraryName() });
        return true;
    }

    /// <summary>
    /// Lists the selected categories with their families and the selected families, then copies
    /// them into the target library in that order; a move also deletes them from the source.
    /// Item ids are written the server's way, {lowercase guid}.
    /// </summary>
    void ProcessCopyOrMove(ref string[] retFams)
    {
        // Each boxed Guid is unboxed and formatted in brace form, the form that InternalName
        // attributes are matched against.
        foreach (Guid item in m_srcItemsToLib)
        {
            var itemId = item.ToString("B");
            // An id found as a category is expanded into its contents; any other id is treated as
            // a family.
            if (m_toc.SelectSingleNode(string.Format("//Categories//Category[@InternalName='{0}']", itemId)) != null)
            {
                if (m_bPerformDelete)
                    PrepareCatsAndFamsForMove(itemId);
                else
                    PrepareCatsAndFamsForCopy(itemId);
            }
            // A selected family is skipped on the same terms as one under a selected category.
            else if (!m_bPerformDelete && (IsPublishToSelf(itemId) || IsSaveAsLinkFamily(itemId) || IsSameFamForCopyTo(itemId)))
                m_hasSkippedFams = true;
            else if (!m_AllSelItems.Contains(itemId))
            {
                // A directly selected family is appended after whatever earlier selections listed,
                // and only once.
                m_AllSelItems.Add(itemId);
                m_SelItemIsFam.Add(itemId, true);
            }
        }

        // The target library name is looked up once and reused for every copy.
        var destName = m_cntr.GetLibrary(m_destLib.ToString()).GetLibraryName();
        var fams = new List<string>();
        foreach (var itemId in m_AllSelItems)
        {
            // m_srcLib is reset for each item because items in the merged table of contents can
            // come from different libraries.
            m_srcLib = GetLibId(itemId);
            // The progress bar's text: the item, and a family's category.
            if (m_bProgBar)
                Debug.WriteLine(m_SelItemIsFam[itemId] ? GetItemDisplayName(itemId, true) + " (" + GetCatNameFromFamily(itemId) + ")" : GetItemDisplayName(itemId, true));

            if (!m_SelItemIsFam[itemId])
            {
                var query = string.Format("//Category[@InternalName='{0}']", itemId);
                // Categories are copied in list order, so a parent is handled before its children.
                m_copyCatToLibProc.CopyCategory((System.Xml.XmlElement)m_toc.SelectSingleNode(query), destName);
                continue;
            }

            // The family keeps its id, attributes and data packets; its ClientRevision gets a new
            // client revision and keeps the source revision.
            var srcName = m_cntr.GetLibrary(m_srcLib).GetLibraryName();
            var famGuid = new Guid(itemId);
            var package = GetPackageFromServer(srcName, famGuid);
            // A fresh Guid becomes the new client revision; the second argument carries the older
            // source revision forward.
            UpdateClientRevisionAspect(package, Guid.NewGuid().ToString(), GetSourceFamilyRevision(package));
            var famNd = (System.Xml.XmlElement)m_toc.SelectSingleNode(string.Format("//Families/Family[@InternalName='{0}']", itemId));
            CCServerProxies.Content.ContentServiceMethods.PutObjectData(m_sc, destName, new CCServerProxies.Content.ProxyObject
            {
                InternalName = famGuid, DisplayName = famNd.GetAttribute("DisplayName"), SourceMoniker = famNd.GetAttribute("SourceMoniker"),
                LastModifiedTime = famNd.GetAttribute("LastModifiedTime"), TypeName = "Family", TypeNamespace = m_cClientNamespace,
                Packets = Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackageMarshaler.ToProxyPackets(package)
            });

            // Its categories are made in the target where missing and it is referenced under them.
            var refQuery = string.Format("//Category[@Library='{0}']/FamilyReference[@InternalName='{1}']", m_srcLib, itemId);
            // The references are collected so a move can detach them after the server delete.
            var famRefs = new List<System.Xml.XmlElement>();
            // Only references under categories of the family's own source library are used.
            foreach (System.Xml.XmlElement famRef in m_toc.SelectNodes(refQuery))
            {
                famRefs.Add(famRef);
                var catNd = (System.Xml.XmlElement)famRef.ParentNode;
                m_copyCatToLibProc.CopyCategory(catNd, destName);
                // The family is stored in the target once and then referenced under each copied
                // category.
                CCServerProxies.Content.ContentServiceMethods.AddFamilyReference(m_sc, destName, catNd.GetAttribute("InternalName"), famGuid);
            }
            // Copied families are reported back in processing order.
            fams.Add(itemId);
            if (!m_bPerformDelete)
                continue;

            // A moved family leaves the source, and so do the categories it leaves empty.
            ServerDeleteFamily(srcName, itemId);
            foreach (var famRef in famRefs)
            {
                var catNd = (System.Xml.XmlElement)famRef.ParentNode;
                // Detaching the reference first lets DeleteCategories see an emptied category and
                // delete it along with any emptied ancestors.
                catNd.RemoveChild(famRef);
                DeleteCategories(catNd.GetAttribute("InternalName"));
            }
        }

        // Categories a move has emptied go too, the innermost first.
        for (var i = m_AllSelItems.Count - 1; i >= 0; i--)
        {
            // Reverse order visits descendants before ancestors, so inner categories a move
            // emptied are deleted before their parents are checked; a copy skips every pass.
            if (!m_bPerformDelete || m_SelItemIsFam[m_AllSelItems[i]])
                continue;
            m_srcLib = GetLibId(m_AllSelItems[i]);
            DeleteCategories(m_AllSelItems[i]);
        }
        // The skip notice is written only when a progress bar was requested.
        if (m_bProgBar && m_hasSkippedFams)
            Debug.WriteLine("Some families were skipped.");
        retFams = fams.ToArray();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    bool IsPublishToSelf(string famId)
    {
        // GetLibId reads the item's kind from m_SelItemIsFam, so a family not listed yet is
        // entered there for the lookup only.
        var isListed = m_SelItemIsFam.ContainsKey(famId);
        if (!isListed)
            m_SelItemIsFam.Add(famId, true);
        var libId = GetLibId(famId);
        if (!isListed)
            m_SelItemIsFam.Remove(famId);
        // The ids are compared as Guid values, so case and braces in the text do not matter; an
        // empty or non-Guid Library attribute gives false.
        return Guid.TryParse(libId, out var libGuid) && m_destLib.Equals(libGuid);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    bool IsSameFamForCopyTo(string famId)
    {
        // The target holds the family as last modified in the source, so a copy changes nothing.
        var destName = m_cntr.GetLibrary(m_destLib.ToString()).GetLibraryName();
        // Timestamps are compared as stored text, not parsed as dates.
        return LibraryHasFamily(destName, famId) && GetFamLastModified(famId, true) == GetFamLastModified(famId, false);
    }
}
