// Stand-in for the Hjson library, which no package registry here serves: only HjsonValue.Load and
// its JSON text, as TuaDeviceDataPoints reads its rules. Parsing is handed to Newtonsoft.Json, which
// accepts comments and unquoted keys, so the rules file is written in that subset of Hjson.
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hjson
{
    public class HjsonValue
    {
        private readonly JToken value;

        private HjsonValue(JToken value)
        {
            this.value = value;
        }

        public static HjsonValue Load(Stream stream)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream)))
            {
                return new HjsonValue(JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore }));
            }
        }

        /// <summary>
        /// The value as plain JSON.
        /// </summary>
        public override string ToString()
        {
            return value.ToString(Formatting.None);
        }
    }
}
