// 替身：WMI（System.Management）在 Mono 里每个查询都抛 NotImplementedException。这里只有自动爆灯
// 编译时用到的那几个成员，用 /proc 回答 Win32_Process 查询：
//   SELECT 属性,… FROM Win32_Process [WHERE Name='…']
// 属性有 ProcessId、Name（/proc/<pid>/comm）、CommandLine（参数用空格连起来）。答不了的查询照 WMI 的样子抛异常。
// 放在 exe 旁边时 Mono 先用它，不用自己那份。
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Query = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+Win32_Process(?:\s+WHERE\s+Name\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Query.Match(query);
            // Real WMI reports a bad query with ManagementException; this stub throws
            // NotSupportedException, and it treats anything but Win32_Process with an optional
            // WHERE Name='…' as bad.
            if (!m.Success) throw new NotSupportedException("Invalid query: " + query);
            string[] props = m.Groups[1].Value.Split(',');
            var found = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Linux cuts comm to 15 characters, with no .exe, unlike Win32_Process Name.
                    all["Name"] = File.ReadAllText(dir + "/comm").TrimEnd('\n');
                    all["CommandLine"] = File.ReadAllText(dir + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
                }
                catch (IOException) { continue; }   // 进程刚好退出
                all["ProcessId"] = (uint)pid;
                if (m.Groups[2].Success && !string.Equals((string)all["Name"], m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) continue;
                var picked = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string p in props)
                {
                    string name = p.Trim();
                    if (name == "*") { picked = all; break; }
                    if (!all.ContainsKey(name)) throw new NotSupportedException("Invalid query: " + name);
                    picked[name] = all[name];
                }
                found.Add(new ManagementObject(picked));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection
    {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            readonly List<ManagementObject> items;
            int at = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> items)
            {
                this.items = items;
            }

            public bool MoveNext() { return ++at < items.Count; }
            public ManagementBaseObject Current { get { return items[at]; } }
            public void Dispose() { }
        }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> props;

        internal ManagementBaseObject(Dictionary<string, object> props)
        {
            this.props = props;
        }

        public object this[string propertyName]
        {
            get
            {
                object v;
                // Real WMI throws ManagementException here, not NotSupportedException.
                if (!props.TryGetValue(propertyName, out v)) throw new NotSupportedException("Not found: " + propertyName);
                return v;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> props) : base(props) { }
    }
}
