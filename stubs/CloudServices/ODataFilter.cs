// $filter of the cloud stand-in's Graph lists: comparisons (eq ne gt ge lt le) of a property path with a literal,
// and / or / not, brackets, and any / all over a collection (e.g. singleValueExtendedProperties/any(ep: ep/id eq '..')).
// Property names and string values compare without case, as Graph does.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CloudServices
{
    internal class ODataFilter
    {
        private readonly List<string> _tokens;
        private readonly JToken _item;
        private readonly Dictionary<string, JToken> _variables = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
        private int _position;

        private ODataFilter(string filter, JToken item)
        {
            _tokens = Regex.Matches(filter, @"'(?:[^']|'')*'|-?\d[\w\-:.+]*|[(),:]|[^\s(),:']+").Cast<Match>().Select(m => m.Value).ToList();
            _item = item;
        }

        public static bool Matches(string filter, JToken item) => string.IsNullOrWhiteSpace(filter) || new ODataFilter(filter, item).Or();

        private string Next() => _tokens[_position++];

        private bool Take(string token)
        {
            if (_position < _tokens.Count && string.Equals(_tokens[_position], token, StringComparison.OrdinalIgnoreCase))
            {
                _position++;
                return true;
            }
            return false;
        }

        // Both sides are always read, so that the position moves past them.
        private bool Or()
        {
            var result = And();
            while (Take("or"))
                result = And() | result;
            return result;
        }

        private bool And()
        {
            var result = Not();
            while (Take("and"))
                result = Not() & result;
            return result;
        }

        private bool Not() => Take("not") ? !Not() : Primary();

        private bool Primary()
        {
            if (Take("("))
            {
                var inner = Or();
                Take(")");
                return inner;
            }
            var path = Next();
            var lambda = Regex.Match(path, "^(.*)/(any|all)$", RegexOptions.IgnoreCase);
            if (!lambda.Success)
                return Compare(Resolve(path), Next().ToLowerInvariant(), Next());
            Take("(");
            var variable = Next();
            Take(":");
            int start = _position, end = start;
            for (var depth = 0; _tokens[end] != ")" || depth-- > 0; end++)
                if (_tokens[end] == "(")
                    depth++;
            var any = lambda.Groups[2].Value.ToLowerInvariant() == "any";
            var result = !any;
            foreach (var element in Resolve(lambda.Groups[1].Value) as JArray ?? new JArray())
            {
                _variables[variable] = element;
                _position = start;
                result = any ? Or() | result : Or() & result;
            }
            _variables.Remove(variable);
            _position = end + 1;
            return result;
        }

        private JToken Resolve(string path)
        {
            var parts = path.Split('/');
            var current = _variables.TryGetValue(parts[0], out var variable) ? variable : CloudServer.Get(_item, parts[0]);
            foreach (var part in parts.Skip(1))
                current = CloudServer.Get(current, part);
            return current;
        }

        private static bool Compare(JToken value, string op, string literal)
        {
            var left = value == null || value.Type == JTokenType.Null ? null : value.ToString();
            var right = literal == "null" ? null : literal.StartsWith("'") ? literal.Substring(1, literal.Length - 2).Replace("''", "'") : literal;
            int order;
            if (left == null || right == null)
                order = left == right ? 0 : left == null ? -1 : 1;
            else if (double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                order = a.CompareTo(b);
            else if (DateTimeOffset.TryParse(left, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var x) && DateTimeOffset.TryParse(right, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var y))
                order = x.CompareTo(y);
            else
                order = string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "eq": return order == 0;
                case "ne": return order != 0;
                case "gt": return order > 0;
                case "ge": return order >= 0;
                case "lt": return order < 0;
                case "le": return order <= 0;
            }
            // Graph's in operator, as in subject in ('a','b'), also ends here, since only the six
            // comparison operators are known.
            throw new ArgumentException("unknown operator " + op);
        }
    }
}
