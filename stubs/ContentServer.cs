// Stand-in: replacement of the content server and its client proxies (Content, Security,
// KnowledgeLibrary). It works on one XML store file named by the setting CONTENT_SERVER_STORE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using CCServerProxies.Security;

namespace CCServerProxies.Security
{
    public class SecurityContext
    {
        public string UserName;
        public bool IsAnonymous;
    }
}

namespace CCServerProxies.Content
{
    public class FamilyAspect
    {
        public string AspectName;
        public string Index;
        public string Format;
    }

    // One data packet of a family as the server sends it.
    public class ProxyPacket
    {
        public string Aspect;
        public string Namespace;
        public string Index;
        public string Format;
        public byte[] Data;
    }

    // A family as the server sends it: its attributes and the packets asked for.
    public class ProxyObject
    {
        public Guid InternalName;
        public string DisplayName;
        public string SourceMoniker;
        public string LastModifiedTime;
        public string TypeName;
        public string TypeNamespace;
        public ProxyPacket[] Packets;
    }

    public static class ContentServiceMethods
    {
        static XmlDocument store;

        // The store, loaded from its file on first use; a missing file is an empty server.
        internal static XmlDocument Store()
        {
            if (store == null)
            {
                var path = Environment.GetEnvironmentVariable("CONTENT_SERVER_STORE");
                store = new XmlDocument { XmlResolver = null };
                if (File.Exists(path))
                    store.Load(path);
                else
                    store.LoadXml("<ContentServer/>");
            }
            return store;
        }

        static void Save()
        {
            store.Save(Environment.GetEnvironmentVariable("CONTENT_SERVER_STORE"));
        }

        // The elements on that path whose InternalName is the id (compared without case, as ids are).
        static IEnumerable<XmlElement> With(XmlNode parent, string path, string id)
        {
            return parent.SelectNodes(path).Cast<XmlElement>().Where(element => string.Equals(element.GetAttribute("InternalName"), id, StringComparison.OrdinalIgnoreCase));
        }

        static XmlElement Find(XmlNode parent, string path, string id)
        {
            return With(parent, path, id).FirstOrDefault() ?? throw new ArgumentException(path + " " + id + " not found");
        }

        static XmlElement Library(string library)
        {
            return Store().SelectNodes("/ContentServer/Library").Cast<XmlElement>().FirstOrDefault(element => element.GetAttribute("Name") == library) ?? throw new ArgumentException("Library " + library + " not found");
        }

        static XmlElement Family(string library, Guid id)
        {
            return Find(Library(library), "Families/Family", id.ToString("B"));
        }

        static ProxyObject ToProxy(XmlElement family, string ns, Func<XmlElement, bool> take)
        {
            var packets = new List<ProxyPacket>();
            foreach (XmlElement packet in family.SelectNodes("Packet"))
                if (take(packet))
                    packets.Add(new ProxyPacket { Aspect = packet.GetAttribute("Aspect"), Namespace = packet.GetAttribute("Namespace"), Index = packet.GetAttribute("Index"), Format = packet.GetAttribute("Format"), Data = Convert.FromBase64String(packet.InnerText) });
            return new ProxyObject
            {
                InternalName = new Guid(family.GetAttribute("InternalName")), DisplayName = family.GetAttribute("DisplayName"), SourceMoniker = family.GetAttribute("SourceMoniker"),
                LastModifiedTime = family.GetAttribute("LastModifiedTime"), TypeName = "Family", TypeNamespace = ns, Packets = packets.ToArray()
            };
        }

        public static ProxyObject GetAllObjectData(SecurityContext sc, string library, Guid id, string ns, string typeName, string[][] filter)
        {
            return ToProxy(Family(library, id), ns, packet => true);
        }

        public static ProxyObject GetObjectData(SecurityContext sc, string library, Guid id, string ns, string typeName, string typeNamespace, string aspect, string index)
        {
            return ToProxy(Family(library, id), ns, packet => packet.GetAttribute("Aspect") == aspect && (index == null || packet.GetAttribute("Index") == index));
        }

        public static string[] GetObjectDataIndexes(SecurityContext sc, string library, Guid id, string ns, string typeName, string typeNamespace, string aspect)
        {
            return GetObjectData(sc, library, id, ns, typeName, typeNamespace, aspect, null).Packets.Select(packet => packet.Index).ToArray();
        }

        public static FamilyAspect GetFamilyAspect(SecurityContext sc, string library, Guid id, string aspect, string index, out byte[] data)
        {
            var packet = GetObjectData(sc, library, id, null, "Family", null, aspect, index ?? "").Packets.FirstOrDefault();
            data = packet?.Data;
            return packet == null ? null : new FamilyAspect { AspectName = packet.Aspect, Index = packet.Index, Format = packet.Format };
        }

        public static void DeleteObject(SecurityContext sc, string library, Guid id)
        {
            var family = Family(library, id);
            foreach (var reference in With(Library(library), ".//FamilyReference", id.ToString("B")).ToList())
                reference.ParentNode.RemoveChild(reference);
            family.ParentNode.RemoveChild(family);
            Save();
        }

        public static void DeleteCategory(SecurityContext sc, string library, string domain, string categoryId)
        {
            var category = Find(Library(library), ".//Category", categoryId);
            category.ParentNode.RemoveChild(category);
            Save();
        }

        public static void InvalidateCache(SecurityContext sc)
        {
            store = null;
        }

        // Writes a family with its attributes and packets, replacing one of the same id.
        public static void PutObjectData(SecurityContext sc, string library, ProxyObject family)
        {
            var families = Library(library)["Families"] ?? (XmlElement)Library(library).AppendChild(store.CreateElement("Families"));
            var id = family.InternalName.ToString("B");
            var old = With(families, "Family", id).FirstOrDefault();
            if (old != null)
                families.RemoveChild(old);
            var element = (XmlElement)families.AppendChild(store.CreateElement("Family"));
            element.SetAttribute("InternalName", id);
            element.SetAttribute("DisplayName", family.DisplayName);
            element.SetAttribute("SourceMoniker", family.SourceMoniker);
            element.SetAttribute("LastModifiedTime", family.LastModifiedTime ?? DateTime.Now.ToString("o"));
            foreach (var packet in family.Packets)
            {
                var p = (XmlElement)element.AppendChild(store.CreateElement("Packet"));
                p.SetAttribute("Aspect", packet.Aspect);
                p.SetAttribute("Namespace", packet.Namespace);
                p.SetAttribute("Index", packet.Index ?? "");
                p.SetAttribute("Format", packet.Format);
                p.InnerText = Convert.ToBase64String(packet.Data ?? new byte[0]);
            }
            Save();
        }

        // Adds a category with the attributes of the given element under a parent category, or at
        // the top when parentId is null.
        public static void AddCategory(SecurityContext sc, string library, string parentId, XmlElement category)
        {
            var lib = Library(library);
            var parent = parentId == null ? lib["Categories"] ?? lib.AppendChild(store.CreateElement("Categories")) : Find(lib, ".//Category", parentId);
            if (With(parent, "Category", category.GetAttribute("InternalName")).Any())
                return;
            var element = (XmlElement)parent.AppendChild(store.CreateElement("Category"));
            foreach (XmlAttribute attribute in category.Attributes)
                element.SetAttribute(attribute.Name, attribute.Value);
            Save();
        }

        public static void AddFamilyReference(SecurityContext sc, string library, string categoryId, Guid familyId)
        {
            var category = Find(Library(library), ".//Category", categoryId);
            var id = familyId.ToString("B");
            if (With(category, "FamilyReference", id).Any())
                return;
            ((XmlElement)category.AppendChild(store.CreateElement("FamilyReference"))).SetAttribute("InternalName", id);
            Save();
        }

        public static void SetFamilyActive(SecurityContext sc, string library, Guid familyId, bool active)
        {
            Family(library, familyId).SetAttribute("Active", active ? "true" : "false");
            Save();
        }

        // The library's table of contents: its categories and families without packets, each
        // carrying a Library attribute.
        public static XmlDocument GetLibraryToc(SecurityContext sc, string library)
        {
            var lib = Library(library);
            var toc = new XmlDocument();
            var root = toc.AppendChild(toc.CreateElement("Toc"));
            foreach (XmlNode part in lib.SelectNodes("Categories|Families"))
                root.AppendChild(toc.ImportNode(part, true));
            foreach (XmlNode packet in root.SelectNodes(".//Packet"))
                packet.ParentNode.RemoveChild(packet);
            foreach (XmlElement element in root.SelectNodes(".//Category|.//Family"))
                element.SetAttribute("Library", lib.GetAttribute("InternalName"));
            return toc;
        }
    }
}

namespace CCServerProxies.KnowledgeLibrary
{
    public class KnowledgeLibrary
    {
        public long Id;
        public Guid InternalName;
        public string Name;
        public string DisplayName;
    }

    public static class KnowledgeLibraryServiceMethods
    {
        public static long CurrentPartitionId => 1;

        // The libraries with these ids; every library when ids is null.
        public static KnowledgeLibrary[] FindKnowledgeLibraries(SecurityContext sc, Guid[] ids, long partitionId)
        {
            return CCServerProxies.Content.ContentServiceMethods.Store().SelectNodes("/ContentServer/Library").Cast<XmlElement>()
                .Where(library => ids == null || ids.Contains(new Guid(library.GetAttribute("InternalName"))))
                .Select(library => new KnowledgeLibrary { Id = long.Parse(library.GetAttribute("Id")), InternalName = new Guid(library.GetAttribute("InternalName")), Name = library.GetAttribute("Name"), DisplayName = library.GetAttribute("DisplayName") })
                .ToArray();
        }
    }
}
