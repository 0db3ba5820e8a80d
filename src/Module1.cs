/*
 * Builds Category trees from two inputs: schema objects, through ConvertCategory and
 * ConvertCategoryParameter, and a raw XML string, through ParseCategoryXml, ParseCategoryDocument
 * and the recursive ParseCategoryParameters/ParseCategoryParameter pair. FindCategoryById then
 * walks a finished tree depth-first to find a category and its parent. GetContentPackage fetches a
 * family package from the content service, and GetSourceFamilyRevision reads a revision attribute
 * out of it. The remaining members forward pointer-based calls to helpers; several of them never
 * read their pointer argument.
 */
using ATL;
using C4;
using CCServerProxies.Content;
using Connectivity.Content.SchemaObjects.Categories;
using Connectivity.Library.Common.ContentCenter.Objects;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

internal partial class Module1
{
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsCentrumReady(Centrum* p)
    {
        return IsReady(p);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsCentrumActive(Centrum* p)
    {
        return IsActive(p);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryLoadLibraryCatalog(Centrum* p, CStringArray* libIDs, char* szLanguage, char* szLocalPath, CComBSTR* bstrMToc)
    {
        // The Centrum pointer is not passed on; only the library ids, language, local path and
        // output BSTR reach LoadMergedToc.
        return LoadMergedToc(libIDs, szLanguage, szLocalPath, bstrMToc);
    }
    internal static unsafe Application* GetApplication()
    {
        return GetActiveApplication();
    }
    internal static unsafe void ReleaseCentrumState(Centrum* p)
    {
        // The pointer is ignored; the cache call takes no argument, so it is not tied to the given
        // Centrum.
        InvalidateContentCache();
    }
    internal static unsafe void SetCentrumAsyncWindow(Centrum* p, HWND__* hWndForAsyncNotification)
    {
        // The pointer is ignored; only the window handle is handed on for async notifications.
        SetAsyncWindow(hWndForAsyncNotification);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsLibraryActive(Library* p)
    {
        // Short-circuit evaluation means IsCached is only called when IsOnline returns false.
        return IsOnline(p) || IsCached(p);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsLibraryValid(Library* p)
    {
        // Validity is judged on the server-side library that FindServerLibrary resolves for p, not
        // on p itself.
        return IsValid(FindServerLibrary(p));
    }
    internal static unsafe int GetLibraryConfigXml(CLibraryConfig* p, char** bstrLibConfigXml)
    {
        // Returns a fixed negative code and never writes through bstrLibConfigXml, so callers get
        // no XML from it.
        return -2147467263;
    }
    internal static unsafe Category ParseCategoryXml(char* szCatXml)
    {
        return ParseCategoryDocument(szCatXml);
    }
    /// <summary>
    /// Attribute order is the SpecialAuthoring flag first, then the schema Attributes, then any
    /// AnyAttr entries. Attributes stays unset when there are none, and child categories are
    /// converted recursively.
    /// </summary>
    internal static Category ConvertCategory(CategoryType schemaCat)
    {
        Category category = new Category();
        // new Guid(string) throws when InternalName is null or not in a Guid format, so one bad id
        // aborts the whole conversion.
        category.InternalName = new Guid(schemaCat.InternalName);
        if (schemaCat.DisplayName != null)
        {
            LocalString[] localNames = schemaCat.DisplayName;
            Value[] displayNames = new Value[localNames.Length];
            for (int i = 0; i < localNames.Length; i++)
            {
                Value displayName = new Value();
                displayName.lang = localNames[i].lang;
                displayName.Value1 = localNames[i].Value;
                displayNames[i] = displayName;
            }
            category.DisplayName = displayNames;
        }
        category.IsDomain = schemaCat.IsDomain;
        List<CategoryAttribute> attributes = new List<CategoryAttribute>();
        // The flag only becomes an attribute when the schema marks it as specified. An unspecified
        // flag adds nothing, instead of adding "false".
        if (schemaCat.SpecialAuthoringSpecified)
        {
            CategoryAttribute specialAuthoring = new CategoryAttribute();
            specialAuthoring.Name = "_SpectialAuthoring";
            specialAuthoring.Value = schemaCat.SpecialAuthoring ? "true" : "false";
            attributes.Add(specialAuthoring);
        }
        if (schemaCat.Attributes != null)
        {
            foreach (AttributeType schemaAttribute in schemaCat.Attributes)
            {
                CategoryAttribute attribute = new CategoryAttribute();
                attribute.Name = schemaAttribute.Name;
                attribute.Value = schemaAttribute.Value;
                attributes.Add(attribute);
            }
        }
        if (schemaCat.AnyAttr != null)
        {
            foreach (XmlAttribute xmlAttribute in schemaCat.AnyAttr)
            {
                CategoryAttribute attribute = new CategoryAttribute();
                attribute.Name = xmlAttribute.Name;
                attribute.Value = xmlAttribute.Value;
                attributes.Add(attribute);
            }
        }
        if (attributes.Count > 0)
        {
            // The array gets fresh CategoryAttribute copies rather than the objects held in the
            // list.
            CategoryAttribute[] attributeArray = new CategoryAttribute[attributes.Count];
            int index = 0;
            foreach (CategoryAttribute source in attributes)
            {
                CategoryAttribute copy = new CategoryAttribute();
                copy.Name = source.Name;
                copy.Value = source.Value;
                attributeArray[index] = copy;
                index = index + 1;
            }
            category.Attributes = attributeArray;
        }
        // A present but empty parameter array gives an empty CategoryParameter array, not null.
        if (schemaCat.CategoryParameter != null)
        {
            CategoryParameterType[] schemaParameters = schemaCat.CategoryParameter;
            CategoryParameter[] parameters = new CategoryParameter[schemaParameters.Length];
            for (int i = 0; i < schemaParameters.Length; i++)
            {
                parameters[i] = ConvertCategoryParameter(schemaParameters[i]);
            }
            category.CategoryParameter = parameters;
        }
        // An empty child array leaves Subcategories null, unlike the parameter handling above.
        if (schemaCat.Category != null && schemaCat.Category.Length > 0)
        {
            CategoryType[] schemaChildren = schemaCat.Category;
            Category[] subcategories = new Category[schemaChildren.Length];
            for (int i = 0; i < schemaChildren.Length; i++)
            {
                subcategories[i] = ConvertCategory(schemaChildren[i]);
            }
            category.Subcategories = subcategories;
        }
        return category;
    }
    /// <summary>
    /// Revision starts as Guid.Empty and only changes when a RevisionId parses. The Category is
    /// built before the node check and thrown away when null is returned.
    /// </summary>
    internal static unsafe Category ParseCategoryDocument(char* szCatXml)
    {
        Category category = new Category();
        category.Revision = Guid.Empty;
        XmlDocument document = new XmlDocument();
        // With no resolver, external DTDs and entities referenced by the XML are not fetched while
        // loading.
        document.XmlResolver = null;
        document.LoadXml(new string(szCatXml));
        // "//Category" picks the first Category element anywhere in document order, so a nested
        // Category is never chosen over an outer one.
        XmlNode categoryNode = document.SelectSingleNode("//Category");
        if (categoryNode == null)
        {
            return null;
        }
        StringDictionary extraAttributes = new StringDictionary();
        // Each attribute is tested against every name in turn. Names not listed are dropped.
        foreach (XmlAttribute attribute in categoryNode.Attributes)
        {
            string name = attribute.Name;
            if (name == "Domain")
            {
                category.DomainName = attribute.Value;
            }
            if (name == "DisplayName")
            {
                category.DisplayName1 = attribute.Value;
                category.DisplayName = ToLocalizedValues(attribute.Value);
            }
            if (name == "InternalName")
            {
                Guid internalName = default(Guid);
                // A missing or unparsable id gets a new random Guid, so parsing the same XML twice
                // gives different ids. If the attribute is absent, InternalName keeps its default.
                if (!string.IsNullOrEmpty(attribute.Value) && Guid.TryParse(attribute.Value, out internalName))
                {
                    category.InternalName = internalName;
                }
                else
                {
                    category.InternalName = Guid.NewGuid();
                }
            }
            if (name == "RevisionId" && !string.IsNullOrEmpty(attribute.Value))
            {
                Guid revision = default(Guid);
                // An unparsable RevisionId is ignored and Revision stays Guid.Empty.
                if (Guid.TryParse(attribute.Value, out revision))
                {
                    category.Revision = revision;
                }
            }
            if (name == "Mnemonic")
            {
                // StringDictionary stores keys in lower case and enumerates in hash order.
                // "_specialAuthoring" therefore comes out as "_specialauthoring", and the array
                // order is not the attribute order.
                extraAttributes.Add("refname", attribute.Value);
            }
            if (name == "SpecialAuthoring")
            {
                extraAttributes.Add("_specialAuthoring", attribute.Value);
            }
        }
        CategoryAttribute[] attributes = new CategoryAttribute[extraAttributes.Count];
        int index = 0;
        foreach (DictionaryEntry entry in extraAttributes)
        {
            CategoryAttribute categoryAttribute = new CategoryAttribute();
            categoryAttribute.Name = (string)entry.Key;
            categoryAttribute.Value = (string)entry.Value;
            attributes[index] = categoryAttribute;
            index = index + 1;
        }
        // Attributes is always set here, as an empty array when neither Mnemonic nor
        // SpecialAuthoring was present.
        category.Attributes = attributes;
        // The path is relative to the category node. A File element without FullFileName makes the
        // indexer return null and the next line throw, and an unreadable file makes the Icon
        // constructor throw.
        XmlNode iconFileNode = categoryNode.SelectSingleNode("Icon/File");
        if (iconFileNode != null)
        {
            using (Icon icon = new Icon(iconFileNode.Attributes["FullFileName"].Value))
            using (MemoryStream stream = new MemoryStream())
            {
                icon.Save(stream);
                byte[] iconBytes = stream.ToArray();
                // Stores the icon as Base64 text of the bytes Icon.Save wrote, so it can travel as
                // a string field.
                category.Icon = iconBytes == null ? null : Convert.ToBase64String(iconBytes);
            }
        }
        // Top-level parameters are parsed with no parent. The result is null when the node has no
        // CategoryParameter children.
        category.CategoryParameter = ParseCategoryParameters(categoryNode, null);
        return category;
    }
    internal static CategoryParameter[] ParseCategoryParameters(XmlNode catParamNode, CategoryParameter parentParameter)
    {
        // The XPath is relative, so only direct CategoryParameter children are selected; deeper
        // ones are reached through the recursion in ParseCategoryParameter.
        XmlNodeList parameterNodes = catParamNode.SelectNodes("CategoryParameter");
        if (parameterNodes.Count == 0)
        {
            // Returns null instead of an empty array, which callers assigning CategoryParameter
            // fields must allow for.
            return null;
        }
        CategoryParameter[] parameters = new CategoryParameter[parameterNodes.Count];
        int index = 0;
        foreach (XmlNode parameterNode in parameterNodes)
        {
            parameters[index] = ParseCategoryParameter(parameterNode, parentParameter);
            index = index + 1;
        }
        return parameters;
    }
    internal static CategoryParameter ParseCategoryParameter(XmlNode paramNode, CategoryParameter parentParameter)
    {
        // Unlike the category parser, InternalName and UsesDefinition here go through new Guid,
        // which throws on empty or malformed text.
        CategoryParameter parameter = new CategoryParameter();
        StringDictionary extraAttributes = new StringDictionary();
        // Each boolean attribute is true only for a case-insensitive "true"; any other text gives
        // false. IndexSearch is inverted: NoIndex becomes true only for "false", and an absent
        // attribute leaves the default.
        foreach (XmlAttribute attribute in paramNode.Attributes)
        {
            if (attribute.Name == "InternalName")
            {
                parameter.InternalName = new Guid(attribute.Value);
            }
            if (attribute.Name == "DisplayName")
            {
                parameter.DisplayName1 = attribute.Value;
                parameter.DisplayName = ToLocalizedValues(attribute.Value);
            }
            if (attribute.Name == "ValueType")
            {
                parameter.UnitType = attribute.Value;
            }
            if (attribute.Name == "UsesDefinition")
            {
                parameter.BaseParamName = new Guid(attribute.Value);
            }
            if (attribute.Name == "Mnemonic")
            {
                // As with categories, the StringDictionary lower-cases these keys. "RefName",
                // "AppliesToMember" and "_Units" come out as "refname", "appliestomember" and
                // "_units".
                extraAttributes.Add("RefName", attribute.Value);
            }
            if (attribute.Name == "AppliesToMember")
            {
                extraAttributes.Add("AppliesToMember", attribute.Value);
            }
            if (attribute.Name == "EncodeValues")
            {
                extraAttributes.Add("EncodeValues", attribute.Value);
            }
            if (attribute.Name == "ValueLocalized")
            {
                parameter.isLocalizable = attribute.Value.ToLower() == "true";
            }
            if (attribute.Name == "Optional")
            {
                parameter.isOptional = attribute.Value.ToLower() == "true";
            }
            if (attribute.Name == "DefinitionOnly")
            {
                parameter.isDefOnly = attribute.Value.ToLower() == "true";
            }
            if (attribute.Name == "IndexSearch")
            {
                parameter.NoIndex = attribute.Value.ToLower() == "false";
            }
            if (attribute.Name == "UnitType")
            {
                extraAttributes.Add("_Units", attribute.Value);
            }
        }
        int index = 0;
        CategoryAttribute[] attributes = new CategoryAttribute[extraAttributes.Count];
        foreach (DictionaryEntry entry in extraAttributes)
        {
            CategoryAttribute categoryAttribute = new CategoryAttribute();
            categoryAttribute.Name = (string)entry.Key;
            categoryAttribute.Value = (string)entry.Value;
            attributes[index] = categoryAttribute;
            index = index + 1;
        }
        parameter.Attributes = attributes;
        // HasChildNodes is also true for whitespace or comment nodes. For a node like that,
        // ParseCategoryParameters finds no CategoryParameter elements and sets CategoryParameter1
        // to null.
        if (paramNode.HasChildNodes)
        {
            parameter.CategoryParameter1 = ParseCategoryParameters(paramNode, parameter);
        }
        return parameter;
    }
    /// <summary>
    /// Depth-first search that tests each child before descending into it. When nothing matches,
    /// resCat and parentCat keep whatever the caller passed in, so the caller must initialise them.
    /// The pointer p is only passed down the recursion.
    /// </summary>
    internal static unsafe void FindCategoryById(CCatWedge* p, Category catTree, Guid catId, ref Category resCat, ref Category parentCat)
    {
        Category[] subcategories = catTree.Subcategories;
        if (subcategories != null)
        {
            foreach (Category child in subcategories)
            {
                if (child.InternalName == catId)
                {
                    // A direct child match stops this level at once and records catTree as the
                    // parent.
                    resCat = child;
                    parentCat = catTree;
                    return;
                }
                // A match found deeper does not stop this loop; later siblings are still searched.
                FindCategoryById(p, child, catId, ref resCat, ref parentCat);
            }
        }
        // The root is tested last, and a match here reports no parent. For a tree whose own id is
        // catId, resCat becomes the tree itself and parentCat null.
        if (catTree.InternalName == catId)
        {
            resCat = catTree;
            parentCat = null;
        }
    }
    internal static Package GetContentPackage(string libraryName, Guid familyGuid)
    {
        SignInUtil signIn = new SignInUtil();
        try
        {
            // Asks the content service for every data packet of the "Family" object with the given
            // Guid in the named library, under the current sign-in security context.
            return PackageMarshaler.FromProxyObject(ContentServiceMethods.GetAllObjectData(signIn.SecurityContext, libraryName, familyGuid, LibrarySchemaNamespace, "Family", (string[][])null));
        }
        catch (Exception)
        {
            // Any failure, including sign-in or network errors, collapses to null, so callers
            // cannot tell a missing family from a failed request.
            return null;
        }
    }
    internal static unsafe string GetSourceFamilyRevision(CFamWedge* p, Package package)
    {
        if (package == null)
        {
            return null;
        }
        // Assumes the package holds at least one object with at least one object type. Only the
        // first of each is read.
        PackagePacket packet = package.Objects[0].ObjectTypes[0].GetPacket("ClientRevision", LibrarySchemaNamespace, null);
        if (packet == null)
        {
            return null;
        }
        string revision = null;
        XmlDocument document = packet.Data.GetDataXML();
        if (document != null)
        {
            XmlElement root = document.DocumentElement;
            if (root != null)
            {
                // GetAttribute returns an empty string for an absent attribute. That empty result
                // triggers the fallback to ClientFamilyRevision, and if both are absent the method
                // returns an empty string rather than null.
                revision = root.GetAttribute("SourceFamilyRevision");
                if (string.IsNullOrEmpty(revision))
                {
                    revision = root.GetAttribute("ClientFamilyRevision");
                }
            }
            return revision;
        }
        return null;
    }

    /// <summary>
    /// Wraps one display name as a single localized value tagged with the current UI culture name,
    /// such as "en-US", because the XML source carries no language.
    /// </summary>
    internal static Value[] ToLocalizedValues(string displayName)
    {
        Value value = new Value();
        value.lang = System.Globalization.CultureInfo.CurrentUICulture.Name;
        value.Value1 = displayName;
        return new Value[] { value };
    }

    /// <summary>
    /// Converts a schema parameter as ConvertCategory converts a category: the schema attributes
    /// first, then any extra XML attributes, Attributes null when there are none.
    /// </summary>
    internal static CategoryParameter ConvertCategoryParameter(CategoryParameterType schemaParameter)
    {
        CategoryParameter parameter = new CategoryParameter();
        // Throws the same way ConvertCategory does when the schema InternalName is not a valid
        // Guid.
        parameter.InternalName = new Guid(schemaParameter.InternalName);
        if (schemaParameter.DisplayName != null)
        {
            Value[] displayNames = new Value[schemaParameter.DisplayName.Length];
            for (int i = 0; i < displayNames.Length; i++)
            {
                displayNames[i] = new Value();
                displayNames[i].lang = schemaParameter.DisplayName[i].lang;
                displayNames[i].Value1 = schemaParameter.DisplayName[i].Value;
            }
            parameter.DisplayName = displayNames;
        }
        List<CategoryAttribute> attributes = new List<CategoryAttribute>();
        // Null attribute arrays are treated as empty, so no null check is needed around either
        // loop.
        foreach (AttributeType schemaAttribute in schemaParameter.Attributes ?? new AttributeType[0])
        {
            CategoryAttribute attribute = new CategoryAttribute();
            attribute.Name = schemaAttribute.Name;
            attribute.Value = schemaAttribute.Value;
            attributes.Add(attribute);
        }
        foreach (XmlAttribute xmlAttribute in schemaParameter.AnyAttr ?? new XmlAttribute[0])
        {
            CategoryAttribute attribute = new CategoryAttribute();
            attribute.Name = xmlAttribute.Name;
            attribute.Value = xmlAttribute.Value;
            attributes.Add(attribute);
        }
        if (attributes.Count > 0)
        {
            parameter.Attributes = attributes.ToArray();
        }
        // As in ConvertCategory, an empty child array yields an empty CategoryParameter1 array;
        // only a null array leaves it unset.
        if (schemaParameter.CategoryParameter != null)
        {
            parameter.CategoryParameter1 = new CategoryParameter[schemaParameter.CategoryParameter.Length];
            for (int i = 0; i < schemaParameter.CategoryParameter.Length; i++)
            {
                parameter.CategoryParameter1[i] = ConvertCategoryParameter(schemaParameter.CategoryParameter[i]);
            }
        }
        return parameter;
    }
}
