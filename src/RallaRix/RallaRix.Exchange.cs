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
    private void UpdateCacheEntry(int key, object owner, double progress)
    {
        if (entryCache[key].Owner == owner)
        {
            return;
        }
        CacheEntry entry = entryCache[key];
        entry.Owner = owner;
        entryCache[key] = entry;
        Invoke(new MethodInvoker(RefreshCacheView));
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
                statusLabel.Text = (string)LookupString(22620);
                ClearParameters();
                break;
            case ConnectionState.Connected:
                statusLabel.Text = (string)LookupString(22646);
                connectButton.Text = StringTable.StringTable.Resolve(22670);
                deviceComboBox.Enabled = false;
                if (ecuHelper != null && !ecuHelper.OnECUConnected(out var message))
                {
                    WaitForDisconnect();
                    if (!string.IsNullOrEmpty(message))
                    {
                        ShowMessage(message);
                    }
                    return;
                }
                if (100d == progress)
                {
                    ProcessExchanges();
                }
                break;
            case ConnectionState.Connecting:
                statusLabel.Text = (string)LookupString(22692);
                break;
            case ConnectionState.Initializing:
                statusLabel.Text = StringTable.StringTable.Resolve(22712);
                break;
            case ConnectionState.Identifying:
                statusLabel.Text = (string)LookupString(22740);
                break;
            case ConnectionState.Disconnecting:
                statusLabel.Text = (string)LookupString(22764);
                break;
            case ConnectionState.Idle:
                statusLabel.Text = (string)LookupString(22798);
                connectButton.Text = (string)LookupString(22820);
                deviceComboBox.Enabled = true;
                break;
        }
        progressBar.Value = (int)progress;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessExchanges()
    {
        if (exchangeStorages == null || exchangeStorages.Count == 0 || isBusy)
        {
            return;
        }
        if (GetPacketCount(exchangeStorages[currentIndex]) <= 0u)
        {
            return;
        }
        if (currentIndex == 0)
        {
            stopwatch.Reset();
            stopwatch.Start();
        }
        pollTimer.Enabled = true;

        CarExchangeStorageLib.IExchangeData data = (CarExchangeStorageLib.IExchangeData)GetPacket(exchangeStorages[currentIndex], 0u);
        if (GetPacketType(data) == CarExchangeStorageLib.Packet_PacketType.Scriptable)
        {
            data = (CarExchangeStorageLib.IExchangeData)ResolveScriptableData((object)data as CarExchangeStorageLib.IScriptableExchangeData);
        }
        bool started = false;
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
            string error = (string)GetLastErrorText(carApi);
            object[] parts = new object[5];
            parts[0] = LookupString(22844);
            parts[1] = currentIndex + 1;
            parts[2] = LookupString(22902);
            parts[3] = exchangeStorages.Count;
            parts[4] = "" == error ? "" : string.Concat(StringTable.StringTable.Resolve(22914), error);
            ShowMessage(string.Concat(parts));
            exchangeStorages = null;
            isBusy = false;
            return;
        }

        countLabel.Text = string.Concat((object)(currentIndex + 1), StringTable.StringTable.Resolve(22924), (object)exchangeStorages.Count);
        isBusy = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryRunKwp2000Exchange()
    {
        IKWP2000Exchange iKWP2000Exchange = (IKWP2000Exchange)connectionControl!.Exchange;
        IKWP2000 iKWP = (IKWP2000)connectionControl;
        return RunKwp2000Exchange(iKWP2000Exchange, (CarExchangeStorageLib.IExchangeStorage)exchangeStorages![currentIndex], LookupString(22930), broadcastRequest: false, GetKwpSourceAddress(iKWP), GetKwpTargetAddress(iKWP));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryRunIsoTpExchange()
    {
        IISO15765 iSO = (IISO15765)connectionControl;
        IISOTP iSOTP = (IISOTP)GetTransport(connectionControl);
        return RunIsoTpExchange(iSOTP, (CarExchangeStorageLib.IExchangeStorage)exchangeStorages![currentIndex], LookupString(22930), broadcastRequest: false, GetIsoRequestId(iSO), GetIsoResponseId(iSO));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryRunScriptExchange()
    {
        IScriptExchange scriptExchange = (IScriptExchange)connectionControl!.Exchange;
        _ = (CarAPILib.IScript)connectionControl;
        return RunScriptExchange(scriptExchange, (CarExchangeStorageLib.IExchangeStorage)exchangeStorages![currentIndex], LookupString(22930), broadcastRequest: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void QueueReadRequest(CarExchangeStorageLib.IExchangeStorage storage, object key, uint startAddress, uint byteCount)
    {
        if ((string)LookupString(22930) == (string)key)
        {
            Invoke(new MethodInvoker(delegate
            {
                UpdateProgress(startAddress, byteCount);
            }));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleExchangeResult(CarExchangeStorageLib.IExchangeStorage storage, object key, bool result)
    {
        if ((string)LookupString(22930) == (string)key)
        {
            Invoke(new MethodInvoker(delegate
            {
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
        int num = total == 0u ? 0 : (int)((ulong)done * 100uL / total);
        progressBar.Value = num;
        statusLabel.Text = string.Concat(num, LookupString(22944), done, LookupString(22924), total, LookupString(22528));
    }
}
