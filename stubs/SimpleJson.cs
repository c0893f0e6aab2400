// Stand-in for the SimpleJson library, which NuGet does not serve. It keeps the members that the
// program calls and hands the parsing and writing of JSON on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJson
{
	// A JSON object: names and their values
	public class JsonObject : Dictionary<string, object>
	{
		// The value, or null when absent
		public object GetValue(string key)
		{
			object value;
			return this.TryGetValue(key, out value) ? value : null;
		}

		public string GetString(string key)
		{
			object value = this.GetValue(key);
			return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public int GetInt(string key)
		{
			return Convert.ToInt32(this.GetValue(key), CultureInfo.InvariantCulture);
		}

		// The JSON text
		public override string ToString()
		{
			return JsonConvert.SerializeObject(this);
		}
	}

	public static class SimpleJson
	{
		// Parses JSON text. An object gives a JsonObject, an array a List<object>, a whole number a long.
		public static object DeserializeObject(string json)
		{
			JsonTextReader reader = new JsonTextReader(new StringReader(json));
			reader.DateParseHandling = DateParseHandling.None;
			return toValue(JToken.ReadFrom(reader));
		}

		private static object toValue(JToken token)
		{
			if (token is JObject)
			{
				JsonObject obj = new JsonObject();
				foreach (JProperty property in ((JObject)token).Properties())
				{
					obj[property.Name] = toValue(property.Value);
				}
				return obj;
			}
			if (token is JArray)
			{
				List<object> list = new List<object>();
				foreach (JToken item in (JArray)token)
				{
					list.Add(toValue(item));
				}
				return list;
			}
			return ((JValue)token).Value;
		}
	}
}
