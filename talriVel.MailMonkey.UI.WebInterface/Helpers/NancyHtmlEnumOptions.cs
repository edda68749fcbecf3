/*
 * Turns an enum type into option entries for an HTML select, each with a numeric value, a display
 * name and a selected flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace talriVel.MailMonkey.UI.WebInterface.Helpers
{
    public static class NancyHtmlEnumOptions
    {
        public static List<NancyHtmlEnumOption> FromEnum(int value, Type enumType, IList<string> translations = null)
        {
            var options = new List<NancyHtmlEnumOption>();
            var position = 0;

            foreach (var enumValue in Enum.GetValues(enumType))
            {
                var option = new NancyHtmlEnumOption();
                // Value and selection use the member's position in Enum.GetValues order, not its
                // numeric value, so value must be a position.
                option.IsSelected = position == value;

                // A translation replaces the name only when the list has an entry at this
                // position; e.g. two translations for three members leave the third with its enum
                // name.
                if (translations == null || translations.Count < position + 1)
                {
                    option.Name = enumValue.ToString();
                }
                else
                {
                    option.Name = translations[position];
                }

                option.Value = position;

                options.Add(option);
                position++;
            }

            return options;
        }
    }

    public class NancyHtmlEnumOption
    {
        public int Value { get; set; }

        public string Name { get; set; }

        public bool IsSelected { get; set; }
    }
}
