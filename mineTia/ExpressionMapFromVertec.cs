/*
 * Describes one mapping from an OCL expression to an Outlook field. It has a display text for the
 * field that converts through OutlookFields.OutlookFieldsHumanReadable by array index. The
 * factories create blank or example rows.
 */
using System;

namespace mineTia
{
    public class ExpressionMapFromVertec
    {
        public Guid Id { get; set; }
        public string OclExpression { get; set; }

        public OutlookField MapToOutlookField { get; set; }

        public string MapToOutlookFieldHumanReadable
        {
            get => OutlookFields.OutlookFieldsHumanReadable[(int)MapToOutlookField];
            // An unknown text leaves MapToOutlookField unchanged; the getter throws when the enum
            // value has no entry in the array.
            set
            {
                var index = Array.IndexOf(OutlookFields.OutlookFieldsHumanReadable, value);
                if (index != -1)
                {
                    var res = (OutlookField)Enum.Parse(typeof(OutlookField), index.ToString());
                    MapToOutlookField = res;
                }
            }
        }

        public string Description { get; set; }

        internal static ExpressionMapFromVertec CreateNewEntry()
        {
            return new ExpressionMapFromVertec()
            {
                Id = Guid.NewGuid(),
                Description = "",
                MapToOutlookField = OutlookField.Picture,
                OclExpression = ""
            };

        }


        /// <summary>
        /// Same as CreateNewEntry, but filled in with a sample expression.
        /// </summary>
        internal static ExpressionMapFromVertec CreateNewExampleEntry()
        {
            return new ExpressionMapFromVertec()
            {
                Id = Guid.NewGuid(),
                Description = "",
                MapToOutlookField = OutlookField.Picture,
                OclExpression = "zusatzfeldBlob('Bild')"
            };
        }
    }
}
