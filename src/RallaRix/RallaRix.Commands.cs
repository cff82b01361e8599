/*
 * Drives a queue of ECU exchange steps for the form and draws the device list. The read, write and
 * utilities buttons ask ecuHelper to fill a fresh list of exchange storages. Only when that
 * succeeds does the list go into exchangeStorages, with currentIndex set to 0 and isBusy cleared.
 * OnSequenceFinished then moves currentIndex forward after each successful step, or drops the list
 * after the last step or a failure, and stops timing through StopTiming. The other handlers save
 * the storages as XML, toggle TopMost, open the service dialog and draw grouped, indented combo
 * box items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CarExchangeStorageLib;
using ServiceAPILib;
namespace RallaRix
{
    public partial class RallaRix : Form
    {
        /// <summary>
        /// After a success with no list, timing stops and a completion message shows. With a list,
        /// the step just finished is compared with the last index: with Count 3 and currentIndex 2,
        /// 2 &lt;= 2 holds, so the list is cleared. With currentIndex 1 the index moves to 2 and
        /// isBusy is cleared so the next step can start.
        /// </summary>
        private void OnSequenceFinished(bool success)
        {
            if (success)
            {
                if (this.exchangeStorages == null)
                {
                    this.isBusy = false;
                    this.countLabel.Text = "";
                    this.StopTiming();
                    _ = MessageBox.Show(StringTable.StringTable.Resolve(23070));
                    return;
                }
                if (this.exchangeStorages.Count - 1 <= this.currentIndex)
                {
                    this.exchangeStorages = null;
                    this.isBusy = false;
                    this.countLabel.Text = "";
                    this.stopwatch.Stop();
                    this.elapsedTimer.Enabled = false;
                    this.StopTiming();
                    _ = MessageBox.Show(StringTable.StringTable.Resolve(23070));
                    return;
                }
                this.currentIndex++;
                this.isBusy = false;
                return;
            }
            this.StopTiming();
            // The error text is read after timing stops; an empty text adds no detail to the
            // message.
            string errorText = carApi.LastErrorText;
            if (this.exchangeStorages == null)
            {
                _ = MessageBox.Show(StringTable.StringTable.Resolve(23014) + (errorText == "" ? "" : StringTable.StringTable.Resolve(22914) + errorText));
            }
            else
            {
                // The message shows which step failed as a one-based position and the total, e.g.
                // a failure at currentIndex 1 of 4 storages shows 2 and 4.
                string message = string.Concat(new object[]
                {
                    StringTable.StringTable.Resolve(22844),
                    this.currentIndex + 1,
                    StringTable.StringTable.Resolve(22902),
                    this.exchangeStorages.Count,
                    errorText == "" ? "" : StringTable.StringTable.Resolve(22914) + errorText,
                    StringTable.StringTable.Resolve(22954)
                });
                // Answering Yes opens the service dialog, passing true as its first argument.
                if (DialogResult.Yes == MessageBox.Show(message, StringTable.StringTable.Resolve(7270), MessageBoxButtons.YesNo))
                {
                    Service service = new Service(true, connectionControl);
                    _ = service.ShowDialog();
                }
            }
            // After any failure the queue is dropped, so no later step of the list runs.
            this.exchangeStorages = null;
            this.isBusy = false;
            this.countLabel.Text = "";
        }
        private void StopTiming()
        {
            this.stopwatch.Stop();
            this.elapsedTimer.Enabled = false;
        }
        private void ReadButtonClick(object sender, EventArgs e)
        {
            if (this.ecuHelper == null)
            {
                _ = MessageBox.Show(StringTable.StringTable.Resolve(23126), StringTable.StringTable.Resolve(7270));
                return;
            }
            // The dialog title joins the selected device and the current time, formatted with a
            // pattern from the string table.
            this.saveFileDialog.Title = string.Concat(this.deviceComboBox.SelectedItem, StringTable.StringTable.Resolve(23206), DateTime.Now.ToString(StringTable.StringTable.Resolve(23212)));
            if (DialogResult.OK != this.saveFileDialog.ShowDialog())
            {
                return;
            }
            this.logHelper.PostString(LogStringType.Info, this.deviceComboBox.SelectedItem.ToString() + StringTable.StringTable.Resolve(23246) + this.saveFileDialog.FileName);
            List<IExchangeStorage> storages = new List<IExchangeStorage>();
            // GenerateReadSequence fills the list by ref with the output file name. On failure the
            // list is discarded and the queue state is left unchanged.
            if (this.ecuHelper.GenerateReadSequence(ref storages, this.saveFileDialog.FileName))
            {
                this.currentIndex = 0;
                this.isBusy = false;
                this.exchangeStorages = storages;
            }
            else
            {
                _ = MessageBox.Show(StringTable.StringTable.Resolve(23268));
            }
        }
        private void WriteButtonClick(object sender, EventArgs e)
        {
            if (this.ecuHelper == null)
            {
                _ = MessageBox.Show(StringTable.StringTable.Resolve(23126), StringTable.StringTable.Resolve(7270));
                return;
            }
            if (DialogResult.OK != this.openFileDialog.ShowDialog())
            {
                return;
            }
            this.logHelper.PostString(LogStringType.Info, this.deviceComboBox.SelectedItem.ToString() + StringTable.StringTable.Resolve(23316) + this.openFileDialog.FileName);
            // The whole file is loaded into memory, and the reader is closed before the sequence
            // is built.
            BinaryReader binaryReader = new BinaryReader(File.OpenRead(this.openFileDialog.FileName), new ASCIIEncoding());
            byte[] fileData = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
            binaryReader.Close();
            List<IExchangeStorage> storages = new List<IExchangeStorage>();
            try
            {
                // A false result and an exception both end with the same message and leave any
                // earlier queue untouched.
                if (!this.ecuHelper.GenerateWriteSequence(ref storages, fileData, this.openFileDialog.FileName))
                {
                    _ = MessageBox.Show(StringTable.StringTable.Resolve(23268));
                    return;
                }
            }
            catch (Exception ex)
            {
                // On an exception the message is logged together with the file name and the raw
                // bytes of the file.
                this.logHelper.PostString(LogStringType.Error, StringTable.StringTable.Resolve(23344) + ex.Message);
                this.logHelper.PostBytes(this.openFileDialog.FileName, fileData);
                _ = MessageBox.Show(StringTable.StringTable.Resolve(23268));
                return;
            }
            this.currentIndex = 0;
            this.isBusy = false;
            this.exchangeStorages = storages;
        }
        private void UtilitiesButtonClick(object sender, EventArgs e)
        {
            if (this.ecuHelper == null)
            {
                _ = MessageBox.Show(StringTable.StringTable.Resolve(23126), StringTable.StringTable.Resolve(7270));
                return;
            }
            this.logHelper.PostString(LogStringType.Info, this.deviceComboBox.SelectedItem.ToString() + StringTable.StringTable.Resolve(23410));
            List<IExchangeStorage> storages = new List<IExchangeStorage>();
            // The utilities sequence is built with null as its second argument, unlike read and
            // write, which pass a file name.
            if (!this.ecuHelper.GenerateUtilitiesSequence(ref storages, null))
            {
                _ = MessageBox.Show(StringTable.StringTable.Resolve(23268));
                return;
            }
            this.currentIndex = 0;
            this.isBusy = false;
            this.exchangeStorages = storages;
        }
        /// <summary>
        /// Builds an XML document from a root template in the string table and appends each
        /// storage's own node under the first child, in list order. If the template fails to parse,
        /// nothing is written. The storage node type is cast across the two interop interfaces
        /// before appending.
        /// </summary>
        private void WriteXmlExchange(ref List<IExchangeStorage> dctLstStorage, string fileName)
        {
            MSXML2.IXMLDOMDocument domDocument = new MSXML2.DOMDocumentClass();
            if (!domDocument.loadXML(StringTable.StringTable.Resolve(23434)))
            {
                return;
            }
            MSXML2.IXMLDOMNode nodeRoot = domDocument.firstChild;
            foreach (IExchangeStorage dctStorage in dctLstStorage)
            {
                CarExchangeStorageLib.IXMLDOMNode xmlNode = (CarExchangeStorageLib.IXMLDOMNode)dctStorage.GetTypeXmlDomNode();
                _ = nodeRoot.appendChild((MSXML2.IXMLDOMNode)xmlNode);
            }
            domDocument.save(fileName);
        }
        private void OnTopMostChanged(object sender, EventArgs e)
        {
            this.TopMost = ((CheckBox)sender).Checked;
        }
        private void OnServiceLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // A right click saves and opens the log file without showing the dialog.
            if (e.Button == MouseButtons.Right)
            {
                Service logService = new Service(true, connectionControl);
                logService.SaveAndOpenLogFile();
                return;
            }
            // The connection state is taken before the dialog opens. Only if it was disconnected
            // are the ECU list and controls refreshed afterwards, since the dialog may have
            // changed the connection.
            bool connected = carApi.IsConnected;
            Service service = new Service(connected, connectionControl);
            _ = service.ShowDialog();
            if (connected)
            {
                return;
            }
            this.PopulateEcuList();
            this.UpdateControls();
        }
        private void OnDeviceComboBoxDrawItem(object sender, DrawItemEventArgs e)
        {
            // A negative index means there is no item to draw.
            if (e.Index < 0)
            {
                return;
            }
            ComboBox comboBox = (ComboBox)sender;
            ComboBoxItem item = (ComboBoxItem)comboBox.Items[e.Index];
            Font baseFont = comboBox.Font;
            Font font;
            Brush brush;
            // Selectable items are black and regular, group headers are black and bold, and any
            // other item is gray and regular.
            if (item.IsSelectable)
            {
                brush = Brushes.Black;
                font = new Font(baseFont, FontStyle.Regular);
            }
            else if (item.GroupItem)
            {
                brush = Brushes.Black;
                font = new Font(baseFont, FontStyle.Bold);
            }
            else
            {
                brush = Brushes.Gray;
                font = new Font(baseFont, FontStyle.Regular);
            }
            e.DrawBackground();
            float indent = 0f;
            // Each ancestor adds 15 pixels of indent, so a grandchild starts 30 pixels in. The
            // width shrinks by the same amount so the text stays inside the item bounds.
            for (ComboBoxItem parent = item.Parent; parent != null; parent = parent.Parent)
            {
                indent += 15f;
            }
            e.Graphics.DrawString(item.ToString(), font, brush, new RectangleF(e.Bounds.X + indent, e.Bounds.Y, e.Bounds.Width - indent, e.Bounds.Height));
            e.DrawFocusRectangle();
        }
    }
}
