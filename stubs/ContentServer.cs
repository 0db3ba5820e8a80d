// Stand-in: replacement of the content server and its client proxies (Content, Security,
// KnowledgeLibrary). It works on one XML store file named by the setting CONTENT_SERVER_STORE.
using System;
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
        public static ProxyObject GetAllObjectData(SecurityContext sc, string library, Guid id, string ns, string typeName, string[][] filter)
        {
            throw new NotImplementedException();
        }

        public static ProxyObject GetObjectData(SecurityContext sc, string library, Guid id, string ns, string typeName, string typeNamespace, string aspect, string index)
        {
            throw new NotImplementedException();
        }

        public static string[] GetObjectDataIndexes(SecurityContext sc, string library, Guid id, string ns, string typeName, string typeNamespace, string aspect)
        {
            throw new NotImplementedException();
        }

        public static FamilyAspect GetFamilyAspect(SecurityContext sc, string library, Guid id, string aspect, string index, out byte[] data)
        {
            throw new NotImplementedException();
        }

        public static void DeleteObject(SecurityContext sc, string library, Guid id)
        {
            throw new NotImplementedException();
        }

        public static void DeleteCategory(SecurityContext sc, string library, string domain, string categoryId)
        {
            throw new NotImplementedException();
        }

        public static void InvalidateCache(SecurityContext sc)
        {
            throw new NotImplementedException();
        }

        // Writes a family with its attributes and packets, replacing one of the same id.
        public static void PutObjectData(SecurityContext sc, string library, ProxyObject family)
        {
            throw new NotImplementedException();
        }

        // Adds a category with the attributes of the given element under a parent category, or at
        // the top when parentId is null.
        public static void AddCategory(SecurityContext sc, string library, string parentId, XmlElement category)
        {
            throw new NotImplementedException();
        }

        public static void AddFamilyReference(SecurityContext sc, string library, string categoryId, Guid familyId)
        {
            throw new NotImplementedException();
        }

        public static void SetFamilyActive(SecurityContext sc, string library, Guid familyId, bool active)
        {
            throw new NotImplementedException();
        }

        // The library's table of contents: its categories and families without packets, each
        // carrying a Library attribute.
        public static XmlDocument GetLibraryToc(SecurityContext sc, string library)
        {
            throw new NotImplementedException();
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
            throw new NotImplementedException();
        }
    }
}
