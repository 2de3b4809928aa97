/*
 * Lets Newtonsoft.Json store any BooruAPIHandler subclass as a two-property object. "t" holds the
 * handler name that BooruAPIHandlersManager gives for the instance, and "s" holds the handler's
 * own serialized properties. Reading maps that name back to a concrete type and deserializes "s"
 * as that type.
 */
using System;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalbeNia.BooruClient.Helpers
{
    /// <summary>
    /// Class that enables Newtonsoft.Json to properly serialize and deserialize
    /// specific types derived from BooruAPIHandler.
    /// </summary>
    internal class BooruAPIHandlerJsonConverter : JsonConverter
    {
        /// <inheritdoc/>
        public override bool CanConvert(Type objectType)
        {
            // Matches BooruAPIHandler itself and every type deriving from it.
            return typeof(BooruAPIHandler).IsAssignableFrom(objectType);
        }

        /// <inheritdoc/>
        public override object? ReadJson(JsonReader reader, Type? objectType,
            object? existingValue, JsonSerializer? serializer)
        {
            try
            {
                JToken jt = JToken.ReadFrom(reader);
                jt.Children<JProperty>();
                // The short keys that WriteJson produces are tried first, and the long "Type" and
                // "Settings" keys are accepted as a fallback.
                string? typeName = jt.Value<string?>("t") ??
                    jt.Value<string?>("Type");

                // Any failure here, such as a missing key or an unknown handler name, is
                // swallowed, and the method returns null instead of throwing.
                return (jt["s"] ?? jt["Settings"])!.ToObject(
                    BooruAPIHandlersManager.GetBooruAPIHandlerTypeFor(typeName!)) as
                    BooruAPIHandler;
            }
            catch (Exception) { }

            return null;
        }

        /// <inheritdoc/>
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer? serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("t");
            writer.WriteValue(BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(
                (BooruAPIHandler)value!));
            writer.WritePropertyName("s");
            // The settings object is built with JObject.FromObject, so the serializer passed to
            // this method is not used for it.
            JObject.FromObject(value!).WriteTo(writer);
            writer.WriteEndObject();
        }
    }
}
