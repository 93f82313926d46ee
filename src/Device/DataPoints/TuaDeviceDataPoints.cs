/*
 * Keeps a device's data points in a collection keyed by each point's DataPointIndex, and turns
 * incoming status values or pending edits into lists of (index, before, after) tuples.
 * ProcessUpdates hands each incoming value to the matching point's ProcessUpdate. GetChanges asks
 * each non-command point for its pending change. A static constructor loads DataPointRules once,
 * for all instances, from an embedded Hjson resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Hjson;
using Newtonsoft.Json;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuaDeviceDataPoints : System.Collections.ObjectModel.KeyedCollection<int, TuyaDeviceDataPoint>
    {
        /// <summary>
        /// Stays null if loading the resource fails, because the static constructor only writes the
        /// exception to the console; readers must allow for null.
        /// </summary>
        internal static List<Dictionary<string, object>> DataPointRules;

        static TuaDeviceDataPoints()
        {
            try
            {
                // The Hjson is turned back into plain JSON text with ToString so Json.NET can
                // deserialise it into a list of dictionaries; TuyaClient.ExpandJson then runs on
                // that list.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"TuyaSmart.Resources.DataPointRules.hjson"))
                {
                    DataPointRules = TuyaClient.ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(HjsonValue.Load(s).ToString()));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception loading rules {0}", e);
            }
        }

        /// <summary>
        /// KeyedCollection indexes by this key, so adding a second point with the same
        /// DataPointIndex throws ArgumentException.
        /// </summary>
        protected override int GetKeyForItem(TuyaDeviceDataPoint item)
        {
            return item.DataPointIndex;
        }

        internal System.Collections.Generic.IList<Tuple<int, object, object>> ProcessUpdates(
            TuyaDevice tuyaDevice,
            Dictionary<string, object> dps)
        {
            System.Collections.Generic.List<Tuple<int, object, object>> changes = null;

            foreach (var kvp in dps)
            {
                int dataPointIndex;
                // Keys arrive as strings such as "1" or "20"; a key that is not an integer, or an
                // index with no matching point, is skipped silently.
                if (int.TryParse(kvp.Key, out dataPointIndex))
                {
                    if (this.Contains(dataPointIndex))
                    {
                        (bool changed, object before, object after) = this[dataPointIndex].ProcessUpdate(tuyaDevice, kvp.Value.ToString());
                        if (changed)
                        {
                            // The list is created lazily, so the method returns null, not an empty
                            // list, when no point reports a change.
                            if (changes == null)
                            {
                                changes = new List<Tuple<int, object, object>>();
                            }
                            changes.Add(new Tuple<int, object, object>(dataPointIndex, before, after));
                        }
                    }
                }
            }
            return changes;
        }

        internal System.Collections.Generic.IList<Tuple<int, object, object>> GetChanges(TuyaDevice tuyaDevice, TuyaDeviceApplyDataPointsEnum whichDataPoints)
        {
            System.Collections.Generic.List<Tuple<int, object, object>> changes = null;
            foreach (var dataPoint in this)
            {
                if (dataPoint.DataPointType != TuyaDeviceDataPointTypeEnum.Command)
                {
                    (bool hasChange, object before, object after) = dataPoint.GetChange(tuyaDevice);
                    // In All mode every non-command point is listed whether or not it changed; in
                    // Changed mode only points reporting a change go on.
                    if (hasChange || whichDataPoints == TuyaDeviceApplyDataPointsEnum.All)
                    {
                        // The list is allocated before the Changed-mode filter. Changed mode can
                        // therefore return an empty list, when points report a change but each
                        // before equals after. It returns null when no point qualifies at all.
                        if (changes == null)
                        {
                            changes = new List<Tuple<int, object, object>>();
                        }
                        if (whichDataPoints == TuyaDeviceApplyDataPointsEnum.Changed)
                        {
                            if (before != after)
                            {
                                // ugly but when newly queued for saving, before and after are the same value i.e. they haven't been changed yet
                                changes.Add(new Tuple<int, object, object>(dataPoint.DataPointIndex, before, after));
                            }
                        }
                        else
                        {
                            changes.Add(new Tuple<int, object, object>(dataPoint.DataPointIndex, before, after));
                        }
                    }
                }
            }
            return changes;
        }

        public bool TryGetDataPoint(int index, out TuyaDeviceDataPoint tuyaDeviceDataPoint)
        {
            if (Contains(index))
            {
                tuyaDeviceDataPoint = this[index];
                return true;
            }
            tuyaDeviceDataPoint = null;
            return false;
        }
    }
}
