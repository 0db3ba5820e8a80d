using System;
using System.Collections.Generic;
using System.Linq;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;

namespace C4;

/// <summary>
/// The library centre's configured libraries (CONTENT_LIBRARIES, every library of the server when
/// unset), as the content server knows them, and their contents.
/// </summary>
internal class ManagedCentrum
{
    readonly SecurityContext m_sc = new SignInUtil().GetSecurityContext();
    readonly KnowledgeLibrary[] m_libs;

    public ManagedCentrum()
    {
        var ids = Environment.GetEnvironmentVariable("CONTENT_LIBRARIES");
        var guids = string.IsNullOrEmpty(ids) ? null : Array.ConvertAll(ids.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), id => new Guid(id));
        m_libs = KnowledgeLibraryServiceMethods.FindKnowledgeLibraries(m_sc, guids, KnowledgeLibraryServiceMethods.CurrentPartitionId);
    }

    public IEnumerable<string> GetLibraryIds()
    {
        return m_libs.Select(lib => lib.InternalName.ToString("B"));
    }

    /// <summary>
    /// The configured library with this id, or null when there is none.
    /// </summary>
    public ManagedLibrary GetLibrary(string id)
    {
        var lib = m_libs.FirstOrDefault(l => Guid.TryParse(id, out var guid) && l.InternalName == guid);
        return lib == null ? null : new ManagedLibrary(lib.Name);
    }

    /// <summary>
    /// The contents of the libraries with these attach names, merged under one root.
    /// </summary>
    public static System.Xml.XmlDocument GetToc(SecurityContext sc, IEnumerable<string> libNames)
    {
        var toc = new System.Xml.XmlDocument();
        var root = toc.AppendChild(toc.CreateElement("Toc"));
        foreach (var libName in libNames)
            foreach (System.Xml.XmlNode part in CCServerProxies.Content.ContentServiceMethods.GetLibraryToc(sc, libName).DocumentElement.ChildNodes)
                root.AppendChild(toc.ImportNode(part, true));
        return toc;
    }
}

internal class ManagedLibrary
{
    readonly string m_name;

    public ManagedLibrary(string name)
    {
        m_name = name;
    }

    /// <summary>
    /// The attach name the content server addresses the library by.
    /// </summary>
    public string GetLibraryName()
    {
        return m_name;
    }
}
