/*
 * Drives a sequence of stored data exchanges with a connected unit and mirrors connection state,
 * parameter values and exchange progress on the form. Callbacks may arrive off the UI thread, so
 * each one hands its UI work to Invoke, which runs it on the form's thread and waits. When the
 * connection reports Connected at exactly 100 progress, ProcessExchanges starts the storage at
 * currentIndex. It picks the transport from the first packet's type, or from the connection's
 * protocol when there is no usable packet. The shared fields exchangeStorages, currentIndex and
 * isBusy carry the run state, and the progress handlers only react to the key passed when a run
 * starts.
 */
namespace RallaRix;

using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CarAPILib;
using CarAPIUtilities;
using CarExchangeStorageLib;
using ECUConfiguratorLib;
using ScriptAPILib;
using System.Linq;

public partial class RallaRix : Form
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnParameterValueChanged(int key, object value, double progress)
    {
        // Entries are compared with object ==, and an unchanged value returns early without a
        // refresh; the key must already be in entryCache.
        if (entryCache[key].Value == value)
        {
            return;
        }
        // The entry is read, changed and stored back under the same key, so the cache holds the
        // new value before the refresh runs.
        CacheEntry entry = entryCache[key];
        entry.Value = value;
        entryCache[key] = entry;
        Invoke(new MethodInvoker(RefreshParameters));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowConnectionState(ConnectionState state, double progress)
    {
        Invoke(new MethodInvoker(delegate
        {
            UpdateConnectionView(state, progress);
        }));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateConnectionView(ConnectionState state, double progress)
    {
        switch (state)
        {
            case ConnectionState.Disconnected:
                statusLabel.Text = LookupString(22620);
                ClearParameters();
                break;
            case ConnectionState.Connected:
                statusLabel.Text = LookupString(22646);
                connectButton.Text = StringTable.StringTable.Resolve(22670);
                deviceComboBox.Enabled = false;
                // A refusal from ecuHelper waits for disconnect, shows any non-empty message and
                // returns early, so the progress bar keeps its old value.
                if (ecuHelper != null && !ecuHelper.OnECUConnected(out var message))
                {
                    WaitForDisconnect();
                    if (!string.IsNullOrEmpty(message))
                    {
                        ShowMessage(message);
                    }
                    return;
                }
                // Exchanges start only when progress equals exactly 100; any other value on
                // Connected just updates the view.
                if (100d == progress)
                {
                    ProcessExchanges();
                }
                break;
            case ConnectionState.Connecting:
                statusLabel.Text = LookupString(22692);
                break;
            case ConnectionState.Initializing:
                statusLabel.Text = StringTable.StringTable.Resolve(22712);
                break;
            case ConnectionState.Identifying:
                statusLabel.Text = LookupString(22740);
                break;
            case ConnectionState.Disconnecting:
                statusLabel.Text = LookupString(22764);
                break;
            case ConnectionState.Idle:
                statusLabel.Text = LookupString(22798);
                connectButton.Text = LookupString(22820);
                deviceComboBox.Enabled = true;
                break;
        }
        // The cast truncates, so 99.7 shows as 99; ProgressBar.Value throws if the result falls
        // outside the bar's range.
        progressBar.Value = (int)progress;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessExchanges()
    {
        // isBusy blocks a second start while a run is active, and a null or empty list means
        // nothing is queued.
        if (exchangeStorages == null || exchangeStorages.Count == 0 || isBusy)
        {
            return;
        }
        // A storage with no packets returns without starting a run and without changing isBusy.
        if (GetPacketCount(exchangeStorages[currentIndex]) <= 0u)
        {
            return;
        }
        // The stopwatch restarts only for the first storage, so it times the whole sequence rather
        // than each storage.
        if (currentIndex == 0)
        {
            stopwatch.Reset();
            stopwatch.Start();
        }
        elapsedTimer.Enabled = true;

        // Only packet 0 decides the transport; a scriptable packet is resolved first and may come
        // back null.
        CarExchangeStorageLib.IExchangeData data = (CarExchangeStorageLib.IExchangeData)GetPacket(exchangeStorages[currentIndex], 0u);
        if (GetPacketType(data) == CarExchangeStorageLib.Packet_PacketType.Scriptable)
        {
            data = (CarExchangeStorageLib.IExchangeData)ResolveScriptableData(data as CarExchangeStorageLib.IScriptableExchangeData);
        }
        bool started = false;
        // A null packet falls back to the connection's protocol, while a packet of any other type
        // leaves started false and ends in the error path.
        if (data != null)
        {
            CarExchangeStorageLib.Packet_PacketType packetType = GetPacketType(data);
            if (packetType == CarExchangeStorageLib.Packet_PacketType.KWP2000)
            {
                started = TryRunKwp2000Exchange();
            }
            else if (packetType == CarExchangeStorageLib.Packet_PacketType.ISO15765)
            {
                started = TryRunIsoTpExchange();
            }
        }
        else
        {
            switch (GetProtocol(connectionControl))
            {
                case CarAPILib.ProtocolType.KWP2000:
                    started = TryRunKwp2000Exchange();
                    break;
                case CarAPILib.ProtocolType.ISO15765:
                    started = TryRunIsoTpExchange();
                    break;
                case CarAPILib.ProtocolType.Script:
                    started = TryRunScriptExchange();
                    break;
            }
        }

        if (!started)
        {
            // The error detail is appended only when the text is non-empty, and the position is
            // shown 1-based, for example 2 of 5.
            string error = (string)GetLastErrorText(carApi);
            ShowMessage(string.Concat(LookupString(22844), currentIndex + 1, LookupString(22902), exchangeStorages.Count,
                "" == error ? "" : string.Concat(StringTable.StringTable.Resolve(22914), error)));
            // Clearing exchangeStorages stops the sequence, because the next call returns at the
            // first guard.
            exchangeStorages = null;
            isBusy = false;
            return;
        }

        // With currentIndex 0 and three storages, the label reads 1, the separator string, then 3.
        countLabel.Text = string.Concat(currentIndex + 1, StringTable.StringTable.Resolve(22924), exchangeStorages.Count);
        isBusy = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryRunKwp2000Exchange()
    {
        IKWP2000Exchange kwpExchange = (IKWP2000Exchange)connectionControl!.Exchange;
        IKWP2000 kwp = (IKWP2000)connectionControl;
        // The looked-up key passed here is the one the progress handlers compare against, so only
        // runs started by this form update the display.
        return RunKwp2000Exchange(kwpExchange, exchangeStorages![currentIndex], LookupString(22930), broadcastRequest: false, GetKwpSourceAddress(kwp), GetKwpTargetAddress(kwp));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryRunIsoTpExchange()
    {
        IISO15765 iso = (IISO15765)connectionControl;
        IISOTP isoTp = (IISOTP)GetTransport(connectionControl);
        return RunIsoTpExchange(isoTp, exchangeStorages![currentIndex], LookupString(22930), broadcastRequest: false, GetIsoRequestId(iso), GetIsoResponseId(iso));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryRunScriptExchange()
    {
        IScriptExchange scriptExchange = (IScriptExchange)connectionControl!.Exchange;
        _ = (CarAPILib.IScript)connectionControl;
        return RunScriptExchange(scriptExchange, exchangeStorages![currentIndex], LookupString(22930), broadcastRequest: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnExchangeProgress(CarExchangeStorageLib.IExchangeStorage storage, object key, uint done, uint total)
    {
        // Progress from exchanges started with any other key is ignored.
        if (LookupString(22930) == (string)key)
        {
            Invoke(new MethodInvoker(delegate
            {
                UpdateProgress(done, total);
            }));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetProgressOnFailure(CarExchangeStorageLib.IExchangeStorage storage, object key, bool result)
    {
        if (LookupString(22930) == (string)key)
        {
            Invoke(new MethodInvoker(delegate
            {
                // A failed run moves the bar to full through UpdateProgress(1, 1), which gives 100
                // percent.
                if (!result)
                {
                    UpdateProgress(1u, 1u);
                }
            }));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateProgress(uint done, uint total)
    {
        // Widening to ulong keeps done*100 from overflowing, and a zero total gives 0; for done 3
        // and total 8, 300/8 truncates to 37.
        int percent = total == 0u ? 0 : (int)((ulong)done * 100uL / total);
        progressBar.Value = percent;
        statusLabel.Text = string.Concat(percent, LookupString(22944), done, LookupString(22924), total, LookupString(22528));
    }
}
