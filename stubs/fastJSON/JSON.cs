// Stand-in for the fastJSON library, which no package registry serves: JSON and JSONParameters
// with the members that src/fastJSON/json.cs calls, handing the work to Newtonsoft.Json (public
// fields and properties by name, read case-insensitively).
using Newtonsoft.Json;

namespace fastJSON
{
  public class JSONParameters
  {
    // null members are written out, else left out
    public bool SerializeNullValues;
    public bool EnableAnonymousTypes;
  }

  public class JSON
  {
    public static readonly JSON Instance = new JSON();

    public string ToJSON(object obj, JSONParameters param)
    {
      var settings = new JsonSerializerSettings();
      settings.NullValueHandling = param.SerializeNullValues ? NullValueHandling.Include : NullValueHandling.Ignore;
      return JsonConvert.SerializeObject(obj, settings);
    }

    public T ToObject<T>(string json)
    {
      return JsonConvert.DeserializeObject<T>(json);
    }
  }
}
