// Stand-in for Nancy's view engine (Nancy is not served here): renders the plain .html views of the web UIs of
// parts 010 and 027. View syntax:
//   @Model.Prop.Sub         a value (property or field) of the view model, HTML-encoded (a missing one or a null gives "")
//   @Raw.Model.Prop         the same, not encoded (for members that hold HTML)
//   @Each.List ... @EndEach repeats its content for every item of the model's list Prop; inside,
//   @Current.Prop           is a value of the item (@Current alone: the item itself; @Raw.Current.Prop raw)
//   @If.Prop ... @EndIf     content only when the value is true (a bool) or not null (any other type);
//   @IfNot.Prop ... @EndIf  content only when it is not. Paths of @Each/@If/@IfNot are on the model, or on the
//                           current item when they start with "Current." (@If.Current.IsActive); blocks nest.
// Layout: when views/_layout.html exists, every view is rendered into it at its @Body marker; the layout sees the
// same model as the view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Nancy.Helpers
{
    public static class SimpleViewEngine
    {
        public const string LayoutFileName = "_layout.html";

        private static readonly Regex Token = new Regex(
            @"@(?:(?<kind>Each|IfNot|If)\.(?<path>\w+(?:\.\w+)*)|(?<kind>EndEach|EndIf|Body)\b|(?<raw>Raw\.)?(?<path>(?:Model|Current)\b(?:\.\w+)*))");

        private class Node
        {
            public string Kind;
            public string Text;
            public bool Raw;
            public readonly List<Node> Children = new List<Node>();
        }

        public static Response Render(string viewFile, string layoutFile, object model)
        {
            var html = Render(Parse(File.ReadAllText(viewFile)), model, null, null);
            if (File.Exists(layoutFile))
            {
                html = Render(Parse(File.ReadAllText(layoutFile)), model, null, html);
            }
            return html;
        }

        private static List<Node> Parse(string template)
        {
            var root = new List<Node>();
            var open = new Stack<List<Node>>();
            var nodes = root;
            var position = 0;
            foreach (Match match in Token.Matches(template))
            {
                nodes.Add(new Node { Text = template.Substring(position, match.Index - position) });
                position = match.Index + match.Length;
                var kind = match.Groups["kind"].Success ? match.Groups["kind"].Value : "Value";
                if (kind == "EndEach" || kind == "EndIf")
                {
                    nodes = open.Pop();
                    continue;
                }
                var node = new Node { Kind = kind, Text = match.Groups["path"].Value, Raw = match.Groups["raw"].Success };
                nodes.Add(node);
                if (kind == "Each" || kind == "If" || kind == "IfNot")
                {
                    open.Push(nodes);
                    nodes = node.Children;
                }
            }
            nodes.Add(new Node { Text = template.Substring(position) });
            return root;
        }

        private static string Render(List<Node> nodes, object model, object current, string body)
        {
            var html = new StringBuilder();
            foreach (var node in nodes)
            {
                var value = node.Kind == null || node.Kind == "Body" ? null : Resolve(node.Text, model, current);
                switch (node.Kind)
                {
                    case null: html.Append(node.Text); break;
                    case "Body": html.Append(body); break;
                    case "Each":
                        foreach (var item in value as IEnumerable ?? new object[0])
                        {
                            html.Append(Render(node.Children, model, item, body));
                        }
                        break;
                    case "If":
                    case "IfNot":
                        if ((value is bool flag ? flag : value != null) == (node.Kind == "If"))
                        {
                            html.Append(Render(node.Children, model, current, body));
                        }
                        break;
                    default:
                        html.Append(node.Raw ? Convert.ToString(value) : HttpUtility.HtmlEncode(Convert.ToString(value)));
                        break;
                }
            }
            return html.ToString();
        }

        private static object Resolve(string path, object model, object current)
        {
            var names = path.Split('.');
            var value = names[0] == "Current" ? current : model;
            foreach (var name in names.Skip(names[0] == "Current" || names[0] == "Model" ? 1 : 0))
            {
                value = value?.GetType().GetProperty(name)?.GetValue(value) ?? value?.GetType().GetField(name)?.GetValue(value);
            }
            return value;
        }
    }
}
