/*
 * These commands load category XML from a file, turn it into a Category tree through Module1, and
 * then either print the whole tree or look up one category and its parent by id. The other
 * commands copy their string arguments with Str into NUL-ended UTF-16 buffers and start any out
 * pointers at zero. They print the returned HRESULT through Hr and any returned text through Text.
 * PrintCategory and PrintParameters recurse, and each level of nesting adds two spaces of indent.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Connectivity.Content.SchemaObjects.Categories;
using Connectivity.Library.Common.ContentCenter.Objects;

/// <summary>The commands of categories, new families, the private cache and the TOC translator.</summary>
internal static unsafe partial class Program
{
    /// <summary>
    /// With no id the whole converted tree is printed. Otherwise the id is parsed with new Guid,
    /// which throws FormatException on a malformed string.
    /// </summary>
    static void ConvertCategory(string file, string id)
    {
        CategoryType schema;
        // The using block disposes the reader as soon as deserialization finishes, before the
        // conversion starts.
        using (StreamReader reader = File.OpenText(file))
            schema = (CategoryType)new XmlSerializer(typeof(CategoryType)).Deserialize(reader);
        Category tree = Module1.ConvertCategory(schema);
        if (id == null)
        {
            PrintCategory(tree, "");
            return;
        }
        Category found = null, parent = null;
        // found and parent start as null, so "(null)" is printed for any of them the call leaves
        // unset.
        Module1.FindCategoryById(null, tree, new Guid(id), ref found, ref parent);
        Console.WriteLine("found: " + (found == null ? "(null)" : found.InternalName + " " + Names(found.DisplayName)));
        Console.WriteLine("parent: " + (parent == null ? "(null)" : parent.InternalName + " " + Names(parent.DisplayName)));
    }

    static void CreateFamily(string familyFile, string folder)
    {
        // Eight bytes are allocated and zeroed so the handle reads as a null char pointer until
        // the call stores one, and Text then prints "(null)".
        ATL.StringHandle* id = (ATL.StringHandle*)Marshal.AllocHGlobal(8);
        *(long*)id = 0;
        int hr = Module1.CreateFamilyFromIpt(Str(File.ReadAllText(familyFile)), Str(folder), (Application*)null, id);
        Console.WriteLine(Hr(hr) + " id " + Text(*(char**)id));
    }

    static void CacheLookup(string file)
    {
        // xml starts as null, so if the call never sets it the output is "(null)".
        char* xml = null;
        int hr = Module1.LookupFamilyByXml((CPrivateCache*)null, Str(File.ReadAllText(file)), &xml);
        Console.WriteLine(Hr(hr) + " " + Text(xml));
    }

    static void CacheExists(string library, string family)
    {
        // The flag is a short, so it prints as a number, not as True or False.
        short exists = 0;
        int hr = Module1.CheckFamilyExists((CPrivateCache*)null, Str(library), Str(family), &exists);
        Console.WriteLine(Hr(hr) + " " + exists);
    }

    static void TranslateToc(string file)
    {
        char* toc = null;
        // This entry returns a bool rather than an HRESULT, so the result is printed as-is without
        // Hr.
        bool done = Module1.TranslateTocString(null, Str(File.ReadAllText(file)), &toc);
        Console.WriteLine(done + " " + Text(toc));
    }

    /// <summary>
    /// Display names print as lang:value pairs. For example, en "Bolt" and de "Schraube" give
    /// "[en:Bolt, de:Schraube]", and a null array gives "[]".
    /// </summary>
    static string Names(Value[] values) => values == null ? "[]" : "[" + string.Join(", ", values.Select(v => v.lang + ":" + v.Value1)) + "]";

    /// <summary>
    /// A null array gives "(null)", while an empty array gives an empty string.
    /// </summary>
    static string Attributes(CategoryAttribute[] attributes) => attributes == null ? "(null)" : string.Join(" ", attributes.Select(x => x.Name + "=" + x.Value));

    static void PrintCategory(Category category, string indent)
    {
        if (category == null)
        {
            Console.WriteLine("(null)");
            return;
        }
        Console.WriteLine(indent + "Category " + category.InternalName + " " + Names(category.DisplayName) + " domain " + category.DomainName + " revision " + category.Revision + " isDomain " + category.IsDomain);
        Console.WriteLine(indent + "  attributes: " + Attributes(category.Attributes));
        if (category.Icon != null)
            Console.WriteLine(indent + "  icon: " + category.Icon.Length + " base64 characters, " + category.Icon.Substring(0, Math.Min(24, category.Icon.Length)) + "...");
        PrintParameters(category.CategoryParameter, indent + "  ");
        // Parameters are printed before subcategories, and a null subcategory array counts as
        // empty.
        foreach (Category child in category.Subcategories ?? new Category[0])
            PrintCategory(child, indent + "  ");
    }

    static void PrintParameters(CategoryParameter[] parameters, string indent)
    {
        // A null parameter array prints nothing.
        foreach (CategoryParameter p in parameters ?? new CategoryParameter[0])
        {
            Console.WriteLine(indent + "Parameter " + p.InternalName + " " + Names(p.DisplayName) + " unit " + p.UnitType + " base " + p.BaseParamName
                + " localizable " + p.isLocalizable + " optional " + p.isOptional + " defOnly " + p.isDefOnly + " noIndex " + p.NoIndex);
            Console.WriteLine(indent + "  attributes: " + Attributes(p.Attributes));
            // Nested parameters recurse through CategoryParameter1, indented two more spaces.
            PrintParameters(p.CategoryParameter1, indent + "  ");
        }
    }
}
