/*
 * Adapts Newtonsoft.Json to RestSharp's ISerializer and labels its output application/json. The
 * default constructor ignores missing members and keeps null and default values in the output,
 * while the other constructor uses the serializer supplied by the caller.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RestSharp.Serializers;

namespace RestSharp.Serializers
{
    public class RestJsonSerializer : ISerializer
    {
		private readonly Newtonsoft.Json.JsonSerializer _serializer;

		public RestJsonSerializer()
		{
			ContentType = "application/json";

			_serializer = new Newtonsoft.Json.JsonSerializer
			{
				MissingMemberHandling = MissingMemberHandling.Ignore,
				NullValueHandling = NullValueHandling.Include,
				DefaultValueHandling = DefaultValueHandling.Include
			};
		}


		public RestJsonSerializer(Newtonsoft.Json.JsonSerializer serializer)
		{
			ContentType = "application/json";
			_serializer = serializer;
		}

        public string Serialize(object obj)
        {
            using (var stringWriter = new StringWriter())
            {
                using (var jsonTextWriter = new JsonTextWriter(stringWriter))
                {
					// Indented output and double quotes are set on each call, so they apply
					// whichever serializer the instance holds.
					jsonTextWriter.Formatting = Formatting.Indented;
					jsonTextWriter.QuoteChar = '"';

                    _serializer.Serialize(jsonTextWriter, obj);

                    var result = stringWriter.ToString();
                    return result;
                }
            }
        }

		public string DateFormat { get; set; }

		public string RootElement { get; set; }

		public string Namespace { get; set; }

		public string ContentType { get; set; }
	}
}
