/*
 * Builds option entries for an HTML select from an array of string names, marking the name equal
 * to the given value as selected and optionally putting an empty entry first.
 */
using System.Collections.Generic;
using System.Resources;
using talriVel.MailMonkey.UI.WebInterface.ViewModels;

namespace talriVel.MailMonkey.UI.WebInterface.Helpers
{
    public static class NancyHtmlStringOptions
    {
        public static List<NancyHtmlStringOption> FromArray(
            string value,
            string[] names,
            string[] translations = null,
            bool addEmptySelection = false)
        {
            var options = new List<NancyHtmlStringOption>();
            var index = 0;

            // The empty entry has Value string.Empty and is selected when value is null or empty.
            // index is not advanced for it, so translations still line up with names.
            if (addEmptySelection)
            {
                var opt = new NancyHtmlStringOption();
                opt.Name = "--ohne--";
                opt.Value = string.Empty;

                if (string.IsNullOrEmpty(value))
                {
                    opt.IsSelected = true;
                }

                options.Add(opt);
            }

            foreach (var name in names)
            {
                var option = new NancyHtmlStringOption();
                // The == comparison is ordinal and case-sensitive, and more than one option is
                // selected if names holds duplicates of value.
                option.IsSelected = name == value;

                if (translations == null || translations.Length < index + 1)
                {
                    option.Name = name;
                }
                else
                {
                    option.Name = translations[index];
                }

                // Value is always the raw name; only the displayed Name is replaced, and only when
                // translations has an entry at the same index.
                option.Value = name;

                options.Add(option);
                index++;
            }

            return options;
        }
    }

    public class NancyHtmlStringOption
    {
        public string Value { get; set; }

        public string Name { get; set; }

        public bool IsSelected { get; set; }
    }
}
