using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CarAPILib;
using CarExchange.IsoTpPackets;
using CarExchange.Kwp2000Packets;
using CarExchangeStorageLib;
using Xunit;
using static RallaRix.Tests.Support;
using Settings = RallaRix.Properties.Settings;
using Window = global::RallaRix.RallaRix;

namespace RallaRix.Tests
{
    // The main window, started as Main starts it.
    public class FormTests
    {
        private static Window Start(ECUHelper.ECUType saved)
        {
            Text(0);
            Settings.Default.SelectedDevice = (int)saved;
            Settings.Default.Save();
            Window window = new Window();
            window.Show();
            return window;
        }

        private static ComboBox List(Window window) => Field<ComboBox>(window, "deviceComboBox");

        private static void Choose(Window window, ECUHelper.ECUType type)
        {
            ComboBox list = List(window);
            list.SelectedItem = list.Items.Cast<ComboBoxItem>().First(item => (ECUHelper.ECUType)item.Value == type);
        }

        private static bool Enabled(Window window, string button) => Field<Button>(window, button).Enabled;

        [Fact]
        public void StartShowsTheGroupedListAndChoosesTheSavedEcu()
        {
            using (Window window = Start(ECUHelper.ECUType.M7_9_8))
            {
                ComboBoxItem[] items = List(window).Items.Cast<ComboBoxItem>().ToArray();
                Assert.Equal(61, items.Length);
                Assert.Equal(14, items.Count(item => item.GroupItem));
                ComboBoxItem group = null;
                foreach (ComboBoxItem item in items)
                {
                    Assert.Equal(item.GroupItem ? null : group, item.Parent);
                    group = item.GroupItem ? item : group;
                }
                Assert.Equal(new[] { Text(17158), Text(17236) }, items.Take(2).Select(item => item.ToString()));
                Assert.Equal(ECUHelper.ECUType.AMT_VAZ_Repair, items.Last().Value);
                Assert.Equal(ECUHelper.ECUType.M7_9_8, ((ComboBoxItem)List(window).SelectedItem).Value);
            }
        }

        [Theory]
        [InlineData(ECUHelper.ECUType.GROUP_Delphi, false, false, false)]
        [InlineData(ECUHelper.ECUType.M7_9_8, true, false, true)]
        [InlineData(ECUHelper.ECUType.ME17_9_71, true, true, true)]
        [InlineData(ECUHelper.ECUType.EMS3120, true, true, true)]
        public void ChoosingAnEcuEnablesItsFunctionsAndIsSaved(ECUHelper.ECUType type, bool connect, bool read, bool write)
        {
            using (Window window = Start(ECUHelper.ECUType.M7_9_8))
            {
                Choose(window, type);
                Assert.Equal(new[] { connect, read, write, false },
                    new[] { "connectButton", "readButton", "writeButton", "utilitiesButton" }.Select(button => Enabled(window, button)));
                Assert.Equal((int)type, Settings.Default.SelectedDevice);
            }
        }

        [Fact]
        public void ConnectEndsAtTheLicenceCheck()
        {
            using (Window window = Start(ECUHelper.ECUType.ME17_9_71))
            {
                List<string> seen = Answer(() => Field<Button>(window, "connectButton").PerformClick(), Press(DialogResult.OK));
                seen.AddRange(Answer(() => Call(window, "OnDeviceKeyPress", List(window), new KeyPressEventArgs('\r')), Press(DialogResult.OK)));
                Assert.Equal(new[] { Text(21676), Text(21676) }, seen);
                Assert.False(Field<ICarAPI>(window, "carApi").IsDeviceOpen());
                Assert.Null(Field<ECUHelper>(window, "ecuHelper"));
            }
        }

        [Fact]
        public void ConnectWithoutAnEcuSaysSo()
        {
            using (Window window = Start(ECUHelper.ECUType.M7_9_7_P_Repair))
            {
                Assert.Null(List(window).SelectedItem);
                Assert.Equal(new[] { Text(22096) }, Answer(() => Call(window, "ConnectButtonClick", null, EventArgs.Empty), Press(DialogResult.OK)));

                // A selection that becomes empty disables the functions and keeps the saved ECU.
                Choose(window, ECUHelper.ECUType.ME17_9_71);
                List(window).SelectedIndex = -1;
                Assert.False(Enabled(window, "connectButton") || Enabled(window, "readButton") || Enabled(window, "writeButton"));
                Assert.Equal((int)ECUHelper.ECUType.ME17_9_71, Settings.Default.SelectedDevice);
            }
        }

        [Theory]
        [InlineData("ReadButtonClick")]
        [InlineData("WriteButtonClick")]
        [InlineData("UtilitiesButtonClick")]
        public void FunctionsWhileNotConnectedSaySo(string handler)
        {
            using (Window window = Start(ECUHelper.ECUType.ME17_9_71))
            {
                Assert.Equal(new[] { Text(23126) }, Answer(() => Call(window, handler, null, EventArgs.Empty), Press(DialogResult.OK)));
            }
        }

        [Fact]
        public void ServiceLinkOpensTheServiceDialogAndRightClickSavesTheLog()
        {
            using (Window window = Start(ECUHelper.ECUType.ME17_9_71))
            {
                LinkLabel link = Field<LinkLabel>(window, "serviceLink");
                Assert.Equal(new[] { "Service" }, Answer(() => Call(window, "OnServiceLinkClicked", link, new LinkLabelLinkClickedEventArgs(link.Links[0], MouseButtons.Left)), Press(DialogResult.Cancel)));
                Assert.Equal(ECUHelper.ECUType.ME17_9_71, ((ComboBoxItem)List(window).SelectedItem).Value);

                new ServiceAPILib.CoLogHelperClass().PostString(ServiceAPILib.LogStringType.Info, "saved line");
                Call(window, "OnServiceLinkClicked", link, new LinkLabelLinkClickedEventArgs(link.Links[0], MouseButtons.Right));
                Form viewer = Application.OpenForms.Cast<Form>().Last();
                Assert.EndsWith(".log", viewer.Text);
                Assert.Contains("saved line", System.IO.File.ReadAllText(viewer.Text));
                viewer.Close();
            }
        }

        [Fact]
        public void AlwaysOnTopFollowsTheCheckBox()
        {
            using (Window window = Start(ECUHelper.ECUType.ME17_9_71))
            {
                CheckBox box = Field<CheckBox>(window, "topMostCheckBox");
                box.Checked = true;
                Assert.True(window.TopMost);
                box.Checked = false;
                Assert.False(window.TopMost);
            }
        }

        // Behind the licence check: the adapter stand-in opened and the helper connected as InitDevice does.
        private static ICarAPI ConnectBehindTheLicenceCheck(Window window, ECUHelper.ECUType type)
        {
            Choose(window, type);
            ICarAPI carApi = Field<ICarAPI>(window, "carApi");
            ECUHelper helper = (ECUHelper)Call(window, "CreateEcuHelper", type);
            typeof(Window).GetField("ecuHelper", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(window, helper);
            Assert.True(carApi.OpenDevice(DeviceType.dtDisco, Text(21642), Text(21670)));
            Assert.True(helper.ConnectDevice(carApi));
            IConnectionControl control = (IConnectionControl)carApi.protocolManager.CurrentProtocol.ConnectionControl;
            typeof(Window).GetField("connectionControl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(window, control);
            Call(window, "PrepareSession");
            Call(window, "UpdateControls");
            Assert.True(control.Connect());
            Assert.Equal(Text(22646), Field<Label>(window, "statusLabel").Text);
            Assert.Equal(Text(22670), Field<Button>(window, "connectButton").Text);
            return carApi;
        }

        private static List<string> Run(Window window, List<IExchangeStorage> storages, List<string> counts, params Action<Form>[] answers)
        {
            typeof(Window).GetField("exchangeStorages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(window, storages);
            Field<Label>(window, "countLabel").TextChanged += (sender, e) => counts.Add(((Label)sender).Text);
            DateTime end = DateTime.Now.AddSeconds(30);
            return Answer(() =>
            {
                while (Field<List<IExchangeStorage>>(window, "exchangeStorages") != null && DateTime.Now < end)
                {
                    Application.DoEvents();
                }
            }, answers);
        }

        private static IExchangeStorage Storage(params byte[] sids)
        {
            IExchangeStorage storage = new CoExchangeStorageClass();
            foreach (byte sid in sids)
            {
                new Kwp2000ExchangeRecorder(KWP2000Packet_PacketType.Physical).SaveExchange(storage, sid, new byte[] { 1 }, new byte[0], true);
            }
            return storage;
        }

        [Fact]
        public void SequenceRunsStorageAfterStorageAndEscapeDisconnects()
        {
            using (Window window = Start(ECUHelper.ECUType.ME28))
            {
                ICarAPI carApi = ConnectBehindTheLicenceCheck(window, ECUHelper.ECUType.ME28);
                List<string> counts = new List<string>();
                List<string> states = new List<string>();
                Field<Label>(window, "statusLabel").TextChanged += (sender, e) => states.Add(((Label)sender).Text);
                List<string> seen = Run(window, new List<IExchangeStorage> { Storage(0x31, 0x33), Storage(0x34, 0x36, 0x37) }, counts, Press(DialogResult.OK));
                Assert.Equal(new[] { Text(23070) }, seen);
                Assert.Equal(new[] { "1" + Text(22924) + "2", "2" + Text(22924) + "2", "" }, counts);
                Assert.Contains("50" + Text(22944) + "1" + Text(22924) + "2" + Text(22528), states);
                Assert.Contains("100" + Text(22944) + "3" + Text(22924) + "3" + Text(22528), states);

                // Large done counts and a zero total.
                ProgressBar bar = Field<ProgressBar>(window, "progressBar");
                Call(window, "UpdateProgress", 50000000u, 100000000u);
                Assert.Equal(50, bar.Value);
                Call(window, "UpdateProgress", 0u, 0u);
                Assert.Equal(0, bar.Value);

                Call(window, "OnDeviceKeyPress", List(window), new KeyPressEventArgs((char)27));
                Assert.False(carApi.IsDeviceOpen());
                Assert.Equal(Text(22820), Field<Button>(window, "connectButton").Text);
                Assert.True(List(window).Enabled);
            }
        }

        [Fact]
        public void WriteOfAFileTheHelperCannotTakeSaysSoAndRunsNothing()
        {
            using (Window window = Start(ECUHelper.ECUType.ME17_9_7_VAZ))
            {
                ConnectBehindTheLicenceCheck(window, ECUHelper.ECUType.ME17_9_7_VAZ);
                Field<OpenFileDialog>(window, "openFileDialog").FileName = File(16, out _); // too short: the helper throws while building the sequence
                List<string> seen = Answer(() => Call(window, "WriteButtonClick", null, EventArgs.Empty),
                    form => form.Controls.OfType<Button>().First(button => button.Text == "Open").PerformClick(), Press(DialogResult.OK));
                Assert.Equal(new[] { "Open", Text(23268) }, seen);
                Assert.Null(Field<List<IExchangeStorage>>(window, "exchangeStorages"));
            }
        }

        [Fact]
        public void FailedRunSaysWhichStorageFailedAndOffersTheServiceDialog()
        {
            using (Window window = Start(ECUHelper.ECUType.ME28))
            {
                ConnectBehindTheLicenceCheck(window, ECUHelper.ECUType.ME28);
                IExchangeStorage mixed = Storage(0x34);
                new IsoTpExchangeRecorder(ISOTPPacket_PacketType.Diagnostic_Physical, ISOTPPacket_TargetAddressType.Diagnstic_Physical).SaveExchange(mixed, 0x36, new byte[] { 2 }, new byte[0], false);
                List<string> seen = Run(window, new List<IExchangeStorage> { Storage(0x31), mixed }, new List<string>(), Press(DialogResult.Yes), Press(DialogResult.Cancel));
                Assert.Equal(2, seen.Count);
                Assert.StartsWith(Text(22844) + "2" + Text(22902) + "2" + Text(22914), seen[0]);
                Assert.EndsWith(Text(22954), seen[0]);
                Assert.StartsWith("Service", seen[1]);
                Assert.Equal("", Field<Label>(window, "countLabel").Text);
            }
        }
    }
}
