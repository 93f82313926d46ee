/*
 * Abstract base for one device data point: it holds the point's index and schema metadata, the
 * value last seen from the device, and a pending value to send. ProcessUpdate applies values
 * reported by the device, and GetChange takes a pending write set through NewValue and commits it.
 * GetChange also stamps the time, so ProcessUpdate drops differing reports for 500 ms afterwards.
 * ProcessSchema builds concrete points from a schema by property type, then
 * ProcessVirtualDataPoints checks the static rule sets against them and may add one command point
 * at index int.MinValue. Equality and hashing use the index alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TuyaSmart.Device.DataPoints
{
  [Serializable]
  public abstract class TuyaDeviceDataPoint
  {
    #region Fields
    /// <summary>
    /// Marker that ReplaceRGBTOHSV searches for; the full form in command text is
    /// "$$RGBTOHSV(r,g,b)".
    /// </summary>
    private const string RGBTOHSV = "$$RGBTOHSV(";
    #endregion

    #region Properties
    public int DataPointIndex
    {
      get;
      private set;
    }
    public TuyaDeviceDataPointTypeEnum DataPointType
    {
      get;
      protected set;
    }
    public string Code
    {
      get;
      private set;
    }
    public string Mode
    {
      get;
      private set;
    }
    public string IconName
    {
      get;
      private set;
    }
    public bool Passive
    {
      get;
      private set;
    }
    public object CurrentValue
    {
      get;
      protected set;
    }
    private object newValueInternal
    {
      get;
      set;
    }
    /// <summary>
    /// The setter keeps a value only when Mode is exactly "rw"; for any other mode the write is
    /// silently dropped and LastSetValue keeps its old value.
    /// </summary>
    public virtual object NewValue
    {
      get
        {
          return this.newValueInternal;
        }
      set
        {
          if (this.Mode == "rw")
          {
            this.newValueInternal = value;
            this.LastSetValue = value;
          }
        }
    }
    public virtual object LastSetValue
    {
      get;
      protected set;
    }
    /// <summary>
    /// While positive, each call to ProcessUpdate uses up one unit and discards that report; for
    /// example, a count of 2 drops the next two reports whatever their content.
    /// </summary>
    protected long CurrentValueStatusIgnoreCount
    {
      get;
      set;
    }
    /// <summary>
    /// Window in milliseconds, after GetChange commits a value, in which ProcessUpdate ignores
    /// reports that differ from the committed value.
    /// </summary>
    protected long AFTER_TRANSMIT_IGNORE_TIME_MILLIS
    {
      get;
      private set;
    } = 500L;
    /// <summary>
    /// Starts at MinValue so the first report is never inside the ignore window.
    /// </summary>
    protected DateTime CurrentValueLastChanged
    {
      get;
      set;
    } = DateTime.MinValue;
    #endregion
    #region Initialization
    protected TuyaDeviceDataPoint(int dataPointIndex, TuyaDeviceDataPointTypeEnum dataPointType, string code, string mode, string iconName, bool passive)
    {
      this.DataPointIndex = dataPointIndex;
      this.DataPointType = dataPointType;
      this.Code = code;
      this.Mode = mode;
      this.IconName = iconName;
      this.Passive = passive;
    }
    /// <summary>
    /// Missing keys fall back to defaults, and a missing, null or blank mode becomes "rw". The
    /// dynamic casts mean an entry of the wrong type, such as a string under "passive", fails at
    /// run time.
    /// </summary>
    protected TuyaDeviceDataPoint(int dataPointIndex, TuyaDeviceDataPointTypeEnum dataPointType, Dictionary<string, object> dpSchema)
    {
      this.DataPointIndex = dataPointIndex;
      this.DataPointType = dataPointType;
      this.Code = (dynamic)(dpSchema.ContainsKey("code") ? dpSchema["code"] : string.Empty);
      this.Mode = (dynamic)(dpSchema.ContainsKey("mode") ? dpSchema["mode"] : "rw");
      if (string.IsNullOrWhiteSpace(this.Mode))
      {
        this.Mode = "rw";
      }
      this.IconName = (dynamic)(dpSchema.ContainsKey("iconname") ? dpSchema["iconname"] : string.Empty);
      this.Passive = (dynamic)(dpSchema.ContainsKey("passive") ? dpSchema["passive"] : false);
    }
    /// <summary>
    /// Another data point is compared by its index; any other obj is compared with the index
    /// itself, so a boxed int equal to DataPointIndex matches too.
    /// </summary>
    public override bool Equals(object obj)
    {
      return obj is TuyaDeviceDataPoint dataPoint ? this.Equals(dataPoint) : this.DataPointIndex.Equals(obj);
    }
    public bool Equals(TuyaDeviceDataPoint obj)
    {
      return obj != null && this.DataPointIndex.Equals(obj.DataPointIndex);
    }
    public override int GetHashCode()
    {
      return this.DataPointIndex.GetHashCode();
    }
    #endregion
    #region Methods
    /// <summary>
    /// Turns text into the typed value; on success the result must be non-null, because both
    /// callers call Equals on it.
    /// </summary>
    internal abstract bool TryParse(string value, out object result);
    /// <summary>
    /// Returns (changed, new value, previous value). The checks run in order: ignore count, parse,
    /// equality, transmit window; any of them returns false with CurrentValue in both slots. With
    /// no earlier value the previous slot equals the new one, so a first report of 5 gives (true,
    /// 5, 5).
    /// </summary>
    internal virtual (bool, object, object) ProcessUpdate(TuyaDevice tuyaDevice, string value)
    {
      // The first test keeps the count from being decremented below zero; the post-decrement then
      // uses up one ignored report.
      if (this.CurrentValueStatusIgnoreCount > 0L && this.CurrentValueStatusIgnoreCount-- > 0L)
      {
        return (false, this.CurrentValue, this.CurrentValue);
      }
      if (!this.TryParse(value, out var result))
      {
        return (false, this.CurrentValue, this.CurrentValue);
      }
      if (result.Equals(this.CurrentValue))
      {
        return (false, this.CurrentValue, this.CurrentValue);
      }
      // Math.Abs also treats a clock that moved backwards by up to 500 ms as inside the window.
      if (Math.Abs((DateTime.UtcNow - this.CurrentValueLastChanged).TotalMilliseconds) <= this.AFTER_TRANSMIT_IGNORE_TIME_MILLIS)
      {
        Console.WriteLine("DP{0} Ignoring change due to transmit just ocuring", this.DataPointIndex);
        return (false, this.CurrentValue, this.CurrentValue);
      }
      var previousValue = this.CurrentValue ?? result;
      this.CurrentValue = result;
      return (true, result, previousValue);
    }
    /// <summary>
    /// Unlike ProcessUpdate, this returns true even when the parsed value equals CurrentValue, but
    /// in that case it does not restart the ignore window. The pending object goes through ToString
    /// and TryParse, so any type with a parsable text form is accepted.
    /// </summary>
    internal virtual (bool, object, object) GetChange(TuyaDevice tuyaDevice)
    {
      // Here any mode containing "w" passes, while the NewValue setter stores values only for the
      // exact mode "rw".
      if (!this.Mode.Contains("w"))
      {
        return (false, this.CurrentValue, this.CurrentValue);
      }
      if (this.NewValue == null)
      {
        return (false, this.CurrentValue, this.CurrentValue);
      }
      var newValue = this.NewValue;
      // The pending value is cleared before it is parsed, so a value that fails to parse is
      // dropped, not retried. LastSetValue keeps it.
      this.newValueInternal = null;
      if (!this.TryParse(newValue.ToString(), out var result))
      {
        return (false, this.CurrentValue, this.CurrentValue);
      }
      if (result.Equals(this.CurrentValue))
      {
        return (true, this.CurrentValue, this.CurrentValue);
      }
      var previousValue = this.CurrentValue ?? result;
      this.CurrentValue = result;
      // Opens the window in which ProcessUpdate drops differing device reports.
      this.CurrentValueLastChanged = DateTime.UtcNow;
      Console.WriteLine("TuyaID:{0} DP:{1} Changing from {2} to {3}", tuyaDevice.Id, this.DataPointIndex, previousValue, result);
      return (true, result, previousValue);
    }
    /// <summary>
    /// Each schema entry needs "id", "code" and "property" with a "type". Errors inside one entry
    /// are caught and logged, so only that entry is skipped, but a missing "schema" key or an
    /// element that is not a dictionary throws out of the method.
    /// </summary>
    internal static void ProcessSchema(Dictionary<string, object> schemaInfo, TuaDeviceDataPoints dataPoints)
    {
      foreach (Dictionary<string, dynamic> dpSchema in (IEnumerable)schemaInfo["schema"])
      {
        try
        {
          int dataPointId = (int)dpSchema["id"];
          dynamic code = dpSchema["code"];
          Console.WriteLine("Processing DP{0} code={1}", dataPointId.ToString(), code.ToString());
          dynamic property = dpSchema["property"];
          if (property["type"] == "bool")
          {
            dataPoints.Add(new TuyaDeviceBooleanDataPoint(dataPointId, dpSchema, property));
          }
          else if (property["type"] == "value")
          {
            dataPoints.Add(new TuyaDeviceValueDataPoint(dataPointId, dpSchema, property));
          }
          else if (property["type"] == "enum")
          {
            dataPoints.Add(new TuyaDeviceEnumDataPoint(dataPointId, dpSchema, property));
          }
          else if (property["type"] == "string")
          {
            // For example, code "colour_data" always becomes an RGB/HSV point, and "scene_data"
            // does only with desc "rgbhsv". "cycleTime" with maxlen 255 becomes a schedule point,
            // and any other string becomes a plain string point.
            if (code.ToString() == "colour_data")
            {
              dataPoints.Add(new TuyaDeviceRgbHsvDataPoint(dataPointId, dpSchema, property));
            }
            else if (dpSchema.ContainsKey("desc") && dpSchema["desc"] == "rgbhsv" && code.ToString().EndsWith("_data"))
            {
              dataPoints.Add(new TuyaDeviceRgbHsvDataPoint(dataPointId, dpSchema, property));
            }
            else
            {
              dynamic isSchedule = property.ContainsKey("maxlen") && (int)property["maxlen"] == 255 &&
                (code == "normalTime" || code == "randomTime" || code == "cycleTime");
              if (isSchedule)
              {
                dataPoints.Add(new TuyaDeviceScheduleDataPoint(dataPointId, dpSchema, property));
              }
              else
              {
                dataPoints.Add(new TuyaDeviceStringDataPoint(dataPointId, dpSchema, property));
              }
            }
          }
          else if (property["type"] == "bitmap")
          {
            dataPoints.Add(new TuyaDeviceBitmapDataPoint(dataPointId, dpSchema, property));
          }
          else
          {
            Console.WriteLine("Unsupported DP type {0}", property["type"]);
          }
        }
        catch
        {
          Console.WriteLine("Error processing DP");
        }
      }
      // Runs after every real point has been added, so rules can match any of them.
      TuyaDeviceDataPoint.ProcessVirtualDataPoints(dataPoints);
      foreach (TuyaDeviceDataPoint dp in dataPoints)
      {
        Console.WriteLine("dp=" + dp);
      }
    }
    /// <summary>
    /// Each rule set adds its commands only when all of its rules match. A command name is taken
    /// from the first rule set that supplies it. The value counter runs across all rule sets:
    /// commands A, B with value 10, then C get 0, 10 and 11. A command without "sort" inherits the
    /// previous sort order.
    /// </summary>
    private static void ProcessVirtualDataPoints(TuaDeviceDataPoints dataPoints)
    {
      if (TuaDeviceDataPoints.DataPointRules == null)
      {
        return;
      }
      HashSet<string> commandNames = new HashSet<string>();
      List<TuyaDeviceDataPointCommand> commands = new List<TuyaDeviceDataPointCommand>();
      int value = 0;
      int sortOrder = 0;
      foreach (Dictionary<string, dynamic> dataPointRule in TuaDeviceDataPoints.DataPointRules)
      {
        int matchedRules = 0;
        Dictionary<string, List<string>> variables = new Dictionary<string, List<string>>();
        foreach (Dictionary<string, object> rule in (IEnumerable)dataPointRule["rules"])
        {
          if (!TuyaDeviceDataPoint.ProcessVirtualDataPointsRule(rule, dataPoints, variables))
          {
            break;
          }
          matchedRules++;
        }
        // The loop stops at the first failing rule, so only a full match reaches the count; an
        // empty rules list matches trivially, since 0 equals 0.
        if (matchedRules == dataPointRule["rules"].Count)
        {
          foreach (Dictionary<string, dynamic> commandInfo in (IEnumerable)dataPointRule["commands"])
          {
            if (commandInfo.ContainsKey("name") && commandInfo.ContainsKey("command"))
            {
              if (!commandNames.Contains(commandInfo["name"].ToString()))
              {
                string command = (string)commandInfo["command"];
                // Replaces well-formed markers one at a time and stops at the first malformed one,
                // so any marker after it is left as text.
                while (TuyaDeviceDataPoint.ReplaceRGBTOHSV(ref command))
                {
                }
                // The command is repeated once per matched index and joined with commas: variable
                // "$X" with ["3","4"] turns "{$X:1}" into "{3:1},{4:1}". Variables are applied one
                // after another to the expanded text, so two variables give every combination.
                if (variables.Count > 0)
                {
                  foreach (KeyValuePair<string, List<string>> item in variables)
                  {
                    if (command.IndexOf(item.Key, StringComparison.InvariantCulture) >= 0)
                    {
                      StringBuilder stringBuilder = new StringBuilder();
                      foreach (string variableValue in item.Value)
                      {
                        if (stringBuilder.Length > 0)
                        {
                          stringBuilder.Append(',');
                        }
                        stringBuilder.Append(command.Replace(item.Key, variableValue));
                      }
                      command = stringBuilder.ToString();
                    }
                  }
                }
                if (commandInfo.ContainsKey("value"))
                {
                  if (!int.TryParse(commandInfo["value"].ToString(), out int parsedValue))
                  {
                    // A value or sort that is not an integer drops the whole command, and a
                    // failed parse leaves its counter as it was.
                    continue;
                  }
                  value = parsedValue;
                }
                if (commandInfo.ContainsKey("sort"))
                {
                  if (!int.TryParse(commandInfo["sort"].ToString(), out int parsedSort))
                  {
                    continue;
                  }
                  sortOrder = parsedSort;
                }
                commands.Add(new TuyaDeviceDataPointCommand(commandInfo["name"].ToString(), value, command, sortOrder));
                commandNames.Add(commandInfo["name"].ToString());
                value++;
              }
            }
          }
        }
      }
      if (commands.Count > 0)
      {
        // The OrderBy is stable, so commands with equal SortOrder keep the order in which they
        // were added.
        dataPoints.Add(new TuyaDeviceCommandDataPoint(int.MinValue, dataPoints, (from o in commands
                                                                                 orderby o.SortOrder
                                                                                 select o).ToList()));
      }
    }

    /// <summary>
    /// A rule with an "id" fails when no point has that index. With "code" as well, the code must
    /// match, and without "id" it is matched as a pattern against all points. A rule with neither
    /// key always matches.
    /// </summary>
    private static bool ProcessVirtualDataPointsRule(Dictionary<string, dynamic> rule, TuaDeviceDataPoints dataPoints, Dictionary<string, List<string>> variables)
    {
      int dataPointId = int.MinValue;
      if (rule.ContainsKey("id"))
      {
        dataPointId = (int)rule["id"];
        if (dataPoints.Contains(dataPointId) == false)
        {
          return false;
        }
      }
      if (rule.ContainsKey("code") && TuyaDeviceDataPoint.ProcessVirtualDataPointCode(dataPointId, rule["code"], dataPoints, rule.ContainsKey("variable") ? rule["variable"] : null, variables) == false)
      {
        return false;
      }

      return true;
    }
    /// <summary>
    /// With id &gt;= 0 the code must equal that point's code exactly, and the id is recorded under
    /// the variable. Otherwise the value is a case-insensitive VB Like pattern ("*", "?", "#",
    /// "[...]") tested against every point, and each match is recorded. For example, "switch_*"
    /// matching "switch_1" and "switch_2" records both indexes.
    /// </summary>
    private static bool ProcessVirtualDataPointCode(int id, string value, TuaDeviceDataPoints dataPoints, string variableName, Dictionary<string, List<string>> variables)
    {
      if (id >= 0)
      {
        if (dataPoints.Contains(id) == false)
        {
          return false;
        }
        if (dataPoints[id].Code != value)
        {
          return false;
        }
        if (variableName != null)
        {
          if (variables.ContainsKey(variableName) == false)
          {
            variables[variableName] = new List<string>();
          }
          variables[variableName].Add(id.ToString());
        }
        return true;
      }
      int matchCount = 0;
      foreach (TuyaDeviceDataPoint dataPoint in dataPoints)
      {
        if (!LikeOperator.LikeString(dataPoint.Code, value, CompareMethod.Text))
        {
          continue;
        }
        if (variableName != null)
        {
          if (!variables.ContainsKey(variableName))
          {
            variables[variableName] = new List<string>();
          }
          variables[variableName].Add(dataPoint.DataPointIndex.ToString());
        }
        matchCount++;
      }
      return matchCount > 0;
    }
    /// <summary>
    /// Reads three integers between the marker and the next ')'. int.TryParse allows surrounding
    /// spaces, so "1, 2, 3" parses, and Color.FromArgb throws for a part outside 0 to 255.
    /// </summary>
    private static bool ReplaceRGBTOHSV(ref string command)
    {
      int start = command.IndexOf(RGBTOHSV, StringComparison.Ordinal);
      if (start < 0)
      {
        return false;
      }
      int end = command.IndexOf(')', start + RGBTOHSV.Length);
      if (end < 0)
      {
        return false;
      }
      string[] parts = command.Substring(start + RGBTOHSV.Length, end - (start + RGBTOHSV.Length)).Split(',');
      if (parts.Length != 3)
      {
        return false;
      }
      if (!int.TryParse(parts[0], out var red))
      {
        return false;
      }
      if (!int.TryParse(parts[1], out var green))
      {
        return false;
      }
      if (!int.TryParse(parts[2], out var blue))
      {
        return false;
      }
      // String.Replace swaps every identical copy of this marker text in one pass, so a repeated
      // "$$RGBTOHSV(255,0,0)" is converted all at once.
      command = command.Replace(command.Substring(start, end - start + 1), TuyaDeviceRgbHsvDataPoint.ColorToDataPoint(Color.FromArgb(red, green, blue)));
      return true;
    }
    #endregion
  }
}
