// Stand-in for Windows Management Instrumentation on a machine that has none. It answers the
// program's "SELECT p1, p2 FROM Class [WHERE Prop = 'value']" queries from a repository file named
// by the WMI_REPOSITORY environment variable: a "[ClassName]" line starts one instance of that
// class, and "Property=Value" lines follow.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> props;

        internal ManagementBaseObject(Dictionary<string, object> props) { this.props = props; }

        // Only the selected properties can be read, as in WMI; a selected one the instance lacks is null.
        public object this[string propertyName]
        {
            get
            {
                object v;
                if (!props.TryGetValue(propertyName, out v)) throw new ArgumentException("Not found", propertyName);
                return v;
            }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        // The scope is ignored: every class lives in the one repository file.
        public ManagementObjectSearcher(string scope, string queryString) { query = queryString; }

        public IEnumerable<ManagementBaseObject> Get()
        {
            Match q = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!q.Success) throw new ArgumentException("Unsupported query: " + query);
            string[] selected = q.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();

            var instances = new List<KeyValuePair<string, Dictionary<string, string>>>();
            foreach (string raw in File.ReadAllLines(Environment.GetEnvironmentVariable("WMI_REPOSITORY")))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                    instances.Add(new KeyValuePair<string, Dictionary<string, string>>(line.Substring(1, line.Length - 2), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                else if (instances.Count > 0 && line.Contains("="))
                    instances[instances.Count - 1].Value[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }

            var found = new List<ManagementBaseObject>();
            foreach (var inst in instances)
            {
                string whereValue;
                if (!string.Equals(inst.Key, q.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) continue;
                if (q.Groups[3].Success && !(inst.Value.TryGetValue(q.Groups[3].Value, out whereValue) && string.Equals(whereValue, q.Groups[4].Value, StringComparison.OrdinalIgnoreCase))) continue;
                var props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string p in selected) { string v; props[p] = inst.Value.TryGetValue(p, out v) ? v : null; }
                found.Add(new ManagementBaseObject(props));
            }
            return found;
        }

        public void Dispose() { }
    }
}
