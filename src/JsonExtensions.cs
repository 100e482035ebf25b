/*
 * Serializes any value to JSON text with Json.NET's default settings, as an extension method.
 */
using Newtonsoft.Json;

namespace WelnoVik
{
    public static class JsonExtensions
    {
        public static string ToJSONString<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
