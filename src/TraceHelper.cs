/*
 * Formats a message followed by every exception in an inner-exception chain, then writes the same
 * text to the console and to Trace under the given category.
 */
using System;
using System.Text;
using System.Diagnostics;
namespace LANDETRO.VSS
{
    public sealed class TraceHelper
    {
        // Methods
        public static void WriteLine(string message, Exception ex, string category)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("{0} ", message);
            builder.AppendLine();
            // Walks from the outermost exception inward; a null ex yields only the message line.
            while (ex != null)
            {
                builder.AppendFormat("message: {0} ", ex.Message);
                builder.AppendLine();
                // An exception that was never thrown has a null StackTrace, shown as "-none-".
                builder.AppendFormat("stack trace: {0} ", (ex.StackTrace == null) ? "-none-" : ex.StackTrace);
                builder.AppendLine();
                ex = ex.InnerException;
            }
            string s = builder.ToString();
            Console.Out.WriteLine(s);
            Trace.WriteLine(s, category);
        }
    }
}
