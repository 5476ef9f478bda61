// Stand-in for WMI (System.Management), which Mono does not implement: a query's class is answered
// from wmi.txt beside the exe, one object a line: the class, then Property=Value pairs, split by '|'.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            string value;
            return properties.TryGetValue(propertyName, out value) ? value : null;
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count { get { return objects.Count; } }

        public IEnumerator<ManagementObject> GetEnumerator() { return objects.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        /// <summary>
        /// Takes "Select * From CLASS"; the class is the query's last word.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            className = queryString.Split(' ').Last();
        }

        public ManagementObjectCollection Get()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.txt");
            var objects = File.ReadAllLines(file)
                .Select(line => line.Split('|'))
                .Where(fields => fields[0].Equals(className, StringComparison.OrdinalIgnoreCase))
                .Select(fields => new ManagementObject(fields.Skip(1).Select(f => f.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1])))
                .ToList();
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }
    }
}
