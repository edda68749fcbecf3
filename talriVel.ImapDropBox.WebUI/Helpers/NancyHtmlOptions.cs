/*
 * Builds the option list for an HTML select from the members of an enum type, optionally starting
 * with a placeholder entry. Each option's Value is its position in the list rather than the enum's
 * underlying number, and the selected flag and display name are chosen by that same position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace talriVel.ImapDropBox.WebUI.Helpers
{
    public static class NancyHtmlEnumOptions
    {
        /// <summary>
        /// The positions are counted with the placeholder included, so with createEmptySelection
        /// true and an enum {A, B}, value 2 selects B. A translation at the same position replaces
        /// the enum name, and any position past the end of translations falls back to the name.
        /// </summary>
        public static List<NancyHtmlEnumOption> FromEnum(int value, Type enumType, bool createEmptySelection, IList<string> translations = null)
        {
            List<NancyHtmlEnumOption> retVal = new List<NancyHtmlEnumOption>();
            Array enumValues = Enum.GetValues(enumType);
            List<string> listOfValuesToIterate = new List<string>();
            if (createEmptySelection)
            {
                listOfValuesToIterate.Add("keine Auswahl");
            }
            foreach (var enumValue in enumValues)
            {
                listOfValuesToIterate.Add(enumValue.ToString());
            }
            int i = 0;
            foreach (var valueName in listOfValuesToIterate)
            {

                NancyHtmlEnumOption option = new NancyHtmlEnumOption();
                option.IsSelected = i == value;

                if (translations == null || translations.Count < i + 1)
                {
                    option.Name = valueName.ToString();
                }
                else
                {
                    option.Name = translations[i];
                }

                option.Value = i;
                retVal.Add(option);
                i++;
            }
            return retVal;
        }
    }
    public class NancyHtmlEnumOption
    {
        public int Value { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }
    }
}
