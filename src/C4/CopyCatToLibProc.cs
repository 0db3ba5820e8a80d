using System;
using System.Runtime.InteropServices;
using CCServerProxies.Security;

namespace C4;

internal class CopyCatToLibProc
{
    readonly SecurityContext m_sc;

    public unsafe CopyCatToLibProc(SecurityContext sc, [MarshalAs(UnmanagedType.U1)] bool bProgBar, HWND__* handle)
    {
        m_sc = sc;
    }

    /// <summary>
    /// Copies a category of a source library's contents into the target library, its ancestors
    /// first; the server adds only the categories the target lacks.
    /// </summary>
    public void CopyCategory(System.Xml.XmlElement catNd, string destLibName)
    {
        string parentId = null;
        var parNd = (System.Xml.XmlElement)catNd.ParentNode;
        if (parNd.Name == "Category")
        {
            CopyCategory(parNd, destLibName);
            parentId = parNd.GetAttribute("InternalName");
        }

        // Only the category's own attributes go over, not its children or its source library.
        var newCatNd = (System.Xml.XmlElement)catNd.CloneNode(false);
        newCatNd.RemoveAttribute("Library");
        CCServerProxies.Content.ContentServiceMethods.AddCategory(m_sc, destLibName, parentId, newCatNd);
    }
}
