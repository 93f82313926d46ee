/*
 * Command data point that maps a named or numbered command onto values for other data points.
 * Setting NewValue looks the command up by name, then by integer value, and records the given
 * text. It then assigns each index:value pair from the command's data to the matching data point
 * in the shared collection. TryParse rejects every string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using TuyaSmart.Util;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceCommandDataPoint : TuyaDeviceDataPoint
    {
        public ReadOnlyCollection<TuyaDeviceDataPointCommand> Commands { get; private set; }

        private TuaDeviceDataPoints TuaDeviceDataPoints { get; set; }
        private GenericKeyedCollection<string, TuyaDeviceDataPointCommand> NameToCommand { get; set; }
        private GenericKeyedCollection<int, TuyaDeviceDataPointCommand> ValueToCommand { get; set; }

        internal TuyaDeviceCommandDataPoint(int dataPointIndex, TuaDeviceDataPoints tuaDeviceDataPoints, IList<TuyaDeviceDataPointCommand> commands) : base(dataPointIndex, TuyaDeviceDataPointTypeEnum.Command, "CpsCommand", "rw", string.Empty, false)
        {
            TuaDeviceDataPoints = tuaDeviceDataPoints;

            Commands = new ReadOnlyCollection<TuyaDeviceDataPointCommand>(commands);

            // Two lookups over the same commands, one by name and one by integer value.
            NameToCommand = new GenericKeyedCollection<string, TuyaDeviceDataPointCommand>(command => command.CommandName);
            ValueToCommand = new GenericKeyedCollection<int, TuyaDeviceDataPointCommand>(command => command.CommandValue);

            foreach (var command in commands)
            {
                NameToCommand.Add(command);
                ValueToCommand.Add(command);
            }
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // The key selectors are assigned again after deserialization so that lookups by name
            // and by value work on a deserialized instance.
            NameToCommand.SetGetKeyForItemFunc(command => command.CommandName);
            ValueToCommand.SetGetKeyForItemFunc(command => command.CommandValue);
        }

        public override object NewValue
        {
            get
            {
                return base.NewValue;
            }

            set
            {
                var commandName = value.ToString();
                TuyaDeviceDataPointCommand command = null;

                // A name match wins. Numeric text is tried as a command value only when no command
                // has that name.
                if (NameToCommand.Contains(commandName)) command = NameToCommand[commandName];
                if (command == null)
                {
                    int commandValue;
                    if (int.TryParse(commandName, out commandValue))
                    {
                        if (ValueToCommand.Contains(commandValue))
                            command = ValueToCommand[commandValue];
                    }
                }

                // An unknown command is ignored, leaving NewValue and every other data point
                // unchanged.
                if (command == null) return; // Not found?

                // The text is stored as given, so "3" stays "3" even when it matched a command by
                // value.
                base.NewValue = commandName;

                // CommandData is a comma-separated list of index:value pairs, so "1:true,3:50"
                // sets data point 1 to "true" and data point 3 to "50". Splitting only at the
                // first colon keeps any later colons in the value.
                var pairs = command.CommandData.Split(',');

                foreach (var pair in pairs)
                {
                    var nameValuePair = pair.Split(new[] { ':' }, 2);
                    int dataPointIndex;

                    if (int.TryParse(nameValuePair[0], out dataPointIndex))
                    {
                        // Pairs whose index is not a number or is not in the collection are
                        // skipped.
                        if (this.TuaDeviceDataPoints.Contains(dataPointIndex) == false) continue;

                        this.TuaDeviceDataPoints[dataPointIndex].NewValue = nameValuePair[1];
                    }
                }
            }
        }

        internal override bool TryParse(string value, out object result)
        {
            result = null;
            return false;
        }
    }
}
