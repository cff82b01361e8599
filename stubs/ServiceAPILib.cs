// Stand-in for the maker's COM library ServiceAPILib (service log and service dialog), which is
// not available here. A working replacement: the log helper appends what is posted to a log file,
// the service dialog shows that log, and SaveAndOpenLogFile saves a copy and opens it in a viewer.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ServiceAPILib
{
    public enum LogStringType { Info, Error }

    public interface ILogHelper
    {
        void PostString(LogStringType type, string text);
        void PostBytes(string name, byte[] data);
    }

    public class CoLogHelperClass : ILogHelper
    {
        public static string LogFileName => Path.Combine(Path.GetTempPath(), "RallaRix.log");

        public void PostString(LogStringType type, string text)
        {
            File.AppendAllText(LogFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}{3}", DateTime.Now, type, text, Environment.NewLine));
        }

        public void PostBytes(string name, byte[] data)
        {
            PostString(LogStringType.Info, name + " (" + data.Length + " bytes): " + BitConverter.ToString(data));
        }
    }

    public class Service : Form
    {
        public Service(bool connected, CarAPILib.IConnectionControl connectionControl)
        {
            Text = "Service" + (connected ? " (connected)" : "");
            Size = new Size(600, 400);
            StartPosition = FormStartPosition.CenterParent;
            TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false };
            log.Text = File.Exists(CoLogHelperClass.LogFileName) ? File.ReadAllText(CoLogHelperClass.LogFileName) : "";
            Controls.Add(log);
        }

        public void SaveAndOpenLogFile()
        {
            string fileName = Path.Combine(Path.GetTempPath(), string.Format("RallaRix_{0:yyyyMMdd_HHmmss}.log", DateTime.Now));
            File.WriteAllText(fileName, File.Exists(CoLogHelperClass.LogFileName) ? File.ReadAllText(CoLogHelperClass.LogFileName) : "");
            Form viewer = new Form { Text = fileName, Size = new Size(600, 400) };
            viewer.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = File.ReadAllText(fileName) });
            viewer.Show();
        }
    }
}
