// Stand-in for the maker's COM library CarAPILib (the diagnostic adapter's API), which is not
// available here, nor is an adapter. A plain stand-in: the device opens and closes, the protocol
// manager loads a protocol settings text, the connection control raises its states as events and,
// while connected, a Connected/100 notice every half second, and an exchange runs a storage's
// items in order on a worker thread, raising progress and a finished event with the result.
// Nothing is sent to a car; an exchange fails when an item's packet is of another protocol than
// the exchange runs, or when the connection is gone.
using System;
using System.Threading;
using System.Xml.Linq;
using CarExchangeStorageLib;

namespace CarAPILib
{
    public enum DeviceType { dtDisco }

    public enum ConnectionState { csDisconnected, csConnected, csConnecting, csInitializing, csIdentifying, csDisconnecting, csIdle }

    public enum ProtocolType { KWP2000, ISO15765, Script }

    public delegate void ConnectionStateHandler(ConnectionState state, double progress);

    public delegate void ExchangeProgressHandler(IExchangeStorage storage, object key, uint done, uint total);

    public delegate void ExchangeFinishedHandler(IExchangeStorage storage, object key, bool result);

    public interface ICarAPI
    {
        IProtocolManager protocolManager { get; }
        bool IsConnected { get; }
        string LastErrorText { get; }
        bool OpenDevice(DeviceType deviceType, string adapter, string appData);
        bool IsDeviceOpen();
        void CloseDevice();
    }

    public interface IProtocolManager
    {
        object Protocol { get; }
        ICurrentProtocol CurrentProtocol { get; }
        bool LoadProtocol(string settings);
    }

    public interface ICurrentProtocol
    {
        object ConnectionControl { get; }
    }

    public interface IConnectionControl
    {
        event ConnectionStateHandler StateChanged;
        object Exchange { get; }
        ConnectionState State { get; }
        ProtocolType Protocol { get; }
        bool Connect();
        void Disconnect();
    }

    public interface IKWP2000
    {
        byte SourceAddress { get; }
        byte TargetAddress { get; }
    }

    public interface IISO15765
    {
        uint RequestId { get; }
        uint ResponseId { get; }
        object ISOTP { get; }
    }

    public interface IScript
    {
    }

    public interface IExchange
    {
        event ExchangeProgressHandler Progress;
        event ExchangeFinishedHandler Finished;
        object SequenceExecutor { get; }
    }

    public interface IKWP2000Exchange : IExchange
    {
        bool StartKWP2000Exchange(IExchangeStorage storage, object key, bool broadcastRequest, byte sourceAddress, byte targetAddress);
    }

    public interface IISOTP : IExchange
    {
        bool StartISOTPExchange(IExchangeStorage storage, object key, bool broadcastRequest, uint requestId, uint responseId);
    }

    public interface IScriptExchange : IExchange
    {
        bool StartScriptExchange(IExchangeStorage storage, object key, bool broadcastRequest);
    }

    public class CoCarAPIClass : ICarAPI, IProtocolManager, ICurrentProtocol
    {
        private bool deviceOpen;
        private ConnectionControl connectionControl;

        public IProtocolManager protocolManager => this;

        public object Protocol { get; private set; }

        public ICurrentProtocol CurrentProtocol => this;

        public object ConnectionControl => connectionControl;

        public bool IsConnected => connectionControl != null && connectionControl.State == ConnectionState.csConnected;

        public string LastErrorText { get; internal set; } = "";

        public bool OpenDevice(DeviceType deviceType, string adapter, string appData)
        {
            deviceOpen = !string.IsNullOrEmpty(adapter);
            LastErrorText = deviceOpen ? "" : "No adapter name";
            return deviceOpen;
        }

        public bool IsDeviceOpen()
        {
            return deviceOpen;
        }

        public void CloseDevice()
        {
            connectionControl?.Disconnect();
            deviceOpen = false;
        }

        public bool LoadProtocol(string settings)
        {
            if (!deviceOpen || string.IsNullOrEmpty(settings))
            {
                LastErrorText = "No device or no protocol settings";
                return false;
            }
            XElement root = XElement.Parse(settings);
            connectionControl?.Disconnect();
            Protocol = new ECUConfiguratorLib.CoProtocolClass(root);
            connectionControl = new ConnectionControl(this, root);
            return true;
        }
    }

    internal sealed class ConnectionControl : IConnectionControl, IKWP2000, IISO15765, IScript, IKWP2000Exchange, IISOTP, IScriptExchange
    {
        private readonly CoCarAPIClass api;
        private SynchronizationContext context;
        private Timer notices;
        private Thread worker;

        public ConnectionControl(CoCarAPIClass api, XElement settings)
        {
            this.api = api;
            Protocol = (ProtocolType)Enum.Parse(typeof(ProtocolType), (string)settings.Attribute("Type"));
            SourceAddress = Convert.ToByte((string)settings.Attribute("SourceAddress") ?? "0", 16);
            TargetAddress = Convert.ToByte((string)settings.Attribute("TargetAddress") ?? "0", 16);
            RequestId = Convert.ToUInt32((string)settings.Attribute("RequestId") ?? "0", 16);
            ResponseId = Convert.ToUInt32((string)settings.Attribute("ResponseId") ?? "0", 16);
        }

        public event ConnectionStateHandler StateChanged;

        public event ExchangeProgressHandler Progress;

        public event ExchangeFinishedHandler Finished;

        public ProtocolType Protocol { get; }

        public byte SourceAddress { get; }

        public byte TargetAddress { get; }

        public uint RequestId { get; }

        public uint ResponseId { get; }

        public object ISOTP => this;

        public object Exchange => this;

        public object SequenceExecutor => this;

        public ConnectionState State { get; private set; } = ConnectionState.csDisconnected;

        public bool Connect()
        {
            if (!api.IsDeviceOpen() || State != ConnectionState.csDisconnected)
            {
                api.LastErrorText = "The device is not open or the connection is in use";
                return false;
            }
            Raise(ConnectionState.csConnecting, 0);
            Raise(ConnectionState.csInitializing, 30);
            Raise(ConnectionState.csIdentifying, 60);
            State = ConnectionState.csConnected;
            context = SynchronizationContext.Current;
            notices = new Timer(OnNotice, null, 500, 500);
            StateChanged?.Invoke(State, 100);
            return State == ConnectionState.csConnected;
        }

        public void Disconnect()
        {
            if (State != ConnectionState.csConnected)
            {
                return;
            }
            notices.Dispose();
            Raise(ConnectionState.csDisconnecting, 0);
            State = ConnectionState.csDisconnected;
            StateChanged?.Invoke(State, 0);
            StateChanged?.Invoke(ConnectionState.csIdle, 0);
        }

        public bool StartKWP2000Exchange(IExchangeStorage storage, object key, bool broadcastRequest, byte sourceAddress, byte targetAddress)
        {
            return Start(storage, key, Packet_PacketType.KWP2000);
        }

        public bool StartISOTPExchange(IExchangeStorage storage, object key, bool broadcastRequest, uint requestId, uint responseId)
        {
            return Start(storage, key, Packet_PacketType.ISO15765);
        }

        public bool StartScriptExchange(IExchangeStorage storage, object key, bool broadcastRequest)
        {
            return Start(storage, key, Packet_PacketType.Scriptable);
        }

        private void Raise(ConnectionState state, double progress)
        {
            State = state;
            StateChanged?.Invoke(state, progress);
        }

        private void OnNotice(object unused)
        {
            SendOrPostCallback notice = delegate
            {
                if (State == ConnectionState.csConnected)
                {
                    StateChanged?.Invoke(ConnectionState.csConnected, 100);
                }
            };
            if (context == null)
            {
                notice(null);
            }
            else
            {
                context.Post(notice, null);
            }
        }

        private bool Start(IExchangeStorage storage, object key, Packet_PacketType packetType)
        {
            if (State != ConnectionState.csConnected || (worker != null && worker.IsAlive))
            {
                api.LastErrorText = "Not connected or an exchange is running";
                return false;
            }
            worker = new Thread(() => Run(storage, key, packetType)) { IsBackground = true };
            worker.Start();
            return true;
        }

        private void Run(IExchangeStorage storage, object key, Packet_PacketType packetType)
        {
            bool result = true;
            for (uint index = 0; index < storage.count && result; index++)
            {
                IExchangeData item = (IExchangeData)storage.get_Items(index);
                if (item is IScriptableExchangeData scriptable)
                {
                    item = scriptable.exchangeData;
                }
                if (State != ConnectionState.csConnected)
                {
                    api.LastErrorText = "The connection is lost";
                    result = false;
                }
                else if (item != null && item.PacketType != packetType)
                {
                    api.LastErrorText = string.Format("Item {0} is a {1} packet, which a {2} exchange cannot send", index + 1, item.PacketType, packetType);
                    result = false;
                }
                else
                {
                    Progress?.Invoke(storage, key, index + 1, storage.count);
                }
            }
            Finished?.Invoke(storage, key, result);
        }
    }
}
