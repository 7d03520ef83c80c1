// Stand-in for the WMI client, System.Management: ManagementObjectSearcher answers the WQL the
// provider sends (SELECT props or * FROM class [WHERE a = 'x' / = False / LIKE '%x%', AND, OR])
// over the namespaces, classes and typed instances in $STANDIN_ROOT/wmi.xml.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// The library's ManagementException also carries an ErrorCode and ErrorInformation; this one
    /// holds only a message, so code running against it can tell failures apart only by their text.
    /// </summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject : Component
    {
        // Property names are matched without regard to case, as WMI does.
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(XElement instance)
        {
            foreach (XElement property in instance.Elements("property"))
            {
                Properties[(string)property.Attribute("name")] = Value(property);
            }
        }

        // A property the instance does not carry reads as null.
        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        /// <summary>
        /// System.Management throws a ManagementException for a property name the object does not
        /// have, including one left out by the SELECT list; this stub returns null instead, both
        /// here and through the indexer.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            Properties.TryGetValue(propertyName, out object value);
            return value;
        }

        // Turns a <property> into its CIM type: type="uint16", "uint16[]" (<value> children) or
        // "object[]" (embedded <instance> children); no type is a string.
        private static object Value(XElement property)
        {
            string type = (string)property.Attribute("type") ?? "string";
            if (type == "object[]")
            {
                return property.Elements("instance").Select(instance => new ManagementBaseObject(instance)).ToArray();
            }
            if (type.EndsWith("[]"))
            {
                Type elementType = ClrType(type.Substring(0, type.Length - 2));
                string[] values = property.Elements("value").Select(value => value.Value).ToArray();
                Array array = Array.CreateInstance(elementType, values.Length);
                for (int i = 0; i < values.Length; i++)
                {
                    array.SetValue(Convert.ChangeType(values[i], elementType, CultureInfo.InvariantCulture), i);
                }
                return array;
            }
            return Convert.ChangeType(property.Value, ClrType(type), CultureInfo.InvariantCulture);
        }

        private static Type ClrType(string cimType)
        {
            switch (cimType)
            {
                case "boolean": return typeof(bool);
                case "uint8": return typeof(byte);
                case "uint16": return typeof(ushort);
                case "uint32": return typeof(uint);
                case "uint64": return typeof(ulong);
                case "sint16": return typeof(short);
                case "sint32": return typeof(int);
                case "sint64": return typeof(long);
                default: return typeof(string);
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement instance) : base(instance)
        {
        }

        // Win32_Process.GetOwner fills [User, Domain] from the instance's User and Domain.
        public object InvokeMethod(string methodName, object[] args)
        {
            // Any other method name throws here, while the library invokes whatever method the
            // object's WMI class defines, with its own return value rather than a fixed 0.
            if (methodName != "GetOwner")
            {
                throw new ManagementException("Invalid method ");
            }
            args[0] = this["User"];
            args[1] = this["Domain"];
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : Component
    {
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            // \\.\root\WMI and root\WMI name the same local namespace.
            this.scope = Regex.Replace(scope, @"^\\\\\.\\", "");
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match select = Regex.Match(query, @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!select.Success)
            {
                throw new ManagementException("Invalid query ");
            }
            XElement wmi = XElement.Load(Path.Combine(Environment.GetEnvironmentVariable("STANDIN_ROOT"), "wmi.xml"));
            XElement ns = wmi.Elements("namespace").FirstOrDefault(n => Named(n, scope))
                ?? throw new ManagementException("Invalid namespace ");
            XElement cls = ns.Elements("class").FirstOrDefault(c => Named(c, select.Groups["class"].Value))
                ?? throw new ManagementException("Invalid class ");

            string[] selected = select.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            Condition where = select.Groups["where"].Success ? new Condition(select.Groups["where"].Value) : null;
            List<ManagementObject> result = new List<ManagementObject>();
            foreach (XElement instance in cls.Elements("instance"))
            {
                ManagementObject obj = new ManagementObject(instance);
                if (where != null && !where.Matches(obj))
                {
                    continue;
                }
                // Only the selected properties come back, as from WMI.
                if (selected[0] != "*")
                {
                    foreach (string name in obj.Properties.Keys.Where(name => !selected.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList())
                    {
                        obj.Properties.Remove(name);
                    }
                }
                result.Add(obj);
            }
            return new ManagementObjectCollection(result);
        }

        private static bool Named(XElement element, string name)
        {
            return string.Equals((string)element.Attribute("name"), name, StringComparison.OrdinalIgnoreCase);
        }

        // A WHERE clause: comparisons (=, <>, !=, LIKE) joined by AND and OR, AND binding tighter,
        // with parentheses. String literals take \\ and \' escapes.
        private class Condition
        {
            private readonly List<string> tokens;
            private int position;

            public Condition(string text)
            {
                tokens = Regex.Matches(text, @"'(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|<>|!=|[=()]|[^\s=()<>!]+")
                    .Cast<Match>().Select(m => m.Value).ToList();
            }

            public bool Matches(ManagementBaseObject obj)
            {
                position = 0;
                return Or(obj);
            }

            private bool Or(ManagementBaseObject obj)
            {
                bool result = And(obj);
                while (Accept("OR"))
                {
                    result |= And(obj);
                }
                return result;
            }

            private bool And(ManagementBaseObject obj)
            {
                bool result = Comparison(obj);
                while (Accept("AND"))
                {
                    result &= Comparison(obj);
                }
                return result;
            }

            private bool Comparison(ManagementBaseObject obj)
            {
                if (Accept("("))
                {
                    bool inner = Or(obj);
                    Accept(")");
                    return inner;
                }
                object actual = obj[tokens[position++]];
                string op = tokens[position++].ToUpperInvariant();
                string literal = tokens[position++];
                string expected = literal[0] == '\'' || literal[0] == '"'
                    ? Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1")
                    : literal;
                string text = actual is bool flag ? flag.ToString() : Convert.ToString(actual, CultureInfo.InvariantCulture);
                bool equal;
                if (op == "LIKE")
                {
                    // Only % and _ act as wildcards here; WQL's [ ] character sets are taken
                    // literally because Regex.Escape escapes the brackets. For example, '%chrome%'
                    // becomes ^.*chrome.*$, matched without regard to case.
                    string pattern = "^" + Regex.Escape(expected).Replace("%", ".*").Replace("_", ".") + "$";
                    equal = actual != null && Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                }
                else
                {
                    equal = actual != null && string.Equals(text, expected, StringComparison.OrdinalIgnoreCase);
                }
                return op == "=" || op == "LIKE" ? equal : !equal;
            }

            private bool Accept(string token)
            {
                if (position < tokens.Count && string.Equals(tokens[position], token, StringComparison.OrdinalIgnoreCase))
                {
                    position++;
                    return true;
                }
                return false;
            }
        }
    }
}
