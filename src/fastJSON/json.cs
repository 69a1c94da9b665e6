/*
 * Thin static wrapper over JSON.Instance. stringify and ToJson use one shared settings object,
 * built in the static constructor to write null values and refuse anonymous types, while ToObject
 * parses without those settings.
 */
namespace fastJSON
{
    public static class json
    {
        static json()
        {
            settings = new JSONParameters();

            settings.SerializeNullValues = true;
            settings.EnableAnonymousTypes = false;
        }

        public static JSONParameters settings;

        public static string stringify(object o)
        {
            return JSON.Instance.ToJSON(o, settings);
        }
        public static string ToJson(this object o)
        {
            return stringify(o);
        }
        public static T ToObject<T>(string s)
        {
            return JSON.Instance.ToObject<T>(s);
        }
    }
}
