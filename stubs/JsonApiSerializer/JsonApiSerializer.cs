// Stand-in for the JsonApiSerializer package, which no package registry here serves. It holds
// only what RestNet calls: JsonApiSerializerSettings and JsonApiContractResolver. A contract
// resolver of this kind maps plain classes onto JSON:API documents: reading takes "data" (object
// or array), fills members from "id", "type" and "attributes", and resolves "relationships" from
// "included"; writing produces {"data":{"type","id","attributes","relationships"}}.
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using JsonApiSerializer.ContractResolvers;

namespace JsonApiSerializer
{
    public class JsonApiSerializerSettings : JsonSerializerSettings
    {
        public JsonApiSerializerSettings()
        {
            ContractResolver = new JsonApiContractResolver();
            // Attribute values are kept as the text the server sent unless a caller asks otherwise.
            DateParseHandling = DateParseHandling.None;
        }
    }
}

namespace JsonApiSerializer.ContractResolvers
{
    public class JsonApiContractResolver : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            var contract = base.CreateContract(objectType);
            // The library resolves every resource type, and collections of one, through this
            // converter.
            if (IsResource(objectType) || IsResource(ElementType(objectType)))
                contract.Converter = new DocumentConverter();
            return contract;
        }

        internal static bool IsResource(Type? type) =>
            type != null && type.IsClass && type != typeof(string) && type != typeof(object)
            && !typeof(JToken).IsAssignableFrom(type) && !typeof(IEnumerable).IsAssignableFrom(type);

        internal static Type? ElementType(Type type) =>
            typeof(IEnumerable).IsAssignableFrom(type) && type.IsGenericType && type.GetGenericArguments().Length == 1
                ? type.GetGenericArguments()[0]
                : null;
    }

    internal sealed class DocumentConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => true;

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token is not JObject document)
                return null;

            if (!document.ContainsKey("data"))
                return ReadResource(document, objectType, new JArray(), serializer, new HashSet<string>());

            var included = document["included"] as JArray ?? new JArray();
            var data = document["data"];
            var elementType = JsonApiContractResolver.ElementType(objectType);
            if (elementType != null)
            {
                var list = (IList)CreateInstance(objectType, serializer);
                foreach (var item in Items(data))
                    list.Add(ReadResource(item, elementType, included, serializer, new HashSet<string>()));
                return list;
            }

            return data is JObject resource ? ReadResource(resource, objectType, included, serializer, new HashSet<string>()) : null;
        }

        private static IEnumerable<JObject> Items(JToken? token) =>
            token is JArray array ? array.Children<JObject>() : token is JObject single ? [single] : [];

        private static object CreateInstance(Type type, JsonSerializer serializer)
        {
            var contract = serializer.ContractResolver.ResolveContract(type);
            return contract.DefaultCreator?.Invoke() ?? Activator.CreateInstance(type)!;
        }

        private static object ReadResource(JObject resource, Type type, JArray included, JsonSerializer serializer, HashSet<string> path)
        {
            var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(type);
            var result = CreateInstance(type, serializer);
            var attributes = resource["attributes"] as JObject;
            var relationships = resource["relationships"] as JObject;
            var key = resource["type"] + "/" + resource["id"];
            path.Add(key);

            foreach (var property in contract.Properties)
            {
                if (property.Ignored || !property.Writable || property.ValueProvider == null || property.PropertyName == null)
                    continue;

                var value = property.PropertyName switch
                {
                    "id" => resource["id"],
                    "type" => resource["type"],
                    _ => attributes?[property.PropertyName],
                };

                if (value != null)
                {
                    property.ValueProvider.SetValue(result, ReadValue(value, property, serializer));
                    continue;
                }

                var linkage = relationships?[property.PropertyName]?["data"];
                if (linkage == null || linkage.Type == JTokenType.Null || property.PropertyType == null)
                    continue;

                var elementType = JsonApiContractResolver.ElementType(property.PropertyType);
                if (elementType != null && JsonApiContractResolver.IsResource(elementType))
                {
                    var list = (IList)CreateInstance(property.PropertyType, serializer);
                    foreach (var link in Items(linkage))
                        list.Add(ReadRelated(link, elementType, included, serializer, path));
                    property.ValueProvider.SetValue(result, list);
                }
                else if (JsonApiContractResolver.IsResource(property.PropertyType))
                {
                    var link = linkage is JArray links ? links.First as JObject : linkage as JObject;
                    if (link != null)
                        property.ValueProvider.SetValue(result, ReadRelated(link, property.PropertyType, included, serializer, path));
                }
            }

            path.Remove(key);
            return result;
        }

        /// <summary>
        /// A linked record is read from "included" where it is there; otherwise only its type and
        /// id are known. A record already being read further up is not followed again.
        /// </summary>
        private static object ReadRelated(JObject link, Type type, JArray included, JsonSerializer serializer, HashSet<string> path)
        {
            var full = included.Children<JObject>().FirstOrDefault(x =>
                (string?)x["type"] == (string?)link["type"] && (string?)x["id"] == (string?)link["id"]);
            if (full == null || path.Contains(link["type"] + "/" + link["id"]))
                full = new JObject { ["type"] = link["type"], ["id"] = link["id"] };
            return ReadResource(full, type, included, serializer, path);
        }

        private static object? ReadValue(JToken value, JsonProperty property, JsonSerializer serializer)
        {
            if (property.Converter == null)
                return value.ToObject(property.PropertyType!, serializer);

            using var reader = value.CreateReader();
            reader.Read();
            return property.Converter.ReadJson(reader, property.PropertyType!, null, serializer);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // Related records are written only as type/id linkage and no "included" array is
            // produced here; the JsonApiSerializer package also writes related objects that carry
            // more than type and id into "included".
            writer.WriteStartObject();
            writer.WritePropertyName("data");
            if (value is IEnumerable items)
            {
                writer.WriteStartArray();
                foreach (var item in items)
                    WriteResource(writer, item, serializer);
                writer.WriteEndArray();
            }
            else if (value == null)
            {
                writer.WriteNull();
            }
            else
            {
                WriteResource(writer, value, serializer);
            }
            writer.WriteEndObject();
        }

        private static void WriteResource(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(value.GetType());
            var members = contract.Properties
                .Where(x => !x.Ignored && x.Readable && x.ValueProvider != null && x.PropertyName != null)
                .Select(x => (property: x, value: x.ValueProvider!.GetValue(value)))
                .ToList();

            var type = members.FirstOrDefault(x => x.property.PropertyName == "type").value
                       ?? value.GetType().Name.ToLowerInvariant();
            var id = members.FirstOrDefault(x => x.property.PropertyName == "id").value;

            writer.WriteStartObject();
            writer.WritePropertyName("type");
            serializer.Serialize(writer, type.ToString());
            if (id != null)
            {
                writer.WritePropertyName("id");
                writer.WriteValue(id.ToString());
            }

            var related = members.Where(x => IsRelationship(x.property.PropertyType)).ToList();
            writer.WritePropertyName("attributes");
            writer.WriteStartObject();
            foreach (var (property, memberValue) in members.Except(related))
            {
                if (property.PropertyName is "id" or "type" || (memberValue == null && serializer.NullValueHandling == NullValueHandling.Ignore))
                    continue;
                writer.WritePropertyName(property.PropertyName!);
                if (property.Converter != null && memberValue != null)
                    property.Converter.WriteJson(writer, memberValue, serializer);
                else
                    serializer.Serialize(writer, memberValue);
            }
            writer.WriteEndObject();

            if (related.Any(x => x.value != null))
            {
                writer.WritePropertyName("relationships");
                writer.WriteStartObject();
                foreach (var (property, memberValue) in related.Where(x => x.value != null))
                {
                    writer.WritePropertyName(property.PropertyName!);
                    writer.WriteStartObject();
                    writer.WritePropertyName("data");
                    if (memberValue is IEnumerable list)
                    {
                        writer.WriteStartArray();
                        foreach (var item in list)
                            WriteLinkage(writer, item, serializer);
                        writer.WriteEndArray();
                    }
                    else
                    {
                        WriteLinkage(writer, memberValue!, serializer);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }

        private static bool IsRelationship(Type? type) =>
            type != null && (JsonApiContractResolver.IsResource(type) || JsonApiContractResolver.IsResource(JsonApiContractResolver.ElementType(type)));

        private static void WriteLinkage(JsonWriter writer, object item, JsonSerializer serializer)
        {
            var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(item.GetType());
            object? Member(string name) => contract.Properties.FirstOrDefault(x => x.PropertyName == name)?.ValueProvider?.GetValue(item);

            writer.WriteStartObject();
            writer.WritePropertyName("type");
            serializer.Serialize(writer, (Member("type") ?? item.GetType().Name.ToLowerInvariant()).ToString());
            writer.WritePropertyName("id");
            writer.WriteValue(Member("id")?.ToString());
            writer.WriteEndObject();
        }
    }
}
