using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// The Exception Extensions Class
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The Write To Method
        /// </summary>
        /// <param name="exception">The exception</param>
        /// <returns>the string representation of the exceptioon</returns>
        public static string WriteTo(this Exception exception)
        {
            // The invariant culture keeps the numbers written into the text, such as HRESULT, the
            // same on every machine.
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                exception.WriteTo(writer);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The Write to Method
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="writer">The Textwriter</param>
        /// <param name="addCallstackInfo">Add the stacktrace</param>
        public static void WriteTo(this Exception exception, TextWriter writer, bool addCallstackInfo = true)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // Walks the InnerException chain from the outermost exception inward. Each exception's
            // block is separated from the previous one by a blank line.
            bool firstException = true;
            while (exception != null)
            {
                if (!firstException)
                {
                    writer.WriteLine();
                    writer.WriteLine();
                }

                firstException = false;
                writer.WriteLine(exception.Message);
                if (addCallstackInfo)
                {
                    // The HRESULT is printed both as a decimal and as 8 hex digits. For example,
                    // -2146233088 prints as 0x80131500.
                    writer.WriteLine("HRESULT: {0} 0x{0:X8}", exception.HResult);
                }

                writer.WriteLine("(" + exception.GetType().FullName + ")");
                // Data entries are written as key: "value". A null value gives an empty string
                // between the quotes.
                if (exception.Data.Count > 0)
                {
                    writer.WriteLine("Exception.Data:");
                    foreach (object key in exception.Data.Keys)
                    {
                        writer.Write(key.ToString());
                        writer.Write(": \"");
                        writer.Write(exception.Data[key]);
                        writer.WriteLine("\"");
                    }
                }

                if (addCallstackInfo)
                {
                    // The stack trace is null for an exception that was never thrown. A
                    // placeholder is printed in that case so the line is still present.
                    writer.WriteLine(exception.StackTrace ?? "(null StackTrace)");
                }

                exception = exception.InnerException;
            }
        }

        /// <summary>
        /// The Write to Method
        /// </summary>
        /// <param name="exception">The exception</param>
        /// <param name="stringBuilder">The String Builder</param>
        public static void WriteTo(this Exception exception, StringBuilder stringBuilder)
        {
            // Routes through the overload that validates its arguments, so a null exception or
            // builder throws ArgumentNullException.
            exception.WriteTo(stringBuilder, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Write To No Stack Method
        /// </summary>
        /// <param name="exception">The exception</param>
        /// <param name="stringBuilder">The string builder</param>
        public static void WriteToNoCallstack(this Exception exception, StringBuilder stringBuilder)
        {
            exception.WriteTo(stringBuilder, CultureInfo.InvariantCulture, false);
        }

        /// <summary>
        /// The Write To method
        /// </summary>
        /// <param name="exception">The exception</param>
        /// <param name="stringBuilder">The string builder</param>
        /// <param name="formatProvider">The format provide</param>
        /// <param name="addCallstackInfo">Add the Stacktrace</param>
        public static void WriteTo(this Exception exception, StringBuilder stringBuilder, IFormatProvider formatProvider, bool addCallstackInfo = true)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            if (stringBuilder == null)
            {
                throw new ArgumentNullException(nameof(stringBuilder));
            }

            // The writer appends to the caller's builder. Disposing it does not discard the text
            // already appended.
            using var writer = new StringWriter(stringBuilder, formatProvider);
            exception.WriteTo(writer, addCallstackInfo);
        }

        /// <summary>
        /// The Append to Hash Method
        /// </summary>
        /// <param name="hash">The hash value</param>
        /// <param name="value">The value</param>
        private static void AppendHash(ref int hash, string value)
        {
            if (value == null)
            {
                return;
            }

            foreach (char c in value)
            {
                // This is a multiply-by-13 rolling hash over the characters. A null string leaves
                // the hash unchanged.
                hash = (13 * hash) + c.GetHashCode();
            }
        }
    }
}
