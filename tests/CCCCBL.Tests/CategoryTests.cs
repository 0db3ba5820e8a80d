/*
 * Checks how Module1 turns category data into Category objects. Three paths are covered: raw XML
 * passed as an unmanaged UTF-16 pointer, a CategoryType deserialized with XmlSerializer and then
 * converted, and FindCategoryById searching a converted tree. Ids are built from small integers so
 * that the expected GUIDs can be written directly in each assertion.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Connectivity.Content.SchemaObjects.Categories;
using Connectivity.Library.Common.ContentCenter.Objects;
using Xunit;

public unsafe class CategoryTests
{
    /// <summary>
    /// Puts n in the first 32-bit field and zeroes the rest, so Id(1) is
    /// 00000001-0000-0000-0000-000000000000, and G(1) is the same value in braces.
    /// </summary>
    internal static Guid Id(int n) => new Guid(n, 0, 0, new byte[8]);

    internal static string G(int n) => Id(n).ToString("B");

    /// <summary>
    /// Leaves the start tag open, so callers can add attributes and then close it with either
    /// "/&gt;" or "&gt;" followed by children.
    /// </summary>
    static string C(int n) => "<Category InternalName='" + G(n) + "'";

    /// <summary>
    /// The text is copied to unmanaged memory that is never freed, and the pointer is handed to the
    /// parser as a char*.
    /// </summary>
    static Category Parse(string xml) => Module1.ParseCategoryXml((char*)Marshal.StringToHGlobalUni(xml));

    static string Attr(CategoryAttribute[] a, int i) => a[i].Name + "=" + a[i].Value;

    [Fact]
    public void ParseCategoryXmlReadsTheCategory()
    {
        string icon = Path.GetTempFileName();
        // The assertion on Icon below expects the same leading Base64 characters as this text, so
        // the parser reads the referenced file and keeps its bytes encoded.
        File.WriteAllBytes(icon, Convert.FromBase64String("AAABAAEAAQEAAAEAIAAwAAAAFgAAACgAAAABAAAAAgAAAAEAIAAAAAAACAAAAAAAAAAAAAAAAAAAAAAAAAAAAP//AAAAAA=="));
        // The parser tags a DisplayName attribute with the current UI culture, which is why de-DE
        // is expected as the lang. The culture is not restored afterwards.
        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
        Category c = Parse("<R>" + C(1) + " DisplayName='Bolts' Mnemonic='B'><Icon><File FullFileName='" + icon + "'/></Icon>"
            + "<CategoryParameter InternalName='" + G(2) + "' UnitType='mm'><CategoryParameter InternalName='" + G(3) + "' DisplayName='T'/></CategoryParameter></Category></R>");
        Assert.Equal(Id(1), c.InternalName);
        Assert.Equal("de-DE Bolts", c.DisplayName[0].lang + " " + c.DisplayName[0].Value1);
        // Mnemonic becomes a "refname" attribute, and a parameter's UnitType becomes "_units".
        Assert.Equal("refname=B", Attr(c.Attributes, 0));
        Assert.StartsWith("AAAB", c.Icon);
        Assert.Equal("_units=mm", Attr(c.CategoryParameter[0].Attributes, 0));
        Assert.Equal("T", c.CategoryParameter[0].CategoryParameter1[0].DisplayName[0].Value1);
    }

    [Fact]
    public void ParseCategoryXmlIdFallbackAndFlags()
    {
        // An unparsable id gets a fresh GUID on every parse, so the same input yields two
        // different ids.
        Assert.NotEqual(Parse("<Category InternalName='x'/>").InternalName, Parse("<Category InternalName='x'/>").InternalName);
        Assert.NotEqual(Guid.Empty, Parse("<Category InternalName=''/>").InternalName);
        // Only true/false spellings count, in any letter case. 'yes' leaves isLocalizable false,
        // and 'no' leaves NoIndex false.
        CategoryParameter[] p = Parse("<Category><CategoryParameter ValueLocalized='TRUE' IndexSearch='no'/><CategoryParameter ValueLocalized='yes' IndexSearch='False'/></Category>").CategoryParameter;
        Assert.True(p[0].isLocalizable && !p[0].NoIndex);
        Assert.True(!p[1].isLocalizable && p[1].NoIndex);
    }

    // 5 is under 4 and later under the root; the root's id is under 5 again.
    static Category Tree() => Module1.ConvertCategory((CategoryType)new XmlSerializer(typeof(CategoryType)).Deserialize(new StringReader(
        C(1) + "><CategoryParameter InternalName='" + G(2) + "' Unit='mm'><DisplayName lang='en-US'>D</DisplayName>"
        + "<Attribute Name='Ref' Value='D'/><CategoryParameter InternalName='" + G(3) + "'/></CategoryParameter>" + C(4) + ">" + C(5) + "/>"
        + "</Category>" + C(5) + ">" + C(1) + "/></Category></Category>")));

    [Fact]
    public void ConvertCategoryConvertsParameters()
    {
        Category c = Tree();
        CategoryParameter p = c.CategoryParameter[0];
        Assert.Equal(Id(2), p.InternalName);
        Assert.Equal("en-US D", p.DisplayName[0].lang + " " + p.DisplayName[0].Value1);
        // The explicit Attribute element comes first, and the Unit attribute is appended after it.
        Assert.Equal("Ref=D Unit=mm", Attr(p.Attributes, 0) + " " + Attr(p.Attributes, 1));
        Assert.Equal(Id(3), p.CategoryParameter1[0].InternalName);
        // A parameter with no attributes gets null, not an empty array.
        Assert.Null(p.CategoryParameter1[0].Attributes);
    }

    [Fact]
    public void FindCategoryByIdLaterMatchAndRoot()
    {
        Category tree = Tree(), found = null, parent = null;
        Module1.FindCategoryById(null, tree, Id(4), ref found, ref parent);
        Assert.True(found == tree.Subcategories[0] && parent == tree);
        // Id 5 also occurs under 4, but the expected result is the root's second child, so a later
        // match replaces an earlier one.
        Module1.FindCategoryById(null, tree, Id(5), ref found, ref parent);
        Assert.True(found == tree.Subcategories[1] && parent == tree);
        // The root itself matches even though a copy of its id sits under 5, and its parent is
        // reported as null.
        Module1.FindCategoryById(null, tree, Id(1), ref found, ref parent);
        Assert.True(found == tree && parent == null);
    }
}
