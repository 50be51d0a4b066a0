/*
 * Maps an XML description of a GATT server onto objects through XmlSerializer attributes: the
 * server holds a list of services, and each service holds its characteristics. The server's
 * lookups go through Services in list order and pass each query to the matching lookup on each
 * service, returning the first hit or null. Every lookup enumerates its list, so Services and
 * Characteristics must be non-null before any lookup runs. A description element keeps its raw
 * inner markup as a string, and a characteristic's AssemblyName falls back to its ref-name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace BLE.GATT
{
    /// <summary>
    /// XML shape: a &lt;server&gt; root with &lt;service&gt; elements, each holding
    /// &lt;characteristic&gt; elements.
    /// </summary>
    [XmlRoot(Namespace = "", ElementName = "server")]
    public class GATTServerDescription
    {
        [XmlElement(ElementName = "name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "service")]
        public List<GATTServiceDescription> Services { get; set; }

        /// <summary>
        /// Uses string ==, which is ordinal and case-sensitive, so "Battery" does not match
        /// "battery". When two services share a name, the earlier one in the list wins.
        /// </summary>
        public GATTServiceDescription LookupServiceByName(string name)
        {
            foreach (GATTServiceDescription sv in Services)
            {
                if (sv.Name == name)
                    return sv;
            }
            return null;
        }

        /// <summary>
        /// The first service in list order that holds the ref-name decides the result, so a
        /// ref-name used in two services resolves to the earlier one.
        /// </summary>
        public GATTCharacteristic LookupCharacteristicsByRefName(string refName)
        {
            foreach (GATTServiceDescription sv in Services)
            {
                var o = sv.LookupCharacteristicsByRefName(refName);
                if (o != null)
                    return o;
            }
            return null;
        }

        /// <summary>
        /// Each service's lookup parses its uuid strings while it searches. A malformed uuid in an
        /// earlier service therefore throws before later services are searched.
        /// </summary>
        public GATTCharacteristic LookupCharacteristicsByUUID(Guid uuid)
        {
            foreach (GATTServiceDescription sv in Services)
            {
                var o = sv.LookupCharacteristicsByUUID(uuid);
                if (o != null)
                    return o;
            }
            return null;
        }

        /// <summary>
        /// Handle is an int that stays 0 when the handle element is missing, so a lookup for handle
        /// 0 can match such a characteristic.
        /// </summary>
        public GATTCharacteristic LookupCharacteristicsByHandle(int handle)
        {
            foreach (GATTServiceDescription sv in Services)
            {
                var o = sv.LookupCharacteristicsByHandle(handle);
                if (o != null)
                    return o;
            }
            return null;
        }
    }

    public class GattHTMLDescription : IXmlSerializable
    {
        public string HTML { get; set; }

        /// <summary>
        /// ReadInnerXml returns the child markup as a string and moves the reader past the element,
        /// which lets the serializer go on to the next sibling. For example,
        /// &lt;description&gt;&lt;p&gt;x&lt;/p&gt;&lt;/description&gt; yields
        /// "&lt;p&gt;x&lt;/p&gt;".
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            HTML = reader.ReadInnerXml();
        }

        public void WriteXml(XmlWriter writer)
        {
            
        }

        /// <summary>
        /// Null is the usual return here for IXmlSerializable, which means no schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }
    }

    public class GATTServiceDescription
    {
        [XmlElement(ElementName = "name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "uuid")]
        public string UUID { get; set; }
        [XmlElement(ElementName = "description")]
        public GattHTMLDescription Description { get; set; }
        [XmlElement(ElementName = "characteristic")]
        public List<GATTCharacteristic> Characteristics { get; set; }

        /// <summary>
        /// Calls Equals on refName itself, so the characteristic's RefName may be null without
        /// throwing.
        /// </summary>
        public GATTCharacteristic LookupCharacteristicsByRefName(string refName)
        {
            foreach (GATTCharacteristic ch in Characteristics)
            {
                // Throws when refName is null.
                if (refName.Equals(ch.RefName))
                    return ch;
            }
            return null;
        }

        public GATTCharacteristic LookupCharacteristicsByUUID(Guid uuid)
        {
            foreach (GATTCharacteristic ch in Characteristics)
            {
                // Parses on every comparison, and a characteristic with a missing or malformed
                // uuid throws here.
                if (uuid.Equals(new Guid(ch.UUID)))
                    return ch;
            }
            return null;
        }

        public GATTCharacteristic LookupCharacteristicsByHandle(int handle)
        {
            // Returns the first characteristic in list order whose Handle equals the argument.
            foreach (GATTCharacteristic ch in Characteristics)
            {
                if (handle == ch.Handle)
                    return ch;
            }
            return null;
        }

    }

    public class GATTCharacteristic
    {
        /// <summary>
        /// Holds an explicit assembly name, and null means "use RefName".
        /// </summary>
        private string assemblyName;

        public GATTServiceDescription Service { get; set; }
        [XmlElement(ElementName = "name")]
        public string Name { get; set; }
        /// <summary>
        /// RefName is a public field rather than a property, and XmlSerializer reads it all the
        /// same. It is the key for the ref-name lookups and the default for AssemblyName.
        /// </summary>
        [XmlElement(ElementName = "ref-name")]
        public string RefName;
        [XmlElement(ElementName = "uuid")]
        public string UUID { get; set; }
        [XmlElement(ElementName = "handle")]
        public int Handle { get; set; }
        [XmlElement(ElementName = "read")]
        public bool Readable { get; set; }
        [XmlElement(ElementName = "write")]
        public bool Writable { get; set; }
        [XmlElement(ElementName = "notify")]
        public bool Notifying { get; set; }
        [XmlElement(ElementName = "private")]
        public bool Private { get; set; }
        [XmlElement(ElementName = "type")]
        public string DataType { get; set; }
        [XmlElement(ElementName = "trusted")]
        public bool TrustedBondRequired { get; set; }
        [XmlElement(ElementName = "auto")]
        public bool AutoUpdated { get; set; } 
		[XmlElement(ElementName = "size")]
		public int Size { get; set; }
        [XmlElement(ElementName = "safe-write")]
        public bool SafeWrite { get; set; }
        [XmlElement(ElementName = "p6-impl")]
        public string P6Impl;
        [XmlElement(ElementName = "p5-impl")]
        public string P5Impl;
        [XmlElement(ElementName = "p4-impl")]
        public string P4Impl;

        /// <summary>
        /// Defaults to RefName unless it is set explicitly.
        /// </summary>
        public string AssemblyName
        {
            get
            {
                // For example, with RefName "battery_level" and no assembly name set, this returns
                // "battery_level". Setting the property back to null restores that fallback.
                return assemblyName != null ? assemblyName : RefName;
            }
            set
            {
                this.assemblyName = value;
            }
        }
    }
}
