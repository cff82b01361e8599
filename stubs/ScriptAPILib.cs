// Stand-in for the maker's COM library ScriptAPILib, which is not available here.
// CoScriptUtilitiesClass.ShowCheckList is a working replacement: a modal check-list dialog.
// IScriptHost is a plain stand-in for the adapter's script engine: a variable store, where
// "name = value" stores the value (a stored name, true/false, a number or text) and returns it,
// and any other expression returns what is stored under it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScriptAPILib
{
    public interface IScriptHost
    {
        object Evaluate(string expression, double timeout);
    }

    public interface IScriptUtilities
    {
        string ShowCheckList(string title, string caption, object columnWidths, object items, object checkedItems, bool modal, string footer);
    }

    [ComImport, Guid("5C1B8E57-7A0D-4E52-9D7B-3E0F2B6A4C11"), CoClass(typeof(CoScriptUtilitiesClass))]
    public interface CoScriptUtilities : IScriptUtilities
    {
    }

    public class CoScriptUtilitiesClass : CoScriptUtilities
    {
        public string ShowCheckList(string title, string caption, object columnWidths, object items, object checkedItems, bool modal, string footer)
        {
            uint[] widths = (uint[])columnWidths;
            string[] entries = (string[])items;
            uint[] checkedIndexes = checkedItems as uint[] ?? new uint[0];
            using (Form dialog = new Form())
            {
                dialog.Text = title;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.Size = new Size(360, 320);
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                ListView list = new ListView();
                list.View = View.Details;
                list.CheckBoxes = true;
                list.FullRowSelect = true;
                list.HeaderStyle = ColumnHeaderStyle.None;
                list.Dock = DockStyle.Fill;
                foreach (uint width in widths)
                {
                    list.Columns.Add("", (int)(width * 320 / 100));
                }
                for (int i = 0; i < entries.Length; i += 2)
                {
                    ListViewItem item = new ListViewItem(entries[i]);
                    if (widths.Length > 1)
                    {
                        item.SubItems.Add(i + 1 < entries.Length ? entries[i + 1] : "");
                    }
                    item.Checked = checkedIndexes.Contains((uint)(i / 2));
                    list.Items.Add(item);
                }
                Label captionLabel = new Label { Text = caption, Dock = DockStyle.Top, Height = 24 };
                Label footerLabel = new Label { Text = footer, Dock = DockStyle.Bottom, Height = 20 };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.Controls.Add(list);
                dialog.Controls.Add(captionLabel);
                dialog.Controls.Add(footerLabel);
                dialog.Controls.Add(buttons);
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return "";
                }
                return string.Join("|", list.Items.Cast<ListViewItem>().Where(item => item.Checked).Select(item => item.Text));
            }
        }
    }

    public class CoScriptHostClass : IScriptHost
    {
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        public object Evaluate(string expression, double timeout)
        {
            string text = expression.Trim();
            int assignment = text.IndexOf('=');
            if (assignment > 0 && (assignment + 1 == text.Length || text[assignment + 1] != '='))
            {
                object value = ValueOf(text.Substring(assignment + 1).Trim());
                variables[text.Substring(0, assignment).Trim()] = value;
                return value;
            }
            return variables.TryGetValue(text, out object stored) ? stored : null;
        }

        private object ValueOf(string text)
        {
            if (variables.TryGetValue(text, out object stored))
            {
                return stored;
            }
            if (bool.TryParse(text, out bool flag))
            {
                return flag;
            }
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                return number;
            }
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }
    }
}
