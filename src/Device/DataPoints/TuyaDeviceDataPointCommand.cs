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
            // Null names and data become empty strings so that hashing and comparing never meet a
            // null.
            CommandName = commandName ?? string.Empty;
            CommandValue = commandValue;
            CommandData = commandData ?? string.Empty;
            SortOrder = sortOrder;
        }

        /// <summary>
        /// Equals compares CommandName and CommandValue, while the hash uses CommandName and
        /// CommandData. Two commands can be equal but have different hashes, so hashed collections
        /// may not treat them as equal.
        /// </summary>
        public override int GetHashCode()
        {
            return CommandName.GetHashCode() ^ CommandData.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            return Equals(obj as TuyaDeviceDataPointCommand);
        }

        public bool Equals(TuyaDeviceDataPointCommand that)
        {
            // Equals(TuyaDeviceDataPointCommand) reads from 'that' without a null check, so
            // passing null throws.
            if (CommandName != that.CommandName)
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
