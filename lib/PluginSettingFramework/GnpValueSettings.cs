/*
 * The kinds of GN protocol settings: an on/off value, a choice from a list, a text, and a
 * read-only text. The bool, list and text kinds keep the value last read from or written to the device, so that a new
 * value counts as unwritten only when it differs from the device's; a write raises
 * SettingValueChanged. A family's setting gives the descriptor, its parameter id and the device
 * read and write.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using GnProtocol;

namespace PluginSettingFramework
{
    public abstract class GnpBoolSetting : GnpSetting
    {
        /// <summary>
        /// The device's value as last read or written; SetValue compares each new value against it.
        /// </summary>
        private bool lastReadOrWrittenValue;

        protected GnpBoolSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress, int parameterId, Guid id, string name, string helpText)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = parameterId;
            DevicePluginSetting = new Setting(id, name, helpText, true, false, false, true, new BoolSettingValue(false));
        }

        protected abstract bool ReadFromDevice();

        protected abstract void WriteToDevice(bool value);

        public override IBaseSettingValue Read()
        {
            // The value is recorded before SetValue, so the comparison there finds no difference:
            // read true, then SetValue(true), and HasUnwrittenValue is false.
            lastReadOrWrittenValue = ReadFromDevice();
            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Setting the device's value back clears the flag again. After reading false, setting
            // true makes it unwritten, and setting false again makes it written.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newSettingValue = (BoolSettingValue)DevicePluginSetting.Value;
            // If WriteToDevice throws, the last value and the flag keep their state and no event
            // is raised.
            WriteToDevice(newSettingValue.Value);
            lastReadOrWrittenValue = newSettingValue.Value;
            HasUnwrittenValue = false;
            // Listeners hear of the change only after WriteToDevice has returned.
            OnSettingValueChanged(this, newSettingValue);
        }
    }

    /// <summary>A choice whose entries the device knows by the byte at the same place in deviceValues.</summary>
    public abstract class GnpListSetting : GnpSetting
    {
        /// <summary>
        /// valueNames[i] is shown for the device byte deviceValues[i], so both must list the same
        /// entries in the same order.
        /// </summary>
        private readonly List<string> valueNames;
        private readonly byte[] deviceValues;
        private string lastReadOrWrittenValue;

        protected GnpListSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress, int parameterId, Guid id, string name, string helpText,
            string[] valueNames, byte[] deviceValues)
            : base(gnProtocol, gnpDestinationAddress)
        {
            this.valueNames = new List<string>(valueNames);
            this.deviceValues = deviceValues;
            ParameterId = parameterId;
            // The first name is the value until the first read.
            DevicePluginSetting = new Setting(id, name, helpText, true, false, false, true, new ListSettingValue(this.valueNames, valueNames[0]));
        }

        protected abstract byte ReadFromDevice();

        protected abstract void WriteToDevice(byte value);

        public override IBaseSettingValue Read()
        {
            // The device byte must be one of deviceValues. With deviceValues {0, 1, 2} and names
            // {Normal, Bass, Treble}, byte 2 gives index 2, Treble.
            lastReadOrWrittenValue = valueNames[Array.IndexOf(deviceValues, ReadFromDevice())];
            SetValue(new ListSettingValue(valueNames, lastReadOrWrittenValue));
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Names are compared as strings, by value.
            HasUnwrittenValue = lastReadOrWrittenValue != ((ListSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newSettingValue = (ListSettingValue)DevicePluginSetting.Value;
            // The reverse lookup: Bass sits at index 1 of the names, so deviceValues[1] is sent.
            WriteToDevice(deviceValues[valueNames.IndexOf(newSettingValue.Value)]);
            lastReadOrWrittenValue = newSettingValue.Value;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, newSettingValue);
        }
    }

    /// <summary>A text the user enters, within the bounds and pattern that TextSettingValue carries.</summary>
    public abstract class GnpTextSetting : GnpSetting
    {
        private readonly int minLength;
        private readonly int maxLength;
        private readonly string regexPattern;
        private readonly string regexPatternErrorMessage;
        /// <summary>
        /// Null until the first read or write, so until then any non-null value counts as
        /// unwritten.
        /// </summary>
        private string lastReadOrWrittenValue;

        protected GnpTextSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress, int parameterId, Guid id, string name, string helpText,
            int minLength, int maxLength, string regexPattern, string regexPatternErrorMessage)
            : base(gnProtocol, gnpDestinationAddress)
        {
            this.minLength = minLength;
            this.maxLength = maxLength;
            this.regexPattern = regexPattern;
            this.regexPatternErrorMessage = regexPatternErrorMessage;
            ParameterId = parameterId;
            // "None" is shown until the first read.
            DevicePluginSetting = new Setting(id, name, helpText, true, false, false, true, TextValue("None"));
        }

        protected abstract string ReadFromDevice();

        protected abstract void WriteToDevice(string value);

        /// <summary>
        /// Every value this setting builds carries the bounds, pattern and error message given to
        /// the constructor.
        /// </summary>
        private TextSettingValue TextValue(string value) => new TextSettingValue(value, minLength, maxLength, regexPattern, regexPatternErrorMessage);

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = ReadFromDevice();
            SetValue(TextValue(lastReadOrWrittenValue));
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((TextSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newValue = ((TextSettingValue)DevicePluginSetting.Value).Value;
            WriteToDevice(newValue);
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            // The event carries the stored setting value itself.
            OnSettingValueChanged(this, DevicePluginSetting.Value);
        }
    }

    /// <summary>A read-only text the device tells; defaultText until the first read.</summary>
    public abstract class GnpStaticTextSetting : GnpSetting
    {
        protected GnpStaticTextSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress, Guid id, string name, string helpText, string defaultText)
            : base(gnProtocol, gnpDestinationAddress)
        {
            // No Write or SetValue is overridden here, so the value changes only through Read and
            // the base SetValue.
            IsReadOnly = true;
            DevicePluginSetting = new Setting(id, name, helpText, true, false, false, false, new StaticTextSettingValue(defaultText));
        }

        protected abstract string ReadFromDevice();

        public override IBaseSettingValue Read()
        {
            // The text the device returns replaces the default text.
            SetValue(new StaticTextSettingValue(ReadFromDevice()));
            return DevicePluginSetting.Value;
        }
    }
}
