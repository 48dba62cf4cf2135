// Stand-in for the host's build backend settings reader (Bee.Serialization): each settings class is read
// from {folder}/{class name}.json.
using System;
using System.Collections.Generic;
using System.Text.Json;
using NiceIO;

namespace Bee.Serialization
{
    public class ObjectsFromDisk
    {
        private static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true };
        private readonly NPath m_Folder;
        private readonly Dictionary<Type, object> m_Cache = new Dictionary<Type, object>();

        public ObjectsFromDisk(NPath folder)
        {
            m_Folder = folder;
        }

        public T Get<T>()
        {
            if (!m_Cache.TryGetValue(typeof(T), out var value))
                m_Cache[typeof(T)] = value = JsonSerializer.Deserialize<T>(m_Folder.Combine(typeof(T).Name + ".json").ReadAllText(), s_Options);
            return (T)value;
        }
    }
}
