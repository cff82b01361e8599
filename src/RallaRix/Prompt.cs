/*
 * Shows a modal message dialog with a check box, unless a boolean application setting named by the
 * key is already true. The setting is checked first; if it is true, nothing is shown. Otherwise a
 * fixed-size form with a label, a check box and an OK button is built. Any change to the check box
 * sets that setting to true through the nested handler and saves it at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Configuration;




namespace RallaRix
{
    //=========================================================================================================

    public abstract class Prompt
    {
        
        //-----------------------------------------------------------------------------------------------------

        public static void ShowMsgBoxCheck(string strKey, string strCheck, string strText, string strTitle)
        {
            bool blnByPass = false;
            // Matching by name means a key that is not a defined setting leaves the bypass off
            // instead of reading an unknown key; a defined key must hold a bool or the cast
            // throws.
            foreach (SettingsProperty property in Properties.Settings.Default.Properties)
            {
                if (property.Name == strKey)
                {
                    blnByPass = (bool)Properties.Settings.Default[strKey];
                    break;
                }
            }

            if (blnByPass)
                return;
            
            Form Dialog = new Form();
            Label lblText = new Label();                // Label
            CheckBox chkCheck = new CheckBox();                // CheckBox
            Button btnOk = new Button();                // Button
            
            // OK only closes the form; the setting is written by the check box handler, not here.
            btnOk.Click += delegate (object sender, EventArgs args) { Dialog.Close(); };
            Dialog.Controls.Add(btnOk);

            lblText.Left = 0;
            lblText.Top = 10;
            lblText.Width = 250;
            lblText.Text = strText;
            lblText.TextAlign = ContentAlignment.MiddleCenter;
            Dialog.Controls.Add(lblText);

            chkCheck.Left = 10;
            chkCheck.Top = 70;
            chkCheck.Width = 300;
            chkCheck.Text = strCheck;
            Prompt.SettingFlagHandler handler = new Prompt.SettingFlagHandler();
            handler.SettingKey = strKey;
            chkCheck.CheckStateChanged += handler.OnCheckStateChanged;
            Dialog.Controls.Add(chkCheck);
            
            // With a width of 100, a left edge of 75 centres the button in the 250-wide form (75 +
            // 100 + 75).
            btnOk.Left = 75;
            btnOk.Top = 50;
            btnOk.Width = 100;
            btnOk.Text = StringTable.StringTable.Resolve(27108);
            
            Dialog.Width = 250;
            Dialog.Height = 120;
            Dialog.Text = strTitle;
            Dialog.StartPosition = FormStartPosition.CenterScreen;
            Dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            // Blocks until the dialog is closed.
            Dialog.ShowDialog();
        }

        //-----------------------------------------------------------------------------------------------------

        private sealed class SettingFlagHandler
        {
            public string SettingKey;

            public void OnCheckStateChanged(object sender, EventArgs e)
            {
                // Stores true whatever the new check state is, and saves at once so later calls
                // skip the dialog.
                Properties.Settings.Default[SettingKey] = true;
                Properties.Settings.Default.Save();
            }
        }
    }
    //=========================================================================================================

}
