// Stand-in for Nancy's model binding (Nancy is not served here): only the members that the web UIs of parts 010
// and 027 call. A JSON body (Content-Type application/json) is handed to Newtonsoft.Json; otherwise a new
// instance gets each public settable property from the query string, then from the form fields (names
// case-insensitive). bool is true for "true", "on" or "1" (the first of repeated values); the other types
// (string, Guid, int, long, DateTime, enums by number or name, and their nullable forms) go through their
// TypeConverter (current culture); an empty or unconvertible value leaves the property as it is.
using System;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        public static T Bind<T>(this NancyModule module) => (T)Bind(module.Context.Request, typeof(T));

        /// <summary>A value that binds when it is converted: <c>SomeViewModel model = this.Bind();</c></summary>
        public static dynamic Bind(this NancyModule module) => new PendingBinding(module.Context.Request);

        private static object Bind(Request request, Type type)
        {
            if (request.ContentType.StartsWith("application/json") && request.Body.Trim().Length > 0)
            {
                return JsonConvert.DeserializeObject(request.Body, type);
            }
            var model = Activator.CreateInstance(type, true);
            var values = request.QueryValues.Concat(request.Form);
            foreach (var property in type.GetProperties().Where(p => p.GetSetMethod() != null && p.GetIndexParameters().Length == 0))
            {
                foreach (var value in values.Where(v => string.Equals(v.Key, property.Name, StringComparison.OrdinalIgnoreCase) && v.Value != string.Empty))
                {
                    try
                    {
                        property.SetValue(model, property.PropertyType == typeof(bool)
                            ? new[] { "true", "on", "1" }.Contains(value.Value.Split(',')[0].ToLowerInvariant())
                            : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(value.Value));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return model;
        }

        private class PendingBinding : DynamicObject
        {
            private readonly Request _request;
            public PendingBinding(Request request) { _request = request; }

            public override bool TryConvert(ConvertBinder binder, out object result)
            {
                result = Bind(_request, binder.Type);
                return true;
            }
        }
    }
}
