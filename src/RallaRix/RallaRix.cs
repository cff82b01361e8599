/*
 * Main window of the tool. The constructor builds the car API object, a log helper, a stopwatch
 * and a parameter cache, then fills and selects the ECU list and applies the layout. A session
 * listens to each protocol response parameter and to connection and exchange events, and releasing
 * it undoes each of those hooks. Exchange results are handed to the form's thread through
 * Control.Invoke, and the remaining methods are thin wrappers over the car API interfaces.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using CarAPILib;
using CarExchangeStorageLib;
using ECUConfiguratorLib;
using ServiceAPILib;

namespace RallaRix
{
    public partial class RallaRix : Form
    {
        private Stopwatch stopwatch;
        private ICarAPI carApi;
        private IConnectionControl connectionControl;
        private object sequenceExecutor;
        private ECUHelper ecuHelper;
        private List<IExchangeStorage> exchangeStorages;
        private int currentIndex;
        private bool isBusy;
        /// <summary>
        /// Keyed by each parameter's index in the protocol's list. PrepareSession fills it and
        /// ReleaseSession empties it.
        /// </summary>
        private Dictionary<int, CacheEntry> entryCache;
        private CoLogHelperClass logHelper;

        /// <summary>
        /// PopulateEcuList has to run before SelectSavedDevice, because the saved choice can only
        /// be selected among items already in the combo box.
        /// </summary>
        public RallaRix()
        {
            InitializeComponent();
            carApi = new CoCarAPIClass();
            logHelper = new CoLogHelperClass();
            stopwatch = new Stopwatch();
            entryCache = new Dictionary<int, CacheEntry>();
            PopulateEcuList();
            SelectSavedDevice();
            ApplyLayout(false);
        }

        private sealed partial class ExchangeAction
        {
            /// <summary>
            /// The form the action works on, plus the exchange result it carries to the UI thread.
            /// </summary>
            public RallaRix owner;
            public bool Succeeded;
        }

        private string LookupString(int id)
        {
            return StringTable.StringTable.Resolve(id);
        }

        private void ShowMessage(string message)
        {
            MessageBox.Show(message);
        }

        private void RefreshParameters()
        {
            // Skips the work while the parameter browser is hidden.
            if (browser.Visible)
            {
                ShowParameters();
            }
        }

        // Listens to the protocol's response parameters, the connection's states and the exchange's progress and end.
        private void PrepareSession()
        {
            // connectionControl must be assigned before this call, since the subscriptions below
            // dereference it.
            IParametersList parameters = ((IProtocol)carApi.protocolManager.Protocol).Parameters.ParametersList;
            for (uint i = 0; i < parameters.count; i++)
            {
                CacheEntry entry = new CacheEntry();
                entry.Parameter = (CoResponseParameter)parameters.get_Items(i);
                // The listener is registered under the name resolved from id 22462. ReleaseSession
                // removes it by that same name, so both must resolve the same id.
                entry.Parameter.AddListener(LookupString(22462), OnParameterValueChanged);
                entryCache[(int)i] = entry;
            }
            // C# events keep duplicate handlers, so calling this twice without ReleaseSession in
            // between would run every handler twice per event.
            connectionControl.StateChanged += OnConnectionStateChanged;
            IExchange exchange = (IExchange)connectionControl.Exchange;
            exchange.Progress += OnExchangeProgress;
            // Handlers run in subscription order, so ResetProgressOnFailure sees each finished
            // exchange before OnExchangeFinished does.
            exchange.Finished += ResetProgressOnFailure;
            exchange.Finished += OnExchangeFinished;
        }

        private void ReleaseSession()
        {
            foreach (CacheEntry entry in entryCache.Values)
            {
                entry.Parameter.RemoveListener(LookupString(22462));
            }
            // Clearing after the loop drops the cached entries, so the next PrepareSession refills
            // indexes from 0 with new ones.
            entryCache.Clear();
            connectionControl.StateChanged -= OnConnectionStateChanged;
            IExchange exchange = (IExchange)connectionControl.Exchange;
            exchange.Progress -= OnExchangeProgress;
            exchange.Finished -= ResetProgressOnFailure;
            exchange.Finished -= OnExchangeFinished;
        }

        private void OnConnectionStateChanged(CarAPILib.ConnectionState state, double progress)
        {
            ShowConnectionState((ConnectionState)state, progress);
        }

        private void OnExchangeFinished(IExchangeStorage storage, object key, bool result)
        {
            ExchangeAction action = new ExchangeAction();
            action.owner = this;
            action.Succeeded = result;
            // Control.Invoke runs action.Invoke on the thread that owns the form and blocks the
            // caller until it returns.
            Invoke(new MethodInvoker(action.Invoke));
        }

        // Sets the ECU list and the Connect button to what the adapter's connection is now.
        private void UpdateControls()
        {
            bool connected = carApi.IsConnected;
            // Disabling the list while connected keeps the selected ECU fixed until disconnection.
            deviceComboBox.Enabled = !connected;
            connectButton.Text = LookupString(connected ? 22670 : 22820);
            // An empty selection falls back to the saved device.
            if (deviceComboBox.SelectedItem == null)
            {
                SelectSavedDevice();
            }
        }

        private uint GetPacketCount(IExchangeStorage storage)
        {
            return storage.count;
        }

        private object GetPacket(IExchangeStorage storage, uint index)
        {
            return storage.get_Items(index);
        }

        private Packet_PacketType GetPacketType(IExchangeData data)
        {
            return data.PacketType;
        }

        private object ResolveScriptableData(IScriptableExchangeData data)
        {
            return data.exchangeData;
        }

        private ProtocolType GetProtocol(IConnectionControl control)
        {
            return control.Protocol;
        }

        private object GetLastErrorText(ICarAPI api)
        {
            return api.LastErrorText;
        }

        private object GetTransport(IConnectionControl control)
        {
            // The cast throws InvalidCastException when the control does not implement IISO15765.
            return ((IISO15765)control).ISOTP;
        }

        private byte GetKwpSourceAddress(IKWP2000 kwp)
        {
            return kwp.SourceAddress;
        }

        private byte GetKwpTargetAddress(IKWP2000 kwp)
        {
            return kwp.TargetAddress;
        }

        private uint GetIsoRequestId(IISO15765 iso)
        {
            return iso.RequestId;
        }

        private uint GetIsoResponseId(IISO15765 iso)
        {
            return iso.ResponseId;
        }

        private bool RunKwp2000Exchange(IKWP2000Exchange exchange, IExchangeStorage storage, string key, bool broadcastRequest, byte sourceAddress, byte targetAddress)
        {
            return exchange.StartKWP2000Exchange(storage, key, broadcastRequest, sourceAddress, targetAddress);
        }

        private bool RunIsoTpExchange(IISOTP exchange, IExchangeStorage storage, string key, bool broadcastRequest, uint requestId, uint responseId)
        {
            return exchange.StartISOTPExchange(storage, key, broadcastRequest, requestId, responseId);
        }

        private bool RunScriptExchange(IScriptExchange exchange, IExchangeStorage storage, string key, bool broadcastRequest)
        {
            return exchange.StartScriptExchange(storage, key, broadcastRequest);
        }
    }
}
