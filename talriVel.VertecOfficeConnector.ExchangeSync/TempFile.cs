/*
 * Builds a unique path in the temp folder without creating the file; at 14:03:07.123 the name ends
 * in -140307123.
 */
using System;
using System.IO;

namespace talriVel.VertecOfficeConnector.ExchangeSync
{
    public class TempFile
    {
        public static string GetTempFileName()
        {
            return Path.Combine(Path.GetTempPath(), $"oc-{Guid.NewGuid().ToString()}-{DateTime.Now.ToString("HHmmssfff")}");
        }
    }
}
