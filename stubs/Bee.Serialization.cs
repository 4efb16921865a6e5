// Stand-in for Bee's serialization: objects read from JSON files (System.Text.Json, public fields
// included, enums written as their names).
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bee.Serialization
{
    public class ObjectsFromDisk
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly string m_Path;

        /// <summary>
        /// A file path, or a folder holding one "&lt;type name&gt;.json" file a type.
        /// </summary>
        public ObjectsFromDisk(string path)
        {
            m_Path = path;
        }

        public T Get<T>()
        {
            var file = Directory.Exists(m_Path) ? Path.Combine(m_Path, typeof(T).Name + ".json") : m_Path;
            if (!File.Exists(file))
                throw new Exception($"No {typeof(T).Name} data: '{file}' is missing");
            return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options);
        }
    }
}
