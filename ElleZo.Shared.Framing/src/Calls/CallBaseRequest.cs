/*
 * Serializes CallMessage envelopes, which carry a request, a response or both, to indented JSON
 * with Json.NET type names on objects, and reads them back after checking those names.
 * DeserializeCallMessage first parses the text into a token tree and requires each "$type" value
 * to resolve to a type that IsCallType accepts. Only then does it deserialize, using the same
 * settings that SerializeCallMessage writes with. IsCallType caches its per-assembly verdicts in a
 * shared concurrent dictionary, so each assembly's type list is normally scanned only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ElleZo.Shared.Framing.Calls
{
    /// <summary>
    /// CallsManager sets only Request or only Response, and NullValueHandling.Ignore leaves the
    /// null member out of the JSON.
    /// </summary>
    public sealed class CallMessage
    {
        public CallBaseRequest Request { get; set; }
        public CallBaseResponse Response { get; set; }
    }

    public abstract class CallBaseRequest
    {
    }

    public abstract class CallBaseResponse
    {
    }

    public static class CallHelpers
    {
        /// <summary>
        /// Caches, per assembly, whether it declares a call type. Under concurrency GetOrAdd may
        /// run DeclaresCallTypes more than once for one assembly, and each run scans the same
        /// types.
        /// </summary>
        private static readonly ConcurrentDictionary<Assembly, bool> CallAssemblies =
            new ConcurrentDictionary<Assembly, bool>();

        private class IPAddressConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(IPAddress);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Writes the address in its text form, which IPAddress.Parse in ReadJson reads
                // back.
                writer.WriteValue(value.ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                JsonSerializer serializer)
            {
                return IPAddress.Parse((string)reader.Value);
            }
        }

        public static string SerializeCallMessage(CallMessage callMessage)
        {
            return JsonConvert.SerializeObject(callMessage, GetJsonSettings());
        }

        public static CallMessage DeserializeCallMessage(string json)
        {
            EnsureCallTypes(json);
            return JsonConvert.DeserializeObject<CallMessage>(json, GetJsonSettings());
        }

        private static void EnsureCallTypes(string json)
        {
            // DateParseHandling.None keeps date-like strings as plain strings, since only the
            // shape of the tree matters here.
            var token = JsonConvert.DeserializeObject<JToken>(json,
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            if (!(token is JContainer container)) return;

            // Descendants covers every nesting depth, so a "$type" inside a nested object or an
            // array element is checked as well. A non-string value, a name Type.GetType cannot
            // resolve, or a resolved type outside the allowed set each throws before any object is
            // created.
            foreach (var property in container.Descendants().OfType<JProperty>())
            {
                if (property.Name != "$type") continue;
                var typeName = property.Value.Type == JTokenType.String ? (string)property.Value : null;
                var type = typeName == null ? null : Type.GetType(typeName, false);
                if (type == null || !IsCallType(type))
                    throw new JsonSerializationException($"Type '{typeName}' is not allowed in a call message");
            }
        }

        /// <summary>
        /// Example: a closed List&lt;T&gt; of a request class passes because List`1 lies in
        /// System.Collections.Generic and T's assembly declares a CallBaseRequest subtype. An array
        /// is judged by its element type.
        /// </summary>
        private static bool IsCallType(Type type)
        {
            if (type.IsArray) return IsCallType(type.GetElementType());
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsCallType(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsCallType);

            // A closed Nullable<T> arrives here as the open Nullable<> through the generic branch
            // above, which is why the open definition is compared. Any type in the core library's
            // System.Collections.Generic namespace passes.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                   type == typeof(Guid) || type == typeof(DateTime) || type == typeof(DateTimeOffset) ||
                   type == typeof(TimeSpan) || type == typeof(IPAddress) || type == typeof(Version) ||
                   type == typeof(Nullable<>) ||
                   (type.Assembly == typeof(List<>).Assembly && type.Namespace == typeof(List<>).Namespace) ||
                   CallAssemblies.GetOrAdd(type.Assembly, DeclaresCallTypes);
        }

        private static bool DeclaresCallTypes(Assembly assembly)
        {
            // The framing assembly itself is always accepted without a scan.
            if (assembly == typeof(CallMessage).Assembly) return true;
            Type[] types;
            // A partial load still yields the types that did load, and the rest come back as null
            // entries, hence the null check below.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            return types.Any(t => t != null &&
                                  (typeof(CallBaseRequest).IsAssignableFrom(t) ||
                                   typeof(CallBaseResponse).IsAssignableFrom(t)));
        }

        /// <summary>
        /// Built fresh on each call so that callers never share a mutable settings object or
        /// converter list. TypeNameHandling.Objects is what writes the "$type" names that
        /// EnsureCallTypes checks.
        /// </summary>
        private static JsonSerializerSettings GetJsonSettings()
        {
            var settings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateParseHandling = DateParseHandling.DateTime,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
                FloatFormatHandling = FloatFormatHandling.DefaultValue,
                FloatParseHandling = FloatParseHandling.Double,
                DefaultValueHandling = DefaultValueHandling.Populate,
                CheckAdditionalContent = false,
                TypeNameHandling = TypeNameHandling.Objects,
                StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
            };
            ApplyJsonConverters(settings.Converters);
            return settings;
        }

        private static void ApplyJsonConverters(IList<JsonConverter> converters)
        {
            // Enums travel as names, and IPAddress and Version travel as strings.
            converters.Add(new StringEnumConverter());
            converters.Add(new IPAddressConverter());
            converters.Add(new Newtonsoft.Json.Converters.VersionConverter());
        }
    }
}
