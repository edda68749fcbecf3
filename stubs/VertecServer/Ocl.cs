// Stand-in for the Vertec server: tokenizer, parser and evaluator of the small OCL and sqlwhere grammar
// that the callers send; anything outside it is a VertecFault.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VertecServer
{
    /// <summary>An evaluated expression, given its context object (self).</summary>
    public delegate object Ev(object self);

    /// <summary>Content of a blob member (one character per byte).</summary>
    public class Blob
    {
        public string Data;
        public override string ToString() => Data;
    }

    public abstract class Parser
    {
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private List<(char Kind, string Text)> _tokens;
        private int _pos;

        protected void Tokenize(string text)
        {
            _tokens = new List<(char, string)>();
            _pos = 0;
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                    i++;
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    _tokens.Add(('i', text.Substring(start, i - start)));
                }
                else if (char.IsDigit(c))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1]))) i++;
                    _tokens.Add(('n', text.Substring(start, i - start)));
                }
                else if (c == '\'')
                {
                    var sb = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= text.Length) throw new VertecFault("Unterminated string literal.");
                        if (text[i] == '\'' && !(i + 1 < text.Length && text[i + 1] == '\'')) break;
                        if (text[i] == '\'') i++;
                        sb.Append(text[i]);
                    }
                    i++;
                    _tokens.Add(('s', sb.ToString()));
                }
                else
                {
                    var two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                    var op = two == "->" || two == "<>" ? two : "().,=+".IndexOf(c) >= 0 ? c.ToString() : throw new VertecFault($"Unexpected character '{c}' in '{text}'.");
                    _tokens.Add(('o', op));
                    i += op.Length;
                }
            }
            _tokens.Add(('e', "end of expression"));
        }

        protected (char Kind, string Text) Next() => _tokens[_pos < _tokens.Count - 1 ? _pos++ : _pos];

        protected bool PeekOp(string op) => _tokens[_pos] == ('o', op);

        protected bool Op(string op) => PeekOp(op) && Next().Kind == 'o';

        protected bool Word(string word)
        {
            if (_tokens[_pos].Kind != 'i' || !_tokens[_pos].Text.Equals(word, StringComparison.OrdinalIgnoreCase)) return false;
            _pos++;
            return true;
        }

        protected void Expect(string text)
        {
            if (!(Op(text) || Word(text))) throw new VertecFault($"'{text}' expected instead of '{_tokens[_pos].Text}'.");
        }

        protected string Ident()
        {
            var t = Next();
            return t.Kind == 'i' ? t.Text : throw new VertecFault($"Name expected instead of '{t.Text}'.");
        }

        protected void ExpectEnd()
        {
            if (_tokens[_pos].Kind != 'e') throw new VertecFault($"Unexpected '{_tokens[_pos].Text}'.");
        }

        protected static bool IsNum(object v) => v is long || v is decimal || v is bool;

        protected static decimal Dec(object v) => v is bool b ? (b ? 1 : 0) : Convert.ToDecimal(v, Inv);

        protected static bool Like(string value, string pattern) =>
            Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>
    /// OCL: Class[.allInstances], ->select/first/orderby/sqllike, member paths (null-safe; a dot on a list
    /// applies to each element), .toLower .asString .notnull .formatdatetime('fmt') .zusatzfeldBlob('x'),
    /// oclIsTypeOf / oclIsKindOf / oclAsType, if-then-else-endif, or, and, =, &lt;&gt;, +, literals, self, date.
    /// </summary>
    public class Ocl : Parser
    {
        /// <summary>An empty reference member (rendered as &lt;objref/&gt;).</summary>
        public static readonly object NoRef = new object();
        private readonly Store _store;
        private readonly VObject _user;
        private readonly Dictionary<Ev, VClass> _classNodes = new Dictionary<Ev, VClass>();
        private readonly Dictionary<VClass, Ev> _asString = new Dictionary<VClass, Ev>();

        public Ocl(Store store, VObject user)
        {
            _store = store;
            _user = user;
        }

        public Ev Compile(string text)
        {
            Tokenize(text);
            var e = Or();
            ExpectEnd();
            return e;
        }

        public static bool IsNull(object v) => v == null || v == NoRef;

        private Ev Or()
        {
            var l = And();
            while (Word("or")) { var a = l; var b = And(); l = s => Truth(a(s)) || Truth(b(s)); }
            return l;
        }

        private Ev And()
        {
            var l = Compare();
            while (Word("and")) { var a = l; var b = Compare(); l = s => Truth(a(s)) && Truth(b(s)); }
            return l;
        }

        private Ev Compare()
        {
            var l = Plus();
            if (Op("=")) { var r = Plus(); return s => Same(l(s), r(s)); }
            if (Op("<>")) { var r = Plus(); return s => !Same(l(s), r(s)); }
            return l;
        }

        private Ev Plus()
        {
            var l = Postfix();
            while (Op("+"))
            {
                var a = l; var b = Postfix();
                l = s =>
                {
                    object x = a(s), y = b(s);
                    if (x is long i && y is long j) return i + j;
                    return IsNum(x) && IsNum(y) && !(x is bool || y is bool) ? (object)(Dec(x) + Dec(y)) : Text(x) + Text(y);
                };
            }
            return l;
        }

        private Ev Postfix()
        {
            var e = Primary();
            while (true)
            {
                if (_classNodes.ContainsKey(e) && Op("."))
                {
                    Expect("allInstances");
                    var extent = e;
                    e = s => extent(s);
                }
                else if (Op("."))
                    e = Dot(e, Ident(), Args());
                else if (Op("->"))
                    e = Arrow(e, Ident(), Args());
                else
                    return e;
            }
        }

        private List<Ev> Args()
        {
            var args = new List<Ev>();
            if (!Op("(") || Op(")")) return args;
            do args.Add(Or()); while (Op(","));
            Expect(")");
            return args;
        }

        private Ev Primary()
        {
            var t = Next();
            if (t.Kind == 'n')
            {
                object v = t.Text.Contains(".") ? (object)decimal.Parse(t.Text, Inv) : long.Parse(t.Text, Inv);
                return s => v;
            }
            if (t.Kind == 's') return s => t.Text;
            if (t == ('o', "(")) { var e = Or(); Expect(")"); return e; }
            if (t.Kind != 'i') throw new VertecFault($"Unexpected '{t.Text}'.");
            switch (t.Text.ToLowerInvariant())
            {
                case "if":
                    var c = Or(); Expect("then"); var a = Or(); Expect("else"); var b = Or(); Expect("endif");
                    return s => Truth(c(s)) ? a(s) : b(s);
                case "true": return s => true;
                case "false": return s => false;
                case "self": return s => s;
                case "date": return s => DateTime.Today;
            }
            if (!PeekOp("(") && _store.Classes.TryGetValue(t.Text, out var cls) && cls.Name == t.Text)
            {
                Ev extent = s => _store.AllInstances(cls).Cast<object>().ToList();
                _classNodes[extent] = cls;
                return extent;
            }
            return Dot(s => s ?? throw new VertecFault($"Unknown class or member '{t.Text}' without context object."), t.Text, Args());
        }

        private Ev Dot(Ev receiver, string name, List<Ev> args)
        {
            var n = name.ToLowerInvariant();
            if (args.Count != (new[] { "formatdatetime", "zusatzfeldblob", "oclistypeof", "ocliskindof", "oclastype" }.Contains(n) ? 1 : 0))
                throw new VertecFault($"Unknown operation '{name}' with {args.Count} argument(s).");
            VClass Type() => _classNodes.TryGetValue(args[0], out var c) ? c : throw new VertecFault($"{name} needs a class name.");
            Func<object, object, object> op; // (self, value) -> result
            switch (n)
            {
                case "asstring": op = (s, v) => AsString(v); break;
                case "tolower": op = (s, v) => IsNull(v) ? null : Text(v).ToLowerInvariant(); break;
                case "notnull": op = (s, v) => !IsNull(v); break;
                case "formatdatetime":
                    op = (s, v) => v is DateTime d ? FormatDateTime(d, Text(args[0](s))) : IsNull(v) ? null : throw new VertecFault("formatdatetime needs a date.");
                    break;
                case "zusatzfeldblob":
                    op = (s, v) => v is VObject o && o.Values.TryGetValue("zusatzfeld:" + Text(args[0](s)), out var z) && z != null ? new Blob { Data = (string)z } : null;
                    break;
                case "oclistypeof": { var c = Type(); op = (s, v) => v is VObject o && o.Class == c; break; }
                case "ocliskindof": { var c = Type(); op = (s, v) => v is VObject o && o.Class.IsKindOf(c); break; }
                case "oclastype": { var c = Type(); op = (s, v) => v is VObject o && o.Class.IsKindOf(c) ? o : NoRef; break; }
                default:
                    op = (s, v) => Member(v, name);
                    break;
            }
            return s =>
            {
                var value = receiver(s);
                if (!(value is List<object> list)) return op(s, value);
                var result = new List<object>();
                foreach (var item in list.Select(x => op(s, x)).Where(x => !IsNull(x)))
                    if (item is List<object> inner) result.AddRange(inner); else result.Add(item);
                return result;
            };
        }

        private Ev Arrow(Ev receiver, string name, List<Ev> args)
        {
            var n = name.ToLowerInvariant();
            if (args.Count != (n == "first" ? 0 : 1) || !new[] { "select", "first", "orderby", "sqllike" }.Contains(n))
                throw new VertecFault($"Unknown collection operation '{name}' with {args.Count} argument(s).");
            var arg = args.FirstOrDefault();
            List<object> Items(object v) => v is List<object> l ? l : IsNull(v) ? new List<object>() : new List<object> { v };
            switch (n)
            {
                case "select": return s => Items(receiver(s)).Where(x => Truth(arg(x))).ToList();
                case "first": return s => Items(receiver(s)).FirstOrDefault();
                case "orderby": return s => Items(receiver(s)).OrderBy(x => arg(x), Comparer<object>.Create(CompareValues)).ToList();
                default: return s => { var v = receiver(s); return !IsNull(v) && Like(Text(v), Text(arg(s))); };
            }
        }

        /// <summary>A member of an object: null for a null receiver, a fault for an unknown member.</summary>
        public object Member(object v, string name)
        {
            if (IsNull(v)) return null;
            if (!(v is VObject o)) throw new VertecFault($"'{name}' is not a member of a {v.GetType().Name}.");
            if (name.Equals("boldid", StringComparison.OrdinalIgnoreCase)) return o.Id;
            if (name.Equals("asString", StringComparison.OrdinalIgnoreCase)) return AsString(o);
            if (o.Class.Name == "TimSession" && name.Equals("login", StringComparison.OrdinalIgnoreCase)) return _user ?? NoRef;
            var type = Store.TypeOf(o.Class, name) ?? throw new VertecFault($"Unknown member '{name}' of class '{o.Class.Name}'.");
            o.Values.TryGetValue(name, out var raw);
            if (name.Equals("dokPfad", StringComparison.OrdinalIgnoreCase) && raw == null)
                return Path.Combine(_store.DocumentRoot, o.Class.Name, o.Id.ToString(Inv));
            if (type.StartsWith("ref")) return raw == null ? NoRef : _store.Get((long)raw) ?? NoRef;
            if (type.StartsWith("list")) return ((List<long>)raw ?? new List<long>()).Select(_store.Get).Where(x => x != null).Cast<object>().ToList();
            if (type == "blob" && raw != null) return new Blob { Data = (string)raw };
            return raw;
        }

        private object AsString(object v)
        {
            if (!(v is VObject o)) return v is DateTime d ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm:ss", Inv) : IsNull(v) ? null : Text(v);
            if (!_asString.TryGetValue(o.Class, out var e))
                _asString[o.Class] = e = new Ocl(_store, _user).Compile(o.Class.AsStringExpression);
            return Text(e(o));
        }

        private string Text(object v) =>
            IsNull(v) ? "" : v is VObject || v is DateTime ? (string)AsString(v) : v is decimal m ? m.ToString(CultureInfo.GetCultureInfo("de-DE")) : Convert.ToString(v, Inv);

        private static bool Truth(object v) => v is bool b ? b : IsNull(v) ? false : throw new VertecFault("Boolean value expected.");

        private bool Same(object a, object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            if (IsNum(a) && IsNum(b)) return Dec(a) == Dec(b);
            if (a is VObject || b is VObject || a is DateTime || b is DateTime) return Equals(a, b);
            return Text(a) == Text(b);
        }

        private int CompareValues(object a, object b)
        {
            if (IsNull(a) || IsNull(b)) return (IsNull(a) ? 0 : 1) - (IsNull(b) ? 0 : 1);
            if (IsNum(a) && IsNum(b)) return Dec(a).CompareTo(Dec(b));
            if (a is DateTime x && b is DateTime y) return x.CompareTo(y);
            if (a is VObject p && b is VObject q) return p.Id.CompareTo(q.Id);
            return string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Delphi date format tokens: yyyy yy mm dd hh nn (minutes) ss; anything else is copied.</summary>
        private static string FormatDateTime(DateTime d, string format)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < format.Length;)
            {
                var rest = format.Substring(i).ToLowerInvariant();
                var token = new[] { "yyyy", "yy", "mm", "dd", "hh", "nn", "ss" }.FirstOrDefault(rest.StartsWith);
                if (token == null) { sb.Append(format[i++]); continue; }
                // Delphi's FormatDateTime shows minutes for mm right after h or hh, and it also
                // knows single-letter specifiers such as d, m and h, longer ones such as mmm and
                // dddd, and quoted literal text. This stub does not: mm always gives the month, a
                // lone d is copied as it stands, dddd gives the two-digit day twice, and quote
                // marks are copied while the text between them is still read as tokens.
                sb.Append(d.ToString(token == "mm" ? "MM" : token == "hh" ? "HH" : token == "nn" ? "mm" : token, Inv));
                i += token.Length;
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// sqlwhere: col = / &lt;&gt; / like value, upper(..), and, or, parentheses, col in (values),
    /// col in (select col from Class [where ..]); columns are members (case-insensitive), bold_id the id,
    /// a reference column holds the target's id. sqlorder: col [asc|desc], ..
    /// </summary>
    public class Sql : Parser
    {
        private readonly Store _store;

        public Sql(Store store)
        {
            _store = store;
        }

        public Func<VObject, bool> Where(string text)
        {
            Tokenize(text);
            var cond = Or();
            ExpectEnd();
            return cond;
        }

        public List<VObject> Order(List<VObject> objects, string text)
        {
            IOrderedEnumerable<VObject> sorted = null;
            foreach (var part in text.Split(','))
            {
                var words = part.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var desc = words.Length == 2 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                if (words.Length == 0 || words.Length > 2 || words.Length == 2 && !desc && !words[1].Equals("asc", StringComparison.OrdinalIgnoreCase))
                    throw new VertecFault($"Invalid sqlorder '{text}'.");
                Func<VObject, object> key = o => Column(o, words[0]);
                var comparer = Comparer<object>.Create((a, b) => a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1)
                    : IsNum(a) && IsNum(b) ? Dec(a).CompareTo(Dec(b)) : Comparer<object>.Default.Compare(a, b));
                sorted = sorted == null
                    ? (desc ? objects.OrderByDescending(key, comparer) : objects.OrderBy(key, comparer))
                    : (desc ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer));
            }
            return sorted.ToList();
        }

        private Func<VObject, bool> Or()
        {
            var l = And();
            while (Word("or")) { var a = l; var b = And(); l = o => a(o) || b(o); }
            return l;
        }

        private Func<VObject, bool> And()
        {
            var l = Condition();
            while (Word("and")) { var a = l; var b = Condition(); l = o => a(o) && b(o); }
            return l;
        }

        private Func<VObject, bool> Condition()
        {
            if (Op("(")) { var c = Or(); Expect(")"); return c; }
            var l = Operand();
            if (Op("=")) { var r = Operand(); return o => Equal(l(o), r(o)); }
            if (Op("<>")) { var r = Operand(); return o => l(o) != null && r(o) != null && !Equal(l(o), r(o)); }
            if (Word("like")) { var r = Operand(); return o => l(o) != null && r(o) != null && Like(Convert.ToString(l(o), Inv), Convert.ToString(r(o), Inv)); }
            Expect("in");
            Expect("(");
            if (Word("select"))
            {
                var column = Ident();
                Expect("from");
                var cls = _store.GetClass(Ident());
                var where = Word("where") ? Or() : o => true;
                Expect(")");
                return o => { var v = l(o); return _store.AllInstances(cls).Where(where).Any(x => Equal(v, Column(x, column))); };
            }
            var values = new List<Func<VObject, object>>();
            do values.Add(Operand()); while (Op(","));
            Expect(")");
            return o => values.Any(v => Equal(l(o), v(o)));
        }

        private Func<VObject, object> Operand()
        {
            var t = Next();
            if (t.Kind == 'n') { var d = decimal.Parse(t.Text, Inv); return o => d; }
            if (t.Kind == 's') return o => t.Text;
            if (t.Kind != 'i') throw new VertecFault($"Unexpected '{t.Text}' in sqlwhere.");
            if (t.Text.Equals("upper", StringComparison.OrdinalIgnoreCase) && Op("("))
            {
                var inner = Operand();
                Expect(")");
                return o => (inner(o) as string)?.ToUpperInvariant() ?? inner(o);
            }
            return o => Column(o, t.Text);
        }

        /// <summary>A column's SQL value: bold_id the id, a reference the target id, a boolean 1/0.</summary>
        private static object Column(VObject o, string column)
        {
            if (column.Equals("bold_id", StringComparison.OrdinalIgnoreCase) || column.Equals("boldid", StringComparison.OrdinalIgnoreCase)) return o.Id;
            var type = Store.TypeOf(o.Class, column) ?? throw new VertecFault($"Unknown column '{column}' of class '{o.Class.Name}'.");
            if (type.StartsWith("list")) throw new VertecFault($"Column '{column}' is a list.");
            o.Values.TryGetValue(column, out var v);
            return v is bool b ? (b ? 1L : 0L) : v;
        }

        private static bool Equal(object a, object b)
        {
            if (a == null || b == null) return false;
            if (IsNum(a) || IsNum(b))
                return decimal.TryParse(Convert.ToString(a, Inv), NumberStyles.Number, Inv, out var x)
                    && decimal.TryParse(Convert.ToString(b, Inv), NumberStyles.Number, Inv, out var y) && x == y;
            if (a is DateTime || b is DateTime) return Equals(a, b);
            return string.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
