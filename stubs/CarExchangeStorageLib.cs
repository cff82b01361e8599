// Stand-in for the maker's COM library CarExchangeStorageLib (exchange storage), which is not
// available here. A working replacement: storages keep their items in order, packets keep their
// SID, data and addresses, script events are kept by name, and the whole storage can be read
// back as XML. Only the members that RallaRix calls are present.
using System;
using System.Collections.Generic;
using System.Xml;

namespace CarExchangeStorageLib
{
    public enum Packet_PacketType { Scriptable, KWP2000, ISO15765 }

    public enum KWP2000Packet_PacketType { Physical, KWP2000Packet_TP20 }

    public enum ISOTPPacket_PacketType { Diagnostic_Physical }

    public enum ISOTPPacket_TargetAddressType { Diagnstic_Physical }

    public interface IXMLDOMNode : MSXML2.IXMLDOMNode
    {
    }

    public interface IPacket
    {
        Packet_PacketType PacketType { get; }
    }

    public interface IKWP2000Packet : IPacket
    {
        KWP2000Packet_PacketType KWP2000Type { get; set; }
        byte SID { get; set; }
        object data { get; set; }
        bool UseAdditionalLength { get; set; }
        object IsEqualOption_DataVerificationMask { get; set; }
        object CreateEmptyPositiveResponse();
    }

    public interface CoKWP2000Packet : IKWP2000Packet
    {
    }

    public interface IISOTPPacket : IPacket
    {
        ISOTPPacket_PacketType ISOTPPacketType { get; set; }
        ISOTPPacket_TargetAddressType TargetAddressType { get; set; }
        ushort TargetAddress { get; set; }
        ushort SourceAddress { get; set; }
        byte SID { get; set; }
        object data { get; set; }
        object IsEqualOption_DataVerificationMask { get; set; }
        CoISOTPPacket CreateEmptyPositiveResponse();
    }

    public interface CoISOTPPacket : IISOTPPacket
    {
    }

    public interface IExchangeData
    {
        Packet_PacketType PacketType { get; }
    }

    public interface IGeneralExchangeData : IExchangeData
    {
        IPacket Request { get; set; }
        IPacket Response { get; set; }
    }

    public interface CoExchangeData : IGeneralExchangeData
    {
    }

    public interface IScriptableExchangeData : IExchangeData
    {
        IExchangeData exchangeData { get; set; }
        void SetScriptEventByName(string eventName, string script);
    }

    public interface CoScriptableExchangeData : IScriptableExchangeData
    {
    }

    public interface IExchangeStorage
    {
        uint count { get; }
        void AddItem(IExchangeData item);
        object get_Items(uint index);
        void SetScriptEventByName(string eventName, string script);
        object GetTypeXmlDomNode();
    }

    public abstract class PacketBase : IPacket
    {
        public abstract Packet_PacketType PacketType { get; }
        public byte SID { get; set; }
        public object data { get; set; }
        public object IsEqualOption_DataVerificationMask { get; set; }

        internal byte[] Bytes => data as byte[] ?? new byte[0];

        internal virtual void WriteXml(XmlElement element)
        {
            element.SetAttribute("Type", PacketType.ToString());
            element.SetAttribute("SID", SID.ToString("X2"));
            element.SetAttribute("Data", BitConverter.ToString(Bytes).Replace("-", ""));
            if (IsEqualOption_DataVerificationMask is byte[] mask)
            {
                element.SetAttribute("Mask", BitConverter.ToString(mask).Replace("-", ""));
            }
        }
    }

    public class CoKWP2000PacketClass : PacketBase, CoKWP2000Packet
    {
        public override Packet_PacketType PacketType => Packet_PacketType.KWP2000;
        public KWP2000Packet_PacketType KWP2000Type { get; set; }
        public bool UseAdditionalLength { get; set; }

        public object CreateEmptyPositiveResponse()
        {
            return new CoKWP2000PacketClass { KWP2000Type = KWP2000Type, UseAdditionalLength = UseAdditionalLength, SID = (byte)(SID + 0x40) };
        }

        internal override void WriteXml(XmlElement element)
        {
            base.WriteXml(element);
            element.SetAttribute("KWP2000Type", KWP2000Type.ToString());
            if (UseAdditionalLength)
            {
                element.SetAttribute("UseAdditionalLength", "true");
            }
        }
    }

    public class CoISOTPPacketClass : PacketBase, CoISOTPPacket
    {
        public override Packet_PacketType PacketType => Packet_PacketType.ISO15765;
        public ISOTPPacket_PacketType ISOTPPacketType { get; set; }
        public ISOTPPacket_TargetAddressType TargetAddressType { get; set; }
        public ushort TargetAddress { get; set; }
        public ushort SourceAddress { get; set; }

        public CoISOTPPacket CreateEmptyPositiveResponse()
        {
            return new CoISOTPPacketClass { ISOTPPacketType = ISOTPPacketType, TargetAddressType = TargetAddressType, TargetAddress = SourceAddress, SourceAddress = TargetAddress, SID = (byte)(SID + 0x40) };
        }

        internal override void WriteXml(XmlElement element)
        {
            base.WriteXml(element);
            element.SetAttribute("TargetAddress", TargetAddress.ToString("X"));
            element.SetAttribute("SourceAddress", SourceAddress.ToString("X"));
        }
    }

    public class CoExchangeDataClass : CoExchangeData
    {
        public IPacket Request { get; set; }
        public IPacket Response { get; set; }
        public Packet_PacketType PacketType => (Request ?? Response)?.PacketType ?? Packet_PacketType.Scriptable;
    }

    public class CoScriptableExchangeDataClass : CoScriptableExchangeData
    {
        internal readonly Dictionary<string, string> Events = new Dictionary<string, string>();

        public IExchangeData exchangeData { get; set; }
        public Packet_PacketType PacketType => Packet_PacketType.Scriptable;

        public void SetScriptEventByName(string eventName, string script)
        {
            Events[eventName] = script;
        }
    }

    public class CoExchangeStorageClass : IExchangeStorage
    {
        private readonly List<IExchangeData> items = new List<IExchangeData>();
        private readonly Dictionary<string, string> events = new Dictionary<string, string>();

        public uint count => (uint)items.Count;

        public void AddItem(IExchangeData item)
        {
            items.Add(item ?? throw new ArgumentNullException(nameof(item)));
        }

        public object get_Items(uint index)
        {
            return items[(int)index];
        }

        public void SetScriptEventByName(string eventName, string script)
        {
            events[eventName] = script;
        }

        public object GetTypeXmlDomNode()
        {
            XmlDocument document = new XmlDocument();
            XmlElement storage = document.CreateElement("ExchangeStorage");
            document.AppendChild(storage);
            AppendEvents(storage, events);
            foreach (IExchangeData item in items)
            {
                storage.AppendChild(CreateItemElement(document, item));
            }
            return new StorageXmlNode(storage);
        }

        private static XmlElement CreateItemElement(XmlDocument document, IExchangeData item)
        {
            XmlElement element = document.CreateElement("Item");
            if (item is CoScriptableExchangeDataClass scriptable)
            {
                element.SetAttribute("Scriptable", "true");
                AppendEvents(element, scriptable.Events);
                item = scriptable.exchangeData;
            }
            if (item is IGeneralExchangeData general)
            {
                AppendPacket(element, "Request", general.Request);
                AppendPacket(element, "Response", general.Response);
            }
            return element;
        }

        private static void AppendPacket(XmlElement parent, string name, IPacket packet)
        {
            if (packet is PacketBase packetBase)
            {
                XmlElement element = parent.OwnerDocument.CreateElement(name);
                packetBase.WriteXml(element);
                parent.AppendChild(element);
            }
        }

        private static void AppendEvents(XmlElement parent, Dictionary<string, string> scriptEvents)
        {
            foreach (KeyValuePair<string, string> scriptEvent in scriptEvents)
            {
                XmlElement element = parent.OwnerDocument.CreateElement("ScriptEvent");
                element.SetAttribute("Name", scriptEvent.Key);
                element.InnerText = scriptEvent.Value;
                parent.AppendChild(element);
            }
        }

        private sealed class StorageXmlNode : MSXML2.DOMNode, IXMLDOMNode
        {
            public StorageXmlNode(XmlNode node) : base(node)
            {
            }
        }
    }
}
