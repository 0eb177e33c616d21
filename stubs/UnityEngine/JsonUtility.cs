// Stand-in for Unity: JsonUtility on System.Text.Json with Unity's rules (public and [SerializeField] fields,
// no properties, enums as numbers, missing keys keep the field initialisers, malformed text throws ArgumentException).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Compact = CreateOptions(false);
        private static readonly JsonSerializerOptions Pretty = CreateOptions(true);

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            return obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        /// <summary>
        /// This overload is private here, while Unity makes FromJson(string, Type) public.
        /// </summary>
        private static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize(json, type, Compact);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
        }

        private static JsonSerializerOptions CreateOptions(bool indented)
        {
            DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UnityRules);
            return new JsonSerializerOptions
            {
                WriteIndented = indented,
                IndentSize = 4,
                TypeInfoResolver = resolver,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
        }

        private static void UnityRules(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }

            info.Properties.Clear();
            List<Type> chain = new List<Type>();
            for (Type type = info.Type; type != null && type != typeof(object) && type != typeof(Object); type = type.BaseType)
            {
                chain.Insert(0, type);
            }

            foreach (Type type in chain)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field))
                    {
                        continue;
                    }

                    JsonPropertyInfo property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    property.Get = field.GetValue;
                    property.Set = field.SetValue;
                    info.Properties.Add(property);
                }
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsNotSerialized || field.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)))
            {
                return false;
            }

            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField)))
            {
                return false;
            }

            return IsSerializableType(field.FieldType);
        }

        private static bool IsSerializableType(Type type)
        {
            if (type.IsArray)
            {
                // An array of arrays passes here when its inner element type does, unlike Unity,
                // which does not serialize nested arrays or lists.
                return type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType());
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(type.GetGenericArguments()[0]);
            }

            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
            {
                return true;
            }

            // Fields holding UnityEngine.Object references are left out here, unlike Unity, which
            // writes such references as instance IDs.
            if (typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type) || typeof(IDictionary).IsAssignableFrom(type) || type.IsInterface || type.IsAbstract)
            {
                return false;
            }

            return type.Namespace == "UnityEngine" || type.IsSerializable;
        }
    }
}
