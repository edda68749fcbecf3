/*
 * Returns every value of enum type T as a typed sequence, in the order Enum.GetValues yields them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace talriVel.MailMonkey.UI.WebInterface.Helpers
{
    public static class EnumUtils
    {
        public static IEnumerable<T> GetValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }
    }
}
