/*
 * Deserializes a JSON array of flat objects into a ConfigCollection of T, and serializes such a
 * collection back, by matching JSON property names to T's public properties through reflection.
 * Reading only happens when the reader sits at the path RabbitMQQueues; at any other path ReadJson
 * returns null. While reading, each object start creates a fresh T, each property name selects the
 * target property, and scalar tokens fill it. Each object end adds the finished item to the
 * collection. Writing emits every cached property of each item as a name and value pair.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Linq;

namespace SharedModels.ConfigEntities
{
    public class JSONConverterConfigCollection<T> : JsonConverter where T : class, new()
    {
        /// <summary>
        /// Holds T's public properties. Because the field is static in a generic class, there is
        /// one array per closed type T, filled once by the static constructor and shared by reading
        /// and writing.
        /// </summary>
        private static PropertyInfo[] _propertyInfos;

        static JSONConverterConfigCollection()
        {
            if (_propertyInfos == null)
            {
                _propertyInfos = typeof(T).GetProperties();
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            ConfigCollection<T> newObj = null;

            // Only the RabbitMQQueues path is handled; anywhere else the method returns null
            // without reading any token.
            if (reader.Path == "RabbitMQQueues")
            {
                newObj = new ConfigCollection<T>();

                PropertyInfo currentProperty = null;

                T crtRabbitMQQueue = null;

                // A do-while is used so the current token, normally the array start, is checked
                // before the first Read. The loop ends at the array end or when the reader has no
                // more tokens.
                do
                {
                    if (reader.TokenType == JsonToken.StartObject)
                    {
                        crtRabbitMQQueue = new T();
                    }

                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        var crtPropertyName = reader.Value.ToString();
                        // The match is exact and case-sensitive. An unknown name leaves
                        // currentProperty null, so the value that follows is skipped.
                        currentProperty =
                            _propertyInfos.FirstOrDefault(x => string.Equals(x.Name, crtPropertyName));
                    }
                    else if (reader.TokenType == JsonToken.String)
                    {
                        if (currentProperty != null && crtRabbitMQQueue != null)
                        {
                            var value = (string)reader.Value;

                            currentProperty.SetValue(crtRabbitMQQueue, value);
                        }
                    }
                    else if (reader.TokenType == JsonToken.Boolean)
                    {
                        if (currentProperty != null && crtRabbitMQQueue != null)
                        {
                            var value = (bool)reader.Value;

                            currentProperty.SetValue(crtRabbitMQQueue, value);
                        }
                    }
                    else if (reader.TokenType == JsonToken.Bytes)
                    {
                        if (currentProperty != null && crtRabbitMQQueue != null)
                        {
                            var value = (byte[])reader.Value;

                            currentProperty.SetValue(crtRabbitMQQueue, value);
                        }
                    }
                    else if (reader.TokenType == JsonToken.Date)
                    {
                        if (currentProperty != null && crtRabbitMQQueue != null)
                        {
                            var value = (DateTime)reader.Value;

                            currentProperty.SetValue(crtRabbitMQQueue, value);
                        }
                    }
                    else if (reader.TokenType == JsonToken.Float)
                    {
                        if (currentProperty != null && crtRabbitMQQueue != null)
                        {
                            var value = (double)reader.Value;

                            currentProperty.SetValue(crtRabbitMQQueue, value);
                        }
                    }
                    else if (reader.TokenType == JsonToken.Integer)
                    {
                        if (currentProperty != null && crtRabbitMQQueue != null)
                        {
                            // Convert.ToInt32 throws OverflowException for integers outside the
                            // Int32 range. For a UInt16 property the Int32 is then narrowed by a
                            // cast before it is set.
                            var value = Convert.ToInt32(reader.Value);

                            if (currentProperty.PropertyType == typeof(UInt16))
                            {
                                currentProperty.SetValue(crtRabbitMQQueue, (UInt16)value);
                            }
                            else
                            {
                                currentProperty.SetValue(crtRabbitMQQueue, value);
                            }
                        }
                    }

                    // Clearing the item and the property after adding means later scalar tokens
                    // are ignored until the next StartObject creates a new T.
                    if (reader.TokenType == JsonToken.EndObject && crtRabbitMQQueue != null)
                    {
                        newObj.Add(crtRabbitMQQueue);

                        crtRabbitMQQueue = null;

                        currentProperty = null;
                    }
                } while (reader.Read() && reader.TokenType != JsonToken.EndArray);
            }

            return newObj;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Anything that is not a ConfigCollection of T, null included, is written as JSON
            // null.
            if (!(value is ConfigCollection<T> collectionValue))
            {
                writer.WriteNull();

                return;
            }

            writer.WriteStartArray();

            foreach (var objectValue in collectionValue)
            {
                if (_propertyInfos != null)
                {
                    writer.WriteStartObject();

                    // Every public property of T is written in the order GetProperties returned,
                    // and null values are written as JSON null.
                    foreach (var info in _propertyInfos)
                    {
                        writer.WritePropertyName(info.Name);

                        writer.WriteValue(info.GetValue(objectValue));
                    }

                    writer.WriteEndObject();
                }
            }

            writer.WriteEndArray();
        }
    }
}
