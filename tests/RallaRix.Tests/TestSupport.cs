using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using CarAPILib;
using CarExchangeStorageLib;
using RallaRix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaRix.Tests
{
    // What every test shares: the program's start-up, the adapter stand-in opened and connected to a
    // helper as InitDevice does after the licence check, answers to modal dialogs, and the storages as XML.
    internal static class Support
    {
        static Support()
        {
            Bootstrap.Bootstrapper.Start();
        }

        public static string Text(int id)
        {
            return StringTable.StringTable.Resolve(id);
        }

        // The helper for the ECU type, connected to an opened adapter stand-in; ecuValues are what the
        // connected ECU would report through the script host ("name = value" assignments).
        public static T Connect<T>(ECUHelper.ECUType type, params string[] ecuValues) where T : ECUHelper
        {
            T helper = (T)Activator.CreateInstance(typeof(T), type);
            CoCarAPIClass carApi = new CoCarAPIClass();
            Assert.True(carApi.OpenDevice(DeviceType.dtDisco, Text(21642), Text(21670)));
            Assert.True(helper.ConnectDevice(carApi));
            ScriptAPILib.IScriptHost host = (ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IProtocol)carApi.protocolManager.Protocol).Script.ScriptHost;
            foreach (string value in ecuValues)
            {
                host.Evaluate(value, 1000);
            }
            Assert.True(helper.OnECUConnected(out string message), message);
            return helper;
        }

        // A file of the given size with distinct bytes, in the temp folder.
        public static string File(int size, out byte[] data)
        {
            data = new byte[size];
            for (int i = 0; i < size; i++)
            {
                data[i] = (byte)(i * 7 + (i >> 8) + 1);
            }
            string path = Path.Combine(Path.GetTempPath(), "RallaRixTest_" + size + ".bin");
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        // The storages as the exchange storage writes them: <Exchanges><ExchangeStorage>...</ExchangeStorage>...</Exchanges>.
        public static XElement Xml(IEnumerable<IExchangeStorage> storages)
        {
            MSXML2.DOMDocumentClass document = new MSXML2.DOMDocumentClass();
            document.loadXML("<Exchanges />");
            foreach (IExchangeStorage storage in storages)
            {
                document.firstChild.appendChild((MSXML2.IXMLDOMNode)storage.GetTypeXmlDomNode());
            }
            string path = Path.GetTempFileName();
            document.save(path);
            return XElement.Load(path);
        }

        // The script lines (request events) and the requests' data, in order.
        public static List<string> Scripts(XElement xml)
        {
            return xml.Descendants("ScriptEvent").Where(e => (string)e.Attribute("Name") == Text(5318)).Select(e => e.Value).ToList();
        }

        public static List<string> Requests(XElement xml)
        {
            return xml.Descendants("Request").Select(r => (string)r.Attribute("SID") + ":" + (string)r.Attribute("Data")).ToList();
        }

        public static string Hex(byte[] data, int offset, int length)
        {
            return BitConverter.ToString(data, offset, length).Replace("-", "");
        }

        // Answers the modal dialogs that the action opens, in order: each answer gets the dialog and its
        // text (a message box's text, else the form's caption) and sets the dialog's result.
        public static List<string> Answer(Action action, params Action<Form>[] answers)
        {
            List<string> seen = new List<string>();
            int next = 0;
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (!form.Modal || form.Tag as string == "answered")
                    {
                        continue;
                    }
                    form.Tag = "answered";
                    seen.Add(DialogText(form));
                    if (next < answers.Length)
                    {
                        answers[next++](form);
                    }
                    else
                    {
                        form.DialogResult = DialogResult.Cancel;
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            return seen;
        }

        public static Action<Form> Press(DialogResult result)
        {
            return form => form.DialogResult = result;
        }

        public static string DialogText(Form form)
        {
            FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field != null ? (string)field.GetValue(form) : form.Text;
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }
    }
}
