using System;
using System.Text;

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// Message helpers of the persistence provider.
    /// </summary>
    public static class LocalToolbox
    {
        /// <summary>
        /// Builds a short error text: the given text followed by the exception's messages.
        /// </summary>
        /// <param name="preMessage">The text that says what failed.</param>
        /// <param name="e">The exception.</param>
        /// <returns>For example "Error producing the model: Could not find file 'x'."</returns>
        public static string MessageBuilder(string preMessage, Exception e)
        {
            return $"{preMessage}: {WriteExMsgsTo(e)}";
        }

        /// <summary>
        /// Returns the messages of an exception and of its inner exceptions, outermost first,
        /// separated by " ---> ".
        /// </summary>
        /// <param name="e">The exception; null gives an empty text.</param>
        /// <returns>The messages.</returns>
        public static string WriteExMsgsTo(Exception e)
        {
            var sb = new StringBuilder();
            for (Exception current = e; current != null; current = current.InnerException)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" ---> ");
                }
                sb.Append(current.Message);
            }
            return sb.ToString();
        }
    }
}
