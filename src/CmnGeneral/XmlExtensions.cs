/*
 * Serializes objects to and from XElements and files with XmlSerializer, caching one serializer
 * per type and root name in a static dictionary. Every public method gets its serializer through
 * GetXmlSerializer; a root name replaces the default root element, and the extra types are handed
 * to the serializer only when it is first built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace CmnGeneral
{
    public static class XmlExtensions
    {
        /// <summary>
        /// Cache key: root names are compared ordinally, and a null name equals only another null
        /// name.
        /// </summary>
        private struct SerializerParams
        {
            public Type ObjectType;
            public string Name;

            public override bool Equals(object obj)
            {
                var other = (SerializerParams)obj;
                return ObjectType.Equals(other.ObjectType) && ((Name == null && other.Name == null) || (Name != null && other.Name != null && Name.Equals(other.Name)));
            }

            public override int GetHashCode()
            {
                return ObjectType.GetHashCode() + (Name == null ? 0 : Name.GetHashCode());
            }
        };

        /// <summary>
        /// Shared by all threads and read or written only inside a lock on itself.
        /// </summary>
        private static Dictionary<SerializerParams, XmlSerializer> m_SerializerCache = new Dictionary<SerializerParams, XmlSerializer>();

        /// <summary>
        /// The writer is disposed before Root is read, so the serialized content has been written
        /// into the document.
        /// </summary>
        public static XElement ToXElement<T>(this T obj, string rootName = null, params Type[] extraTypes)
        {
            XDocument doc = new XDocument();
            XmlSerializer serializer = GetXmlSerializer(typeof(T), rootName, extraTypes);
            using (var writer = doc.CreateWriter())
                serializer.Serialize(writer, obj);
            return doc.Root;
        }

        /// <summary>
        /// Because the element's name becomes the root name, each distinct element name builds and
        /// caches its own serializer.
        /// </summary>
        public static T ToObject<T>(this XElement xElement, string rootName = null, params Type[] extraTypes)
        {
            // When no root name is given, the element's own name is used, with its namespace, so
            // deserializing works whatever the element is called.
            if (rootName == null)
                rootName = xElement.Name.ToString();
            T ret;
            XmlSerializer serializer = GetXmlSerializer(typeof(T), rootName, extraTypes);
            using (var reader = xElement.CreateReader())
                ret = (T)serializer.Deserialize(reader);
            return ret;
        }

        /// <summary>
        /// File.Create replaces any existing file at that path.
        /// </summary>
        public static void SaveAsXml<T>(this T obj, string filePath, string rootName = null, params Type[] extraTypes)
        {
            XmlSerializer serializer = GetXmlSerializer(typeof(T), rootName, extraTypes);
            using (var fs = File.Create(filePath))
            {
                serializer.Serialize(fs, obj);
            }
        }

        /// <summary>
        /// Not an extension method; it is called on the class with just a path.
        /// </summary>
        public static T LoadFromXml<T>(string filePath, string rootName = null, params Type[] extraTypes)
        {
            T ret;
            XmlSerializer serializer = GetXmlSerializer(typeof(T), rootName, extraTypes);
            using (var fs = File.OpenRead(filePath))
            {
                ret = (T)serializer.Deserialize(fs);
            }
            return ret;
        }

        /// <summary>
        /// The extra types are not part of the cache key. The first call for a given type and root
        /// name decides which extra types the cached serializer knows. A root name may carry its
        /// namespace in the expanded form "{namespace}name" that XName writes.
        /// </summary>
        private static XmlSerializer GetXmlSerializer(Type objectType, string rootName = null, params Type[] extraTypes)
        {
            XmlSerializer serializer;
            SerializerParams serializerParams;
            serializerParams.ObjectType = objectType;
            serializerParams.Name = rootName;
            // Building happens inside the lock too, so concurrent first calls for one key create
            // only one serializer.
            lock (m_SerializerCache)
            {
                if (!m_SerializerCache.TryGetValue(serializerParams, out serializer))
                {
                    // XName.Get reads the "{namespace}name" form; a plain name gets the empty
                    // namespace.
                    XName root = serializerParams.Name == null ? null : XName.Get(serializerParams.Name);
                    serializer = new XmlSerializer(
                        serializerParams.ObjectType,
                        null, // override
                        extraTypes,
                        root == null ? null : new XmlRootAttribute(root.LocalName) { Namespace = root.NamespaceName },
                        null); // defaultNamespace
                    m_SerializerCache[serializerParams] = serializer;
                }
            }
            return serializer;
        }
    }
}
