// Stand-in for the Vertec server (an outside host program that can't be had here): its in-memory object
// store, loaded from seed.json (classes with parent class, members and asString expression; objects; logins).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VertecServer
{
    /// <summary>Answered as a SOAP Fault (unknown class, member or objref, parse error).</summary>
    public class VertecFault : Exception
    {
        public VertecFault(string message) : base(message) { }
    }

    public class VClass
    {
        public string Name;
        public VClass Parent;
        public string AsString;
        /// <summary>Member name -> type: string, int, bool, date, blob, ref:Class, list:Class (Class may be empty).</summary>
        public Dictionary<string, string> Members = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool IsKindOf(VClass other) => this == other || (Parent != null && Parent.IsKindOf(other));

        public string MemberType(string member) => Members.TryGetValue(member, out var type) ? type : Parent?.MemberType(member);

        public string AsStringExpression => AsString ?? Parent?.AsStringExpression ?? "boldid";
    }

    public class VObject
    {
        public long Id;
        public VClass Class;
        /// <summary>Stored values: string, long, bool, DateTime; a reference as the target's id, a list as List&lt;long&gt;.</summary>
        public Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public class Store
    {
        public readonly Dictionary<string, VClass> Classes = new Dictionary<string, VClass>(StringComparer.OrdinalIgnoreCase);
        public readonly SortedDictionary<long, VObject> Objects = new SortedDictionary<long, VObject>();
        /// <summary>loginname, password, apiToken (optional) of the users that may sign in.</summary>
        public readonly List<JObject> Logins = new List<JObject>();
        /// <summary>Where dokPfad points when an object has none stored.</summary>
        public string DocumentRoot = Path.Combine(Path.GetTempPath(), "VertecServer", "dok");
        private long _nextId;

        public static Store Load(string path)
        {
            var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
            var seed = JObject.Load(reader);
            var store = new Store();
            foreach (var p in (JObject)seed["classes"])
            {
                var c = new VClass { Name = p.Key, AsString = (string)p.Value["asString"] };
                foreach (var m in (JObject)p.Value["members"] ?? new JObject())
                    c.Members[m.Key] = (string)m.Value;
                store.Classes[p.Key] = c;
            }
            foreach (var p in (JObject)seed["classes"])
                if (p.Value["parent"] != null)
                    store.Classes[p.Key].Parent = store.GetClass((string)p.Value["parent"]);
            foreach (JObject o in seed["objects"])
            {
                var obj = new VObject { Id = (long)o["id"], Class = store.GetClass((string)o["class"]) };
                foreach (var p in o)
                {
                    if (p.Key == "id" || p.Key == "class" || p.Value.Type == JTokenType.Null)
                        continue;
                    if (p.Key == "zusatzfelder")
                    {
                        foreach (var z in (JObject)p.Value)
                            obj.Values["zusatzfeld:" + z.Key] = (string)z.Value;
                        continue;
                    }
                    var type = TypeOf(obj.Class, p.Key) ?? throw new VertecFault($"Unknown member '{p.Key}' of class '{obj.Class.Name}'.");
                    obj.Values[p.Key] = type.StartsWith("list")
                        ? p.Value.Select(x => (long)x).ToList()
                        : FromText(type, Convert.ToString(((JValue)p.Value).Value, CultureInfo.InvariantCulture));
                }
                store.Objects.Add(obj.Id, obj);
            }
            store.Logins.AddRange(seed["logins"].Cast<JObject>());
            store._nextId = Math.Max(1000, store.Objects.Keys.DefaultIfEmpty().Max() + 1);
            return store;
        }

        /// <summary>The member's type; dokPfad is on every class. Null when the class has no such member.</summary>
        public static string TypeOf(VClass c, string member) =>
            member.Equals("dokPfad", StringComparison.OrdinalIgnoreCase) ? "string" : c.MemberType(member);

        public VClass GetClass(string name) =>
            name != null && Classes.TryGetValue(name, out var c) ? c : throw new VertecFault($"Unknown class '{name}'.");

        public VObject Get(long id) => Objects.TryGetValue(id, out var o) ? o : null;

        public VObject GetExisting(long id) => Get(id) ?? throw new VertecFault($"Object with objref {id} not found.");

        public IEnumerable<VObject> AllInstances(VClass c) => Objects.Values.Where(o => o.Class.IsKindOf(c));

        public void Add(VObject o)
        {
            o.Id = _nextId++;
            Objects.Add(o.Id, o);
        }

        /// <summary>A login of an active user by password, or (password null) by API token.</summary>
        public VObject User(string loginname, string password, string apiToken = null)
        {
            var login = Logins.FirstOrDefault(l => apiToken != null
                ? (string)l["apiToken"] == apiToken
                : string.Equals((string)l["loginname"], loginname, StringComparison.OrdinalIgnoreCase) && (string)l["password"] == password);
            return login == null ? null : AllInstances(GetClass("Projektbearbeiter")).FirstOrDefault(u =>
                string.Equals(u.Values.TryGetValue("loginname", out var n) ? n as string : null, (string)login["loginname"], StringComparison.OrdinalIgnoreCase)
                && u.Values.TryGetValue("aktiv", out var a) && a is true);
        }

        /// <summary>Sets a member from a Create/Update element: text (CDATA) or &lt;objref&gt;; a list member adds.</summary>
        public void Set(VObject o, XElement m)
        {
            var name = m.Name.LocalName;
            var type = TypeOf(o.Class, name) ?? throw new VertecFault($"Unknown member '{name}' of class '{o.Class.Name}'.");
            var objref = m.Element("objref");
            if (objref == null && m.HasElements)
                throw new VertecFault($"Unsupported value for member '{name}'.");
            var text = (objref ?? m).Value.TrimEnd('\u001e');
            object value;
            try
            {
                value = text == "" && type != "string" ? null : FromText(type, text);
            }
            catch (FormatException)
            {
                throw new VertecFault($"Invalid value '{text}' for member '{name}'.");
            }
            var targetClass = type.Contains(":") ? type.Substring(type.IndexOf(':') + 1) : "";
            if (value != null && type.Contains(":"))
            {
                var target = GetExisting((long)value);
                if (targetClass != "" && !target.Class.IsKindOf(GetClass(targetClass)))
                    throw new VertecFault($"Object {value} is no {targetClass} for member '{name}'.");
            }
            if (!type.StartsWith("list"))
                o.Values[name] = value;
            else if (value != null)
            {
                if (!(o.Values.TryGetValue(name, out var list) && list is List<long>))
                    o.Values[name] = list = new List<long>();
                ((List<long>)list).Add((long)value);
            }
        }

        private static object FromText(string type, string text)
        {
            if (type == "int" || type.StartsWith("ref") || type.StartsWith("list"))
                return long.Parse(text, CultureInfo.InvariantCulture);
            if (type == "bool")
                return text == "1" || text == "Y" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (type == "date")
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).DateTime;
            return text;
        }
    }
}
