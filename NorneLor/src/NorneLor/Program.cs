/*
 * Starts the Windows Forms app by passing command-line arguments to PublicApplication.Run, and
 * holds shared state: the Public session that requests go through, one JSON serializer and a
 * string lookup helper.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NorneLor
{
    internal static class Program
    {
        public const bool PublicMode = true;
        public const bool EmployeeMode = false;
        public static PublicSession Public;

        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws after that.
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            PublicApplication.Run(args);
        }

        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 6000000 };
        public static string Str(IDictionary<string, object> value, string key)
        {
            object item;
            // A missing key or a non-string value such as a number gives an empty string, never
            // null.
            return value.TryGetValue(key, out item) && item is string ? (string)item : "";
        }
    }
}
