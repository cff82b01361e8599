// Stand-in for the maker's COM library ECUConfiguratorLib (protocol configuration), which is not
// available here. A plain stand-in: the protocol loaded from a protocol settings text, its script
// host filled with the settings' variables, and its response parameters, whose listeners are told
// when a value is set.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using ScriptAPILib;

namespace ECUConfiguratorLib
{
    public delegate void ResponseParameterListener(int index, object value, double time);

    public interface IScript
    {
        object ScriptHost { get; }
    }

    public interface IParametersList
    {
        uint count { get; }
        object get_Items(uint index);
        object ItemByName(string name);
    }

    public interface IParameters
    {
        IParametersList ParametersList { get; }
    }

    public interface IProtocol
    {
        IScript Script { get; }
        IParameters Parameters { get; }
    }

    public interface IResponseParameter
    {
        object value { get; set; }
        string Abbreviation { get; }
        void AddListener(string name, ResponseParameterListener listener);
        void RemoveListener(string name);
    }

    public interface CoResponseParameter : IResponseParameter
    {
        bool IsActive { get; }
    }

    public class CoResponseParameterClass : CoResponseParameter
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Dictionary<string, ResponseParameterListener> listeners = new Dictionary<string, ResponseParameterListener>();
        private readonly int index;
        private object currentValue;

        internal CoResponseParameterClass(int index, string name, string abbreviation)
        {
            this.index = index;
            Name = name;
            Abbreviation = abbreviation;
        }

        internal string Name { get; }

        public string Abbreviation { get; }

        public bool IsActive => listeners.Count > 0;

        public object value
        {
            get => currentValue;
            set
            {
                currentValue = value;
                foreach (ResponseParameterListener listener in listeners.Values.ToArray())
                {
                    listener(index, value, clock.Elapsed.TotalSeconds);
                }
            }
        }

        public void AddListener(string name, ResponseParameterListener listener)
        {
            listeners[name] = listener;
        }

        public void RemoveListener(string name)
        {
            listeners.Remove(name);
        }
    }

    public class CoProtocolClass : IProtocol, IScript, IParameters, IParametersList
    {
        private readonly List<CoResponseParameterClass> parameters = new List<CoResponseParameterClass>();
        private readonly CoScriptHostClass scriptHost = new CoScriptHostClass();

        internal CoProtocolClass(XElement settings)
        {
            foreach (XElement parameter in settings.Elements("ResponseParameter"))
            {
                parameters.Add(new CoResponseParameterClass(parameters.Count, (string)parameter.Attribute("Name"), (string)parameter.Attribute("Abbreviation")));
            }
            foreach (XElement variable in settings.Elements("Variable"))
            {
                scriptHost.Evaluate((string)variable.Attribute("Name") + " = " + (string)variable.Attribute("Value"), 0);
            }
        }

        public IScript Script => this;

        public IParameters Parameters => this;

        public object ScriptHost => scriptHost;

        public IParametersList ParametersList => this;

        public uint count => (uint)parameters.Count;

        public object get_Items(uint index)
        {
            return parameters[(int)index];
        }

        public object ItemByName(string name)
        {
            return parameters.FirstOrDefault(parameter => parameter.Name == name) ?? throw new ArgumentException(name);
        }
    }
}
