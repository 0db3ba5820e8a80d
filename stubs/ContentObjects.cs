// Stand-in: the content client's object model (categories, values, packages and their packets,
// and the schema classes a category is loaded from). Plain data classes with the members this
// library uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Connectivity.Library.Common.ContentCenter.Objects
{
    public class Value
    {
        public string lang;
        public string Value1;
    }

    public class CategoryAttribute
    {
        public string Name;
        public string Value;
    }

    public class Category
    {
        public Guid InternalName;
        public Guid Revision;
        public Value[] DisplayName;
        public string DisplayName1;
        public string DomainName;
        public bool IsDomain;
        public string Icon;
        public CategoryAttribute[] Attributes;
        public CategoryParameter[] CategoryParameter;
        public Category[] Subcategories;
    }

    public class CategoryParameter
    {
        public Guid InternalName;
        public Guid BaseParamName;
        public Value[] DisplayName;
        public string DisplayName1;
        public string UnitType;
        public bool isLocalizable;
        public bool isOptional;
        public bool isDefOnly;
        public bool NoIndex;
        public CategoryAttribute[] Attributes;
        public CategoryParameter[] CategoryParameter1;
    }
}

namespace Connectivity.Library.Common.ContentCenter.Objects.ContentPackage
{
    public class PackagePacketData
    {
        public string Format;
        public byte[] Bytes;

        public XmlDocument GetDataXML()
        {
            if (Bytes == null)
                return null;
            var document = new XmlDocument { XmlResolver = null };
            document.Load(new MemoryStream(Bytes));
            return document;
        }

        public void SetDataXML(XmlDocument document)
        {
            Format = "XML";
            Bytes = Encoding.UTF8.GetBytes(document.OuterXml);
        }

        public void SetDataUncompressedBytes(byte[] data)
        {
            Bytes = data;
        }
    }

    public class PackagePacket
    {
        public string PacketAspect;
        public string Namespace;
        public string Index;
        public PackagePacketData Data = new PackagePacketData();

        public object Clone()
        {
            var copy = (PackagePacket)MemberwiseClone();
            copy.Data = new PackagePacketData { Format = Data.Format, Bytes = (byte[])Data.Bytes?.Clone() };
            return copy;
        }
    }

    public class PackageObjectType
    {
        public string TypeName;
        public string TypeNamespace;
        public readonly List<PackagePacket> PacketsRef = new List<PackagePacket>();

        static bool Matches(PackagePacket packet, string aspect, string ns, string index)
        {
            return packet.PacketAspect == aspect && packet.Namespace == ns && (packet.Index ?? "") == (index ?? "");
        }

        public PackagePacket GetPacket(string aspect, string ns, string index)
        {
            return PacketsRef.FirstOrDefault(packet => Matches(packet, aspect, ns, index));
        }

        public void RemoveAspect(string aspect, string ns, string index)
        {
            PacketsRef.RemoveAll(packet => Matches(packet, aspect, ns, index));
        }

        public PackagePacket AddPacket(string aspect, string ns)
        {
            return AddPacket(aspect, ns, null);
        }

        public PackagePacket AddPacket(string aspect, string ns, string index)
        {
            return AddPacket(new PackagePacket { PacketAspect = aspect, Namespace = ns, Index = index });
        }

        public PackagePacket AddPacket(PackagePacket packet)
        {
            PacketsRef.Add(packet);
            return packet;
        }
    }

    public class PackageObject
    {
        public readonly List<PackageObjectType> ObjectTypes = new List<PackageObjectType>();

        public PackageObjectType AddObjectType()
        {
            var objectType = new PackageObjectType();
            ObjectTypes.Add(objectType);
            return objectType;
        }
    }

    public class Package
    {
        public readonly List<PackageObject> Objects = new List<PackageObject>();

        public PackageObject AddObject()
        {
            var packageObject = new PackageObject();
            Objects.Add(packageObject);
            return packageObject;
        }
    }

    public static class PackageMarshaler
    {
        public static Package FromProxyObject(CCServerProxies.Content.ProxyObject data)
        {
            if (data == null)
                return null;
            var package = new Package();
            var objectType = package.AddObject().AddObjectType();
            objectType.TypeName = data.TypeName;
            objectType.TypeNamespace = data.TypeNamespace;
            foreach (var proxyPacket in data.Packets ?? new CCServerProxies.Content.ProxyPacket[0])
            {
                var packet = objectType.AddPacket(proxyPacket.Aspect, proxyPacket.Namespace, proxyPacket.Index);
                packet.Data.Format = proxyPacket.Format;
                packet.Data.Bytes = proxyPacket.Data;
            }
            return package;
        }

        public static CCServerProxies.Content.ProxyPacket[] ToProxyPackets(Package package)
        {
            return package.Objects[0].ObjectTypes[0].PacketsRef.Select(packet => new CCServerProxies.Content.ProxyPacket
            {
                Aspect = packet.PacketAspect, Namespace = packet.Namespace, Index = packet.Index, Format = packet.Data.Format, Data = packet.Data.Bytes
            }).ToArray();
        }
    }

    public static class DeltaPublisher
    {
        // Replaces the packet of that aspect and index on the first object type, or adds it.
        public static void UpdatePacket(ref Package package, string aspect, string index, XmlDocument document)
        {
            Replace(package, aspect, index).Data.SetDataXML(document);
        }

        public static void UpdatePacket(ref Package package, string aspect, string index, byte[] data, string format)
        {
            var packet = Replace(package, aspect, index);
            packet.Data.Format = format;
            packet.Data.SetDataUncompressedBytes(data);
        }

        static PackagePacket Replace(Package package, string aspect, string index)
        {
            var objectType = package.Objects[0].ObjectTypes[0];
            objectType.RemoveAspect(aspect, objectType.TypeNamespace, index);
            return objectType.AddPacket(aspect, objectType.TypeNamespace, index);
        }
    }
}

namespace Connectivity.Content.SchemaObjects.Categories
{
    public class LocalString
    {
        [XmlAttribute] public string lang;
        [XmlText] public string Value;
    }

    public class AttributeType
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Value;
    }

    public class CategoryParameterType
    {
        [XmlAttribute] public string InternalName;
        [XmlElement("DisplayName")] public LocalString[] DisplayName;
        [XmlElement("Attribute")] public AttributeType[] Attributes;
        [XmlElement("CategoryParameter")] public CategoryParameterType[] CategoryParameter;
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr;
    }

    [XmlRoot("Category")]
    public class CategoryType
    {
        [XmlAttribute] public string InternalName;
        [XmlAttribute] public bool IsDomain;
        [XmlAttribute] public bool SpecialAuthoring;
        [XmlIgnore] public bool SpecialAuthoringSpecified;
        [XmlElement("DisplayName")] public LocalString[] DisplayName;
        [XmlElement("Attribute")] public AttributeType[] Attributes;
        [XmlElement("CategoryParameter")] public CategoryParameterType[] CategoryParameter;
        [XmlElement("Category")] public CategoryType[] Category;
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr;
    }
}
