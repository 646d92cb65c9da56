// STAND-IN (see UsbBus.cs): the numbered parameters of a simulated device that answers them, as the
// bases that the device manager library (GNDeviceManager) reads and writes do. They come from the
// device's parameter elements in the device file: a bool, int, text or hex value, or none for a
// command. A write of the factory default parameter restores the values the device file gave; a
// change that the device makes itself (battery, docking, line) is announced to listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SimulatedUsbBus
{
    public partial class SimulatedDevice
    {
        /// <summary>The parameter whose write restores the device's own values (factory default).</summary>
        private const int FactoryDefaultParameter = 5048;

        private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        private readonly Dictionary<int, object> parameterDefaults = new Dictionary<int, object>();
        private readonly List<int> commandsReceived = new List<int>();

        /// <summary>Raised with the parameter id and its new value after a parameter changes.</summary>
        public event Action<int, object> ParameterChanged;

        public IList<int> ParameterIds
        {
            get { lock (sync) return parameters.Keys.ToList(); }
        }

        public bool HasParameter(int id)
        {
            lock (sync) return parameters.ContainsKey(id);
        }

        /// <summary>The value of a parameter: bool, int, string or byte[]; null for a command or one it does not hold.</summary>
        public object GetParameter(int id)
        {
            lock (sync)
            {
                object value;
                return parameters.TryGetValue(id, out value) ? value : null;
            }
        }

        /// <summary>A change the device makes itself (battery, docking, line): announced to listeners.</summary>
        public void SetParameter(int id, object value)
        {
            lock (sync) parameters[id] = value;
            ParameterChanged?.Invoke(id, value);
        }

        /// <summary>A write from the host.</summary>
        public void WriteParameter(int id, object value)
        {
            lock (sync)
            {
                if (id == FactoryDefaultParameter)
                {
                    foreach (var saved in parameterDefaults) parameters[saved.Key] = saved.Value;
                }
                parameters[id] = value;
            }
        }

        public void SendCommand(int id)
        {
            lock (sync) commandsReceived.Add(id);
        }

        /// <summary>Whether the device has received the command.</summary>
        public bool HasReceivedCommand(int id)
        {
            lock (sync) return commandsReceived.Contains(id);
        }

        private void ReadParameters(XElement element)
        {
            foreach (var parameter in element.Elements("parameter"))
            {
                var id = UsbBus.Number(parameter.Attribute("id"));
                object value = parameter.Attribute("bool") != null ? (bool)parameter.Attribute("bool")
                    : parameter.Attribute("int") != null ? UsbBus.Number(parameter.Attribute("int"))
                    : parameter.Attribute("text") != null ? (string)parameter.Attribute("text")
                    : parameter.Attribute("hex") != null ? (object)ValueBytes(parameter)
                    : null;
                parameters[id] = parameterDefaults[id] = value;
            }
        }
    }
}
