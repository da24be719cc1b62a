/*
 * Process-wide registry from name to object on a ConcurrentDictionary; Set overwrites an existing
 * name, and Get returns null for an unknown one.
 */
using System.Collections.Concurrent;

namespace DeviceHub
{
    public static class Factory
    {
        private static readonly ConcurrentDictionary<string, object> objects = new ConcurrentDictionary<string, object>();

        public static object Get(string name)
        {
            object obj;
            return objects.TryGetValue(name, out obj) ? obj : null;
        }

        public static void Set(string name, object obj)
        {
            objects[name] = obj;
        }
    }
}
