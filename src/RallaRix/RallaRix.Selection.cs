/*
 * Handles device selection on the form. Picking an entry in the device combo box enables the
 * connect button, and enables the read, write and utilities buttons to match the functions its
 * helper reports. It also shows that entry's page in the embedded browser when the browser is
 * visible, and stores the choice in user settings so SelectSavedDevice can restore it. Enter and
 * Escape in the combo box open or close the device, the info link switches between a compact
 * layout and a taller one with the browser, and a timer shows the stopwatch time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RallaRix
{
    public partial class RallaRix : Form
    {
        private void OnDeviceSelected(object sender, EventArgs e)
        {
            ComboBoxItem item = (ComboBoxItem)((ComboBox)sender).SelectedItem;
            if (item != null && item.IsSelectable)
            {
                connectButton.Enabled = true;
                // If CreateEcuHelper returns null, connect is enabled but the read, write and
                // utilities buttons keep whatever state they had before.
                ECUHelper helper = CreateEcuHelper((ECUHelper.ECUType)item.Value);
                if (helper != null)
                {
                    // All three buttons are cleared before the loop, so only the functions in the
                    // helper's list end up enabled.
                    writeButton.Enabled = false;
                    readButton.Enabled = false;
                    utilitiesButton.Enabled = false;
                    ECUHelper.ECUFunctions[] functions = helper.ecuFunctions;
                    for (int i = 0; i < functions.Length; i++)
                    {
                        switch (functions[i])
                        {
                            case ECUHelper.ECUFunctions.Read:
                                readButton.Enabled = true;
                                break;
                            case ECUHelper.ECUFunctions.Write:
                                writeButton.Enabled = true;
                                break;
                            case ECUHelper.ECUFunctions.Utilities:
                                utilitiesButton.Enabled = true;
                                break;
                        }
                    }
                }
            }
            else
            {
                connectButton.Enabled = false;
                writeButton.Enabled = false;
                readButton.Enabled = false;
                utilitiesButton.Enabled = false;
            }
            // Any non-null item is shown and saved, even one that is not selectable.
            if (item != null)
            {
                NavigateBrowser(item);
                SaveSelectedDevice(item);
            }
        }

        private void OnDeviceDropDownClosed(object sender, EventArgs e)
        {
            // The sender travels in an InvokeContext so ClearSelection can run through Invoke on
            // the form's thread.
            InvokeContext context = new InvokeContext();
            context.comboBox = sender;
            Invoke(new Action(context.ClearSelection));
        }

        private void OnDeviceKeyPress(object sender, KeyPressEventArgs e)
        {
            if (deviceComboBox.SelectedItem == null)
            {
                return;
            }
            char key = e.KeyChar;
            // Enter opens the device for the selected type only when none is open yet, and Escape
            // waits for a disconnect only when one is open. Both then move focus to the connect
            // button, and other keys are ignored.
            if (key == '\r')
            {
                if (!carApi.IsDeviceOpen())
                {
                    InitDevice((ECUHelper.ECUType)((ComboBoxItem)deviceComboBox.SelectedItem).Value);
                }
                connectButton.Focus();
            }
            else if (key == (char)Keys.Escape)
            {
                if (carApi.IsDeviceOpen())
                {
                    WaitForDisconnect();
                }
                connectButton.Focus();
            }
        }

        private void OnInfoLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ApplyLayout(!browser.Visible);
        }

        private void ApplyLayout(bool showBrowser)
        {
            if (showBrowser)
            {
                browser.Visible = true;
                // The height is the working area minus 50, capped at 800. For example, a 700-pixel
                // working area gives a size of 700 by 650, and a 1000-pixel one gives 700 by 800.
                Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
                int height = workingArea.Height - 50;
                Size = new Size(700, 800 < height ? 800 : height);
                // NavigateBrowser does nothing while the browser is hidden, so the current
                // selection is loaded here once the browser becomes visible.
                if (deviceComboBox.SelectedItem != null)
                {
                    ComboBoxItem item = (ComboBoxItem)deviceComboBox.SelectedItem;
                    NavigateBrowser(item);
                }
                ShowParameters();
                infoLink.Text = StringTable.StringTable.Resolve(23454);
            }
            else
            {
                browser.Visible = false;
                Size = new Size(300, 165);
                infoLink.Text = StringTable.StringTable.Resolve(23492);
            }
        }

        private void NavigateBrowser(ComboBoxItem item)
        {
            // The URL is built by formatting a resource string with a file Uri under the
            // executable's directory and the item text.
            if (!browser.Visible)
            {
                return;
            }
            string url = string.Format(StringTable.StringTable.Resolve(23516),
                new Uri(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), StringTable.StringTable.Resolve(23548))),
                item.Text);
            // Navigation is skipped when the browser already shows this URL.
            if (browser.Url == null || browser.Url.ToString() != url)
            {
                browser.Navigate(url);
                // DoEvents pumps messages until loading completes, so this call blocks its caller
                // while other UI events can still run.
                while (browser.ReadyState != WebBrowserReadyState.Complete)
                {
                    Application.DoEvents();
                }
            }
        }

        private void SetElementValue(string value)
        {
            // The method quietly does nothing if there is no document or no element with the
            // resource-given id.
            if (browser.Document == null)
            {
                return;
            }
            HtmlElement element = browser.Document.GetElementById(StringTable.StringTable.Resolve(23646));
            if (element == null)
            {
                return;
            }
            element.InnerText = value;
        }

        private void SaveSelectedDevice(object selection)
        {
            // The value is stored as an int, and SelectSavedDevice compares against the same cast.
            Properties.Settings.Default.SelectedDevice = (int)((ComboBoxItem)selection).Value;
            Properties.Settings.Default.Save();
        }

        private void SelectSavedDevice()
        {
            int selectedDevice = Properties.Settings.Default.SelectedDevice;
            // The first item whose value matches is selected. If none matches, the current
            // selection is left unchanged.
            foreach (object item in deviceComboBox.Items)
            {
                if ((int)((ComboBoxItem)item).Value == selectedDevice)
                {
                    deviceComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        private void OnElapsedTimerTick(object sender, EventArgs e)
        {
            TimeSpan elapsed = stopwatch.Elapsed;
            // The format receives the elapsed hours, minutes and seconds as three separate
            // arguments.
            elapsedLabel.Text = string.Format(StringTable.StringTable.Resolve(23660), elapsed.Hours, elapsed.Minutes, elapsed.Seconds);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
