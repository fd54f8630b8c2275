/*
 * Models a dependency tree as nested nodes keyed by GUID, and serializes it as plain nested JSON
 * objects whose property names are the GUIDs, with no wrapping "Children" key. Reading turns each
 * property name into a Guid and recurses through ToObject, which reaches this converter again
 * through the class attribute. Writing emits any other public properties first, then one property
 * per child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver
{
    [JsonConverter(typeof(DependencyPathObjectConverter))]
    public sealed class DependencyPath
    {
        [JsonConstructor]
        public DependencyPath()
        {
            // Starting with an empty dictionary lets ReadJson add children straight after Create.
            this.Children = new Dictionary<Guid, DependencyPath>();
        }

        public Dictionary<Guid, DependencyPath> Children { get; set; }
    }

    public sealed class DependencyPathObjectConverter : CustomCreationConverter<DependencyPath>
    {
        public override DependencyPath Create(Type objectType)
        {
            return new DependencyPath();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);

            DependencyPath target = Create(objectType);

            foreach (JProperty jToken in jObject.Properties().ToList())
            {
                // Guid.Parse throws on any property name that isn't a GUID, which fails the whole
                // read.
                target.Children.Add(Guid.Parse(jToken.Name), jToken.Value.ToObject<DependencyPath>());
            }

            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();

            // Children is skipped here because it is written below as GUID-named properties, and
            // since Children is DependencyPath's only public property, this loop writes nothing
            // for it.
            foreach (PropertyInfo info in value.GetType().GetProperties())
            {
                if (info.Name == nameof(DependencyPath.Children))
                {
                    continue;
                }

                writer.WritePropertyName(info.Name);
                object data = info.GetValue(value);
                serializer.Serialize(writer, data);
            }

            // A node with one childless child writes {"<guid>":{}}, and an empty node writes {}.
            foreach ((Guid key, DependencyPath childPath) in ((DependencyPath)value).Children)
            {
                writer.WritePropertyName(key.ToString());
                serializer.Serialize(writer, childPath);
            }

            writer.WriteEndObject();
        }

        public override bool CanWrite => true;
    }
}
