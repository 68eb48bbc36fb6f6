// Stand-in for the .NET Framework's System.Management (WMI), whose Mono copy throws
// NotImplementedException. It carries the framework assembly's name, version and public key, and
// only the members that Driver_Lormelin calls, on the same types with the same signatures.
// Each WMI class is a text file <class>.txt in the folder named by WINDOWS_STANDIN_DIR, one
// instance a line of tab-separated Property=value. Queries run as WQL: the SELECT list, FROM, and
// WHERE with =, LIKE, AND, OR, parentheses and quoted strings with backslash escapes.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementPath
    {
    }

    public class ManagementBaseObject : Component
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value)) throw new ManagementException("Not found: " + propertyName);
                return value;
            }
            set { Properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;

        /// <summary>
        /// Put here only rewrites a line in the class's text file and returns an empty path; real
        /// WMI hands the instance to its provider, which for Win32_Printer creates the queue, and
        /// returns the new object's path.
        /// </summary>
        public ManagementPath Put()
        {
            WmiStore.Save(ClassName, Properties);
            return new ManagementPath();
        }

        /// <summary>
        /// Only Win32_PrinterDriver.AddPrinterDriver is handled, by storing the driver and always
        /// returning 0; real WMI runs the provider method, whose return code can be nonzero and
        /// then makes EnsureDriver throw.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (ClassName == "Win32_PrinterDriver" && methodName == "AddPrinterDriver")
            {
                WmiStore.Save(ClassName, ((ManagementBaseObject)args[0]).Properties);
                return 0u;
            }
            throw new ManagementException("Method not found: " + ClassName + "." + methodName);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
        {
            ClassName = path;
        }

        public ManagementObject CreateInstance()
        {
            // The new instance starts with no properties, so reading one not yet set throws here;
            // a real instance carries all of its class's properties, with unset ones as null.
            return new ManagementObject { ClassName = ClassName };
        }
    }

    public class ManagementObjectSearcher : Component
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(new WqlQuery(query).Run());
        }
    }

    /// <summary>
    /// Not IDisposable here, unlike the real collection; foreach still works through the enumerator
    /// pattern.
    /// </summary>
    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> items;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current
            {
                get { return items[index]; }
            }

            public bool MoveNext()
            {
                return ++index < items.Count;
            }

            public void Dispose()
            {
            }
        }
    }

    internal static class WmiStore
    {
        private static string ClassFile(string className)
        {
            string dir = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir)) throw new ManagementException("WINDOWS_STANDIN_DIR is not set");
            return Path.Combine(dir, className + ".txt");
        }

        internal static List<Dictionary<string, string>> Load(string className)
        {
            List<Dictionary<string, string>> instances = new List<Dictionary<string, string>>();
            string path = ClassFile(className);
            if (!File.Exists(path)) return instances;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0) continue;
                Dictionary<string, string> instance = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in line.Split('\t'))
                {
                    int equals = pair.IndexOf('=');
                    if (equals > 0) instance[pair.Substring(0, equals)] = pair.Substring(equals + 1);
                }
                instances.Add(instance);
            }
            return instances;
        }

        /// <summary>
        /// Name is the key: an instance with the same name is replaced, as WMI's Put updates it.
        /// </summary>
        internal static void Save(string className, Dictionary<string, object> properties)
        {
            string name = Convert.ToString(properties.ContainsKey("Name") ? properties["Name"] : null, CultureInfo.InvariantCulture);
            List<string> lines = new List<string>();
            foreach (Dictionary<string, string> instance in Load(className))
            {
                string other;
                if (instance.TryGetValue("Name", out other) && string.Equals(other, name, StringComparison.OrdinalIgnoreCase)) continue;
                lines.Add(Format(instance));
            }
            Dictionary<string, string> added = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> property in properties)
            {
                added[property.Key] = Convert.ToString(property.Value, CultureInfo.InvariantCulture);
            }
            lines.Add(Format(added));
            File.WriteAllLines(ClassFile(className), lines.ToArray(), new UTF8Encoding(false));
        }

        private static string Format(Dictionary<string, string> instance)
        {
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> property in instance) pairs.Add(property.Key + "=" + property.Value);
            return string.Join("\t", pairs.ToArray());
        }
    }

    internal sealed class WqlQuery
    {
        private readonly List<string> tokens = new List<string>();
        private int position;

        internal WqlQuery(string text)
        {
            for (int i = 0; i < text.Length; )
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    // A string token keeps its opening quote so that it never reads as a name.
                    StringBuilder value = new StringBuilder("'");
                    for (i++; i < text.Length && text[i] != c; i++)
                    {
                        if (text[i] == '\\' && i + 1 < text.Length) i++;
                        value.Append(text[i]);
                    }
                    if (i++ >= text.Length) throw new ManagementException("Invalid query: unclosed string");
                    tokens.Add(value.ToString());
                }
                else if ("=(),*".IndexOf(c) >= 0)
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.')) i++;
                    if (i == start) throw new ManagementException("Invalid query: unexpected " + c);
                    tokens.Add(text.Substring(start, i - start));
                }
            }
        }

        internal List<ManagementBaseObject> Run()
        {
            Expect("SELECT");
            List<string> selected = new List<string>();
            if (Peek() == "*") position++;
            else
            {
                selected.Add(Name());
                while (Peek() == ",")
                {
                    position++;
                    selected.Add(Name());
                }
            }
            Expect("FROM");
            string className = Name();
            Func<Dictionary<string, string>, bool> where = delegate { return true; };
            if (Keyword("WHERE")) where = Or();
            if (position < tokens.Count) throw new ManagementException("Invalid query: unexpected " + tokens[position]);

            List<ManagementBaseObject> results = new List<ManagementBaseObject>();
            foreach (Dictionary<string, string> instance in WmiStore.Load(className))
            {
                if (!where(instance)) continue;
                ManagementObject result = new ManagementObject { ClassName = className };
                if (selected.Count == 0)
                {
                    foreach (KeyValuePair<string, string> property in instance) result.Properties[property.Key] = property.Value;
                }
                foreach (string name in selected)
                {
                    string value;
                    result.Properties[name] = instance.TryGetValue(name, out value) ? value : null;
                }
                results.Add(result);
            }
            return results;
        }

        private Func<Dictionary<string, string>, bool> Or()
        {
            Func<Dictionary<string, string>, bool> left = And();
            while (Keyword("OR"))
            {
                Func<Dictionary<string, string>, bool> first = left, second = And();
                left = instance => first(instance) || second(instance);
            }
            return left;
        }

        private Func<Dictionary<string, string>, bool> And()
        {
            Func<Dictionary<string, string>, bool> left = Condition();
            while (Keyword("AND"))
            {
                Func<Dictionary<string, string>, bool> first = left, second = Condition();
                left = instance => first(instance) && second(instance);
            }
            return left;
        }

        private Func<Dictionary<string, string>, bool> Condition()
        {
            if (Peek() == "(")
            {
                position++;
                Func<Dictionary<string, string>, bool> inner = Or();
                Expect(")");
                return inner;
            }
            string property = Name();
            bool like = Keyword("LIKE");
            if (!like) Expect("=");
            string literal = Next();
            string wanted = literal.StartsWith("'") ? literal.Substring(1) : literal;
            // LIKE here knows only % and _, while real WQL LIKE also takes [ ] character sets,
            // which this stub matches literally; this stub also supports only = and LIKE, while
            // WQL also has <, >, <> and more.
            Regex pattern = new Regex("^" + (like ? Regex.Escape(wanted).Replace("%", ".*").Replace("_", ".") : Regex.Escape(wanted)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return instance =>
            {
                string value;
                return instance.TryGetValue(property, out value) && value != null && pattern.IsMatch(value);
            };
        }

        private string Peek()
        {
            return position < tokens.Count ? tokens[position] : "";
        }

        private string Next()
        {
            if (position >= tokens.Count) throw new ManagementException("Invalid query: unexpected end");
            return tokens[position++];
        }

        private bool Keyword(string word)
        {
            if (!string.Equals(Peek(), word, StringComparison.OrdinalIgnoreCase)) return false;
            position++;
            return true;
        }

        private void Expect(string word)
        {
            if (!Keyword(word)) throw new ManagementException("Invalid query: expected " + word + " at " + Peek());
        }

        private string Name()
        {
            string name = Next();
            if (name.StartsWith("'") || !char.IsLetter(name[0])) throw new ManagementException("Invalid query: expected a name at " + name);
            return name;
        }
    }
}
