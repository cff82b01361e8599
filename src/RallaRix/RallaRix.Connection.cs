/*
 * Connects to and disconnects from an engine control unit through a diagnostic adapter, and shows
 * the values of cached parameters on the form. The connect button either tears down an open
 * session or, when no device is open, runs InitDevice. InitDevice first checks the adapter's
 * serial number, then picks a protocol helper for the chosen ECU type, opens the device through
 * carApi, and stores connectionControl and sequenceExecutor for later use. WaitForDisconnect
 * reverses those steps and clears those fields. ClearParameters and ShowParameters both work on
 * entryCache and write their result with SetElementValue.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DiscoAPILib;
using CarAPILib;
using System.Security.Cryptography;
using ECUConfiguratorLib;
using ServiceAPILib;

namespace RallaRix
{
    public partial class RallaRix : Form
    {
        private void ConnectButtonClick(object sender, EventArgs e)
        {
            try
            {
                elapsedLabel.Text = "";
                // Without a chosen ECU type there is nothing to connect to, so the handler only
                // shows a message.
                if (deviceComboBox.SelectedItem == null)
                {
                    MessageBox.Show(LookupString(22096));
                    return;
                }

                // The same button toggles the session: an open device is disconnected, and a
                // closed one is initialized. Any exception ends the handler without a message.
                if (carApi.IsDeviceOpen())
                {
                    WaitForDisconnect();
                }
                else
                {
                    InitDevice((ECUHelper.ECUType)((ComboBoxItem)deviceComboBox.SelectedItem).Value);
                }
            }
            catch (Exception)
            {
            }
        }

        // Инициализация устройства
        private bool InitDevice(ECUHelper.ECUType e)
        {
            DiscoAPILib.IDevice device = new CoDiscoAPIClass();
            string adapter = LookupString(21642);
            string reserveAdapter = StringTable.StringTable.Resolve(21656);
            string appData = LookupString(21670);

            // The primary adapter name is tried first and the reserve name only if that fails; the
            // same pair is tried again in the same order when carApi opens the device below.
            if (device.InitEx(ref adapter, ref appData, DiscoAPILib.DeviceOpenMode.dmOBD1, DiscoAPILib.DeviceUpdateMode.dmNoUpdate)
                || device.InitEx(ref reserveAdapter, ref appData, DiscoAPILib.DeviceOpenMode.dmOBD1, DiscoAPILib.DeviceUpdateMode.dmNoUpdate))
            {
                byte[] serial = (byte[])device.GetSerialNumber();
                // The temporary device is closed once its serial number is read, before carApi
                // opens the adapter for the session.
                device.Close();

                CoSenselockUtilityClass senselock = new CoSenselockUtilityClass();
                try
                {
                    // A serial number that the check rejects, or a check that throws, stops
                    // initialization before any helper is created or device opened.
                    if (!senselock.CheckSerialNumber(serial))
                    {
                        MessageBox.Show(LookupString(21676));
                        return false;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(LookupString(21898));
                    return false;
                }
                senselock.Close();
            }

            // The helper is stored in the field before the null check, so a failed lookup leaves
            // ecuHelper null.
            this.ecuHelper = CreateEcuHelper(e);
            if (ecuHelper == null)
            {
                MessageBox.Show(LookupString(22152));
                return false;
            }

            // Opening fails only when both adapter names fail; the second call is evaluated only
            // if the first returns false.
            if (!carApi.OpenDevice(CarAPILib.DeviceType.dtDisco, LookupString(21642), StringTable.StringTable.Resolve(21670))
                && !carApi.OpenDevice(CarAPILib.DeviceType.dtDisco, LookupString(21656), StringTable.StringTable.Resolve(21670)))
            {
                MessageBox.Show(LookupString(22214));
                return false;
            }

            try
            {
                // When the helper cannot bind to the open device, the device is closed again, so a
                // later click sees it as closed and tries InitDevice again.
                if (!ecuHelper.ConnectDevice(carApi))
                {
                    MessageBox.Show(LookupString(22266));
                    carApi.CloseDevice();
                    return false;
                }

                // Both fields come from the protocol that is current after ConnectDevice, so they
                // must be read after it succeeds; WaitForDisconnect later polls this
                // connectionControl.
                connectionControl = (CarAPILib.IConnectionControl)carApi.protocolManager.CurrentProtocol.ConnectionControl;
                sequenceExecutor = ((IExchange)connectionControl.Exchange).SequenceExecutor;
                PrepareSession();
                UpdateControls();
                // The session is prepared and the controls refreshed before Connect runs, and the
                // method returns Connect's own result.
                return connectionControl.Connect();
            }
            catch (Exception)
            {
                MessageBox.Show(StringTable.StringTable.Resolve(22342));
                // Any exception after the device opened closes it again, so the next click starts
                // from a closed device.
                carApi.CloseDevice();
                return false;
            }
        }

        // Получение ECU хелпера в зависимости от типа
        private ECUHelper CreateEcuHelper(ECUHelper.ECUType e)
        {
            // Several ECU types share one helper class, and each helper is built with the exact
            // type so it can tell them apart. Group entries, M7_9_7_P_Repair and any unlisted
            // value return null, which InitDevice reports as a failure.
            switch (e)
            {
                case ECUHelper.ECUType.ME17_9_7_VAZ:
                case ECUHelper.ECUType.ME17_9_7_UAZ_M_E3:
                case ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3:
                case ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4:
                    return new EcuProtocolDriver.Me17ProtocolHandler(e);
                case ECUHelper.ECUType.M7_9_8:
                    return new EcuIso15765Writer.Iso15765WriteHelper(e);
                case ECUHelper.ECUType.M7_9_7_P:
                case ECUHelper.ECUType.M7_9_7:
                case ECUHelper.ECUType.ME7_9_7:
                case ECUHelper.ECUType.MSE3_0:
                    return new EcuFlashing2.Kwp2000FlashHelper(e);
                case ECUHelper.ECUType.EMS3132:
                    return new EcuKwpAccess.KwpEcuSequencer(e);
                case ECUHelper.ECUType.ME17_9_71:
                    return new Iso15765Protocol.Iso15765EcuHelper(e);
                case ECUHelper.ECUType.M74_orCAN:
                    return new EcuScripting.ScriptEcuHelper(e);
                case ECUHelper.ECUType.M74_5:
                case ECUHelper.ECUType.M74_5_CAN:
                case ECUHelper.ECUType.M74_5_Repair:
                case ECUHelper.ECUType.M75:
                case ECUHelper.ECUType.M75_Repair:
                case ECUHelper.ECUType.Mikas12:
                case ECUHelper.ECUType.Mikas12_Repair:
                case ECUHelper.ECUType.M75_CAN:
                case ECUHelper.ECUType.M86_Protect:
                case ECUHelper.ECUType.M86_Protect_Repair:
                    return new EcuProtocolScripts.EcuProtocolHandler(e);
                case ECUHelper.ECUType.M86_NoProtect:
                    return new EcuProtocol5.M86ScriptProtocol(e);
                case ECUHelper.ECUType.Delphi_MR140:
                case ECUHelper.ECUType.Delphi_HV240:
                case ECUHelper.ECUType.Delphi_MR140_Repair:
                case ECUHelper.ECUType.Delphi_HV240_Repair:
                    return new Mr140Diagnostics.Mr140EcuProtocol(e);
                case ECUHelper.ECUType.Delphi_MT05_opdot2:
                    return new EcuProtocol2.KwpEcuProtocol(e);
                case ECUHelper.ECUType.ME17_9_7_Repair:
                case ECUHelper.ECUType.MT80_Repair:
                    return new EcuMemoryAccess.EcuMemoryProgrammer(e);
                case ECUHelper.ECUType.M7_9_8_Repair:
                    return new EcuScripts.EcuScriptHandler(e);
                case ECUHelper.ECUType.EMS3120:
                case ECUHelper.ECUType.EMS3125:
                    return new EcuFlashing.EcuFlashProtocol(e);
                case ECUHelper.ECUType.M86_OBD_NoProtect:
                    return new EcuIsoTransfer.IsoTpEcuSession(e);
                case ECUHelper.ECUType.MopE7_9_7_Repair:
                case ECUHelper.ECUType.MSE3_0_Repair:
                case ECUHelper.ECUType.Simos7_1_Repair:
                case ECUHelper.ECUType.ME28_Repair:
                case ECUHelper.ECUType.ME744_Repair:
                    return new EcuRepairScripts.ScriptedEcuProtocol(e);
                case ECUHelper.ECUType.SiriusD3xorD4x:
                    return new EcuProtocol.EcuProtocolHandler(e);
                case ECUHelper.ECUType.SiriusD3xorD4x_Repair:
                    return new SiriusEcu.SiriusEcuProtocol(e);
                case ECUHelper.ECUType.Simos7_1or9_1:
                    return new Kwp2000Simos.Simos71or91Helper(e);
                case ECUHelper.ECUType.AMT_VAZ:
                    return new EcuProtocol4.AmtVazEcuHelper(e);
                case ECUHelper.ECUType.AMT_VAZ_Repair:
                    return new EcuProtocol3.AmtVazEcuProtocol(e);
                case ECUHelper.ECUType.ME28:
                    return new Kwp2000Flashing.Me28Kwp2000Protocol(e);
                case ECUHelper.ECUType.GROUP_M_opE_17_9_7_op1:
                case ECUHelper.ECUType.GROUP_M74_op5_opCAN:
                case ECUHelper.ECUType.GROUP_M75_opCAN:
                case ECUHelper.ECUType.GROUP_Mikas12:
                case ECUHelper.ECUType.GROUP_M86:
                case ECUHelper.ECUType.GROUP_Delphi:
                case ECUHelper.ECUType.GROUP_M_opG_7_9_8:
                case ECUHelper.ECUType.GROUP_EMS31xx:
                case ECUHelper.ECUType.GROUP_M_opE_7_9_7_opP:
                case ECUHelper.ECUType.M7_9_7_P_Repair:
                case ECUHelper.ECUType.GROUP_MSE:
                case ECUHelper.ECUType.GROUP_Siemens:
                case ECUHelper.ECUType.GROUP_ME744:
                case ECUHelper.ECUType.GROUP_AMT_VAZ:
                case ECUHelper.ECUType.GROUP_ME28:
                default:
                    return null;
            }
        }

        private bool WaitForDisconnect()
        {
            ((CarAPILib.IConnectionControl)carApi.protocolManager.CurrentProtocol.ConnectionControl).Disconnect();
            // Disconnect is requested on the current protocol, and then this loop waits on the
            // stored connectionControl, checking every 10 ms with no time limit, until its state
            // is csDisconnected.
            while (connectionControl.State != CarAPILib.ConnectionState.csDisconnected)
            {
                Thread.Sleep(10);
            }

            // The session is released and the controls updated while connectionControl and
            // ecuHelper are still set; only then are the fields cleared and the device closed.
            ReleaseSession();
            UpdateControls();
            connectionControl = null;
            ecuHelper = null;
            carApi.CloseDevice();
            return true;
        }

        private void ClearParameters()
        {
            // Copying the keys first lets the loop write entries back into entryCache without
            // enumerating the dictionary at the same time.
            int[] keys = entryCache.Keys.ToArray();
            for (int i = 0; i < keys.Length; i++)
            {
                int key = keys[i];
                CacheEntry entry = entryCache[key];
                entry.Parameter.RemoveListener(LookupString(22462));
                entry.Value = null;
                // Writing the changed entry back keeps the cleared value in the cache, which
                // matters if CacheEntry is a value type.
                entryCache[key] = entry;
            }
            SetElementValue("");
        }

        private void ShowParameters()
        {
            string parametersText = LookupString(22472);
            CacheEntry[] parameters = entryCache.Values.ToArray();

            for (int d = 0; d < parameters.Length; d++)
            {
                CacheEntry entry = parameters[d];
                // Entries that have no value are skipped, so right after ClearParameters only the
                // opening and closing strings are shown.
                if (entry.Value == null)
                {
                    continue;
                }

                // The listener is removed only from parameters that are still active.
                if (entry.Parameter.IsActive)
                {
                    entry.Parameter.RemoveListener(LookupString(22462));
                }

                string valueText = entry.Value.ToString();
                // When the value text begins with the looked-up prefix, the characters after its
                // first two are read as hexadecimal. For example, a remainder of 1A becomes 26,
                // and the line shows 26 followed by the original text between two looked-up
                // strings.
                if (valueText.IndexOf(LookupString(22512)) == 0)
                {
                    valueText = string.Concat(Convert.ToInt32(valueText.Substring(2), 16), LookupString(22520), valueText, LookupString(22528));
                }

                // Each parameter adds its abbreviation and value text, wrapped in looked-up
                // separators, in the order entryCache.Values returns them.
                parametersText = string.Concat(parametersText, LookupString(22534), entry.Parameter.Abbreviation, LookupString(22554), valueText, LookupString(22576));
            }

            parametersText += LookupString(22600);
            SetElementValue(parametersText);
        }
    }
}
