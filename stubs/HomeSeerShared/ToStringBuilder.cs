// Stand-in for the HomeSeerShared library's ToStringBuilder, which no package registry here serves:
// only the member that TuyaSmart calls. Written from its callers (RequestMessage, ResponseMessage).
using System.Linq;
using System.Reflection;

namespace HomeSeerShared
{
    /// <summary>
    /// Describes an object as its type name and the names and values of its fields, for example
    /// "RequestMessage[api=tuya.m.device.list, lang=en]".
    /// </summary>
    public class ToStringBuilder<T>
    {
        private readonly T target;

        public ToStringBuilder(T target)
        {
            this.target = target;
        }

        public override string ToString()
        {
            var fields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(field => field.Name + "=" + field.GetValue(target));
            return typeof(T).Name + "[" + string.Join(", ", fields) + "]";
        }
    }
}
