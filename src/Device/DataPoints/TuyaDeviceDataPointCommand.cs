/*
 * Describes one command a data point accepts: a name, an integer value, optional data text and a
 * sort position, all fixed at construction. Two commands compare equal by name and value alone.
 */
using System;

using Hjson;
using Newtonsoft.Json;


namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceDataPointCommand
    {
        public string CommandName { get; private set; }
        public int CommandValue { get; private set; }
        public string CommandData { get; private set; }
        public int SortOrder { get; private set; }

        internal TuyaDeviceDataPointCommand(string commandName, int commandValue, string commandData, int sortOrder)
        {
            // Nulls become empty strings, so GetHashCode and Equals never dereference a null name.
            CommandName = commandName ?? string.Empty;
            CommandValue = commandValue;
            CommandData = commandData ?? string.Empty;
            SortOrder = sortOrder;
        }

        /// <summary>
        /// Equals and the hash both use CommandName and CommandValue.
        /// </summary>
        public override int GetHashCode()
        {
            return CommandName.GetHashCode() ^ CommandValue.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // The runtime types must match exactly, so an instance of a derived type never equals
            // a base instance.
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            return Equals(obj as TuyaDeviceDataPointCommand);
        }

        public bool Equals(TuyaDeviceDataPointCommand that)
        {
            if (that == null || CommandName != that.CommandName)
            {
                return false;
            }
            if (CommandValue != that.CommandValue)
            {
                return false;
            }
            return true;
        }

    }
}
