/*
 * Implements the string functions of the rules language as static methods. Each method's
 * attributes give its DSL name, return type, parameters, category and examples. Every method takes
 * its arguments as a params object array and first rejects a wrong argument count. It then turns
 * each text argument into a string with ToString and throws ArgumentException when one is null.
 * Boolean flags go through Convert.ToBoolean, and results come back boxed as object: a bool, an
 * int length or a new string. The methods keep no state, so they can be called in any order.
 */
using System;
using System.Text.RegularExpressions;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    /// <summary>
    /// Defines functions operating on strings.
    /// </summary>
    class StringFunctions
    {
        [Name("CONTAINS")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Returns true if the first string contains the second string.")]
        [Parameter("text", ResolutionType.String, "The string that may contain the string to seek.")]
        [Parameter("match", ResolutionType.String, "The string to seek.")]
        [Parameter("ignoreCase", ResolutionType.Boolean, "True if search ignores the case.")]
        [Category(FunctionCategory.Strings)]
        [Example("CONTAINS(\"HELLO Everyone\", \"he\", false)", "false")]
        [Example("CONTAINS(\"HELLO Everyone\", \"hE\", true)", "true")]
        [Example("CONTAINS(\"HELLO Everyone\", \"HE\", false)", "true")]
        [Example("CONTAINS(\"HELLO Everyone\", \"HE\", true)", "true")]
        public static object StrContains(params object[] parameters)
        {
            // Exactly three arguments are required, so the ignoreCase flag cannot be left out:
            // CONTAINS("abc", "b") throws here.
            if (parameters.Length != 3)
            {
                throw new ArgumentException("The function takes 3 parameters");
            }

            // The null-conditional ToString turns a null argument into null, which is rejected
            // below, and renders non-string values as text, so CONTAINS(12345, 23, false) searches
            // "12345" for "23" and returns true.
            var text = parameters[0]?.ToString();
            var match = parameters[1]?.ToString();
            // Convert.ToBoolean maps a null argument to false and a nonzero number to true, and
            // parses "true" or "false" text; other text such as "yes" throws FormatException.
            var ignoreCase = Convert.ToBoolean(parameters[2]);

            if (text == null)
            {
                throw new ArgumentException("The string to search cannot be null.");
            }

            if (match == null)
            {
                throw new ArgumentException("The match pattern to seek cannot be null.");
            }

            if (ignoreCase)
            {
                // IndexOf with InvariantCultureIgnoreCase finds the match whatever its case; any
                // index other than -1 means found. An empty match is found at index 0, so the
                // result is true.
                return text.IndexOf(match, StringComparison.InvariantCultureIgnoreCase) != -1;
            }
            else
            {
                // string.Contains compares ordinally and case-sensitively, so "he" is not found in
                // "HELLO Everyone"; an empty match returns true.
                return text.Contains(match);
            }
        }

        [Name("LEN")]
        [ReturnType(ResolutionType.Number)]
        [Description("Returns the number of characters in the provided string.")]
        [Parameter("text", ResolutionType.String, "The string to get the length of.")]
        [Category(FunctionCategory.Strings)]
        [Example("LEN(\"This is great\")", "13")]
        [Example("LEN(\"This is great!!\")", "15")]
        public static object StrLength(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new ArgumentException("The function takes 1 parameter");
            }

            // A non-string argument is measured by its text, so LEN(12345) returns 5.
            var text = parameters[0]?.ToString();

            if (text == null)
            {
                throw new ArgumentException("The provided string cannot be null");
            }

            // Length counts UTF-16 code units, so a character outside the Basic Multilingual
            // Plane, such as an emoji, counts as 2. Example: "This is great" gives 13.
            return text.Length;
        }

        [Name("UPPER")]
        [ReturnType(ResolutionType.String)]
        [Description("Returns the provided string converted to uppercase.")]
        [Parameter("text", ResolutionType.String, "The string to convert to uppercase.")]
        [Category(FunctionCategory.Strings)]
        [Example("UPPER(\"Hello\")", "HELLO")]
        [Example("UPPER(\"GREAT JOB!\")", "GREAT JOB!")]
        [Example("UPPER(\"Great job!!!\")", "GREAT JOB!!!")]
        public static object ToUpper(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new ArgumentException("The function takes 1 parameter");
            }

            var text = parameters[0]?.ToString();

            if (text == null)
            {
                throw new ArgumentException("The string to convert to upper case cannot be null");
            }

            // ToUpper without arguments applies the current culture's casing rules, so the result
            // for some letters depends on the culture the process runs under.
            return text.ToUpper();
        }

        [Name("LOWER")]
        [ReturnType(ResolutionType.String)]
        [Description("Returns the provided string converted to lowercase.")]
        [Parameter("text", ResolutionType.String, "The string to convert to lowercase.")]
        [Category(FunctionCategory.Strings)]
        [Example("LOWER(\"Hello!\")", "hello!")]
        [Example("LOWER(\"this is great\")", "this is great")]
        [Example("LOWER(\"HelLO EVERyone\")", "hello everyone")]
        public static object ToLower(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new ArgumentException("The function takes 1 parameter");
            }

            var text = parameters[0]?.ToString();

            if (text == null)
            {
                throw new ArgumentException("The string to convert to lower case cannot be null");
            }

            // Like UPPER, this uses the current culture's casing rules.
            return text.ToLower();
        }

        [Name("SUBSTRING_AFTER")]
        [ReturnType(ResolutionType.String)]
        [Description("Returns the substring of the provided string after the match of the string to match (see Remarks).")]
        [Parameter("source", ResolutionType.String, "The string to get a substring of.")]
        [Parameter("match", ResolutionType.String, "The string to match.")]
        [Category(FunctionCategory.Strings)]
        [Example("SUBSTRING_AFTER(\"Hello everyone\", \"ever\")", "yone")]
        [Example("SUBSTRING_AFTER(\"Hello everyone\", \"sam\")", "Hello everyone")]
        [Remarks("If there's no match in the source, the function returns the original string.")]
        public static object SubstringAfter(params object[] parameters)
        {
            if (parameters.Length != 2)
            {
                throw new ArgumentException("The function takes 2 parameters");
            }

            var source = parameters[0]?.ToString();
            var match = parameters[1]?.ToString();

            if (source == null)
            {
                throw new ArgumentException("The string to get a substring of cannot be null");
            }

            if (match == null)
            {
                throw new ArgumentException("The string to seek cannot be null");
            }

            // IndexOf(string) returns the first occurrence using a culture-sensitive comparison.
            // Example: source "Hello everyone" with match "ever" gives index 6.
            var sIdx = source.IndexOf(match);
            if (sIdx != -1)
            {
                // Skips past the match: 6 + 4 = 10, and Substring(10) yields "yone". A match at
                // the very end yields an empty string. An empty match has index 0 and length 0, so
                // the whole source comes back.
                return source.Substring(sIdx + match.Length);
            }

            // When there is no occurrence, the source is returned unchanged rather than an empty
            // string.
            return source;
        }

        [Name("SUBSTRING_BEFORE")]
        [ReturnType(ResolutionType.String)]
        [Description("Returns the substring of the provided string before the match of the string to match (see Remarks).")]
        [Parameter("source", ResolutionType.String, "The string to get a substring of.")]
        [Parameter("match", ResolutionType.String, "The string to match.")]
        [Category(FunctionCategory.Strings)]
        [Example("SUBSTRING_BEFORE(\"Hello everyone\", \"ever\")", "Hello")]
        [Example("SUBSTRING_BEFORE(\"Hello everyone\", \"joe\")", "Hello everyone")]
        [Remarks("If there's no match in the source, the function returns the original string.")]
        public static object SubstringBefore(params object[] parameters)
        {
            if (parameters.Length != 2)
            {
                throw new ArgumentException("The function takes 2 parameters");
            }

            var source = parameters[0]?.ToString();
            var match = parameters[1]?.ToString();

            if (source == null)
            {
                throw new ArgumentException("The string to get a substring of cannot be null");
            }

            if (match == null)
            {
                throw new ArgumentException("The string to seek cannot be null");
            }

            // Only the first occurrence counts, found with the same culture-sensitive IndexOf as
            // in SUBSTRING_AFTER.
            var sIdx = source.IndexOf(match);
            if (sIdx != -1)
            {
                // Keeps the characters before the match: for source "a-b-c" and match "-", sIdx is
                // 1 and the result is "a". A match at index 0, including an empty match, gives an
                // empty string.
                return source.Substring(0, sIdx);
            }

            // When there is no occurrence, the source is returned unchanged.
            return source;
        }

        [Name("REPLACE")]
        [ReturnType(ResolutionType.String)]
        [Description("Returns a new string in which all occurrences of the provided pattern in the provided string are replaced with the provided replacement.")]
        [Parameter("source", ResolutionType.String, "The string to search.")]
        [Parameter("match", ResolutionType.String, "The string to replace.")]
        [Parameter("replacement", ResolutionType.String, "The string to replace with.")]
        [Category(FunctionCategory.Strings)]
        [Example("REPLACE(\"Hello Thomas\", \"Thomas\", \"Emilie\")", "Hello Emilie")]
        public static object Replace(params object[] parameters)
        {
            if (parameters.Length != 3)
            {
                throw new ArgumentException("The function takes 3 parameters");
            }

            var source = parameters[0]?.ToString();
            var match = parameters[1]?.ToString();
            var replacement = parameters[2]?.ToString();

            if (source == null)
            {
                throw new ArgumentException("The string to get a substring of cannot be null");
            }

            if (match == null)
            {
                throw new ArgumentException("The pattern to match cannot be null");
            }

            if (replacement == null)
            {
                throw new ArgumentException("The replacement string cannot be null");
            }

            // string.Replace replaces every non-overlapping occurrence from left to right with an
            // ordinal, case-sensitive comparison, so "aaa" with "aa" replaced by "b" gives "ba".
            // An empty replacement deletes the occurrences, and an empty match makes
            // string.Replace throw ArgumentException.
            return source.Replace(match, replacement);
        }

        [Name("STARTS_WITH")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Returns true if the first string starts with all the characters of the second string.")]
        [Parameter("source", ResolutionType.String, "The string to search.")]
        [Parameter("match", ResolutionType.String, "The string to match.")]
        [Parameter("ignoreCase", ResolutionType.Boolean, "Pass true if the case doesn't matter, false otherwise.")]
        [Category(FunctionCategory.Strings)]
        [Example("STARTS_WITH(\"Hello\", \"he\", true)", "true")]
        [Example("STARTS_WITH(\"Hello\", \"he\", false)", "false")]
        [Remarks("STARTS_WITH(\"Hello\", \"he\", true) returns true because the different case is ignored, but STARTS_WITH(\"Hello\", \"he\", false) returns false.")]
        public static object StartsWith(params object[] parameters)
        {
            if (parameters.Length != 3)
            {
                throw new ArgumentException("The function takes 3 parameters");
            }

            var source = parameters[0]?.ToString();
            var match = parameters[1]?.ToString();
            // Converted as in CONTAINS: null gives false, and unrecognised text throws
            // FormatException.
            var ignoreCase = Convert.ToBoolean(parameters[2]);

            if (source == null)
            {
                throw new ArgumentException("The string to search cannot be null");
            }

            if (match == null)
            {
                throw new ArgumentException("The string to match cannot be null");
            }

            if (ignoreCase)
            {
                // Invariant culture with case ignored, so "Hello" starts with "he".
                return source.StartsWith(match, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                // StartsWith(string) without a comparison argument is culture-sensitive and
                // case-sensitive, so "Hello" does not start with "he". An empty match always
                // returns true.
                return source.StartsWith(match);
            }
        }

        [Name("ENDS_WITH")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Returns true if the first string ends with all the characters of the second string.")]
        [Parameter("source", ResolutionType.String, "The string to search.")]
        [Parameter("match", ResolutionType.String, "The string to match.")]
        [Parameter("ignoreCase", ResolutionType.Boolean, "Pass true if the case doesn't matter, false otherwise.")]
        [Category(FunctionCategory.Strings)]
        [Example("ENDS_WITH(\"Hello\", \"lo\", true)", "true")]
        [Example("ENDS_WITH(\"Hello\", \"LO\", true)", "true")]
        [Example("ENDS_WITH(\"Hello\", \"great\", true)", "false")]
        [Remarks("ENDS_WITH(\"Hello\", \"LO\", true) returns trye because the different case is ignored. ENDS_WITH(\"Hello\", \"LO\", false) would return false.")]
        public static object EndsWith(params object[] parameters)
        {
            if (parameters.Length != 3)
            {
                throw new ArgumentException("The function takes 3 parameters");
            }

            var source = parameters[0]?.ToString();
            var match = parameters[1]?.ToString();
            var ignoreCase = Convert.ToBoolean(parameters[2]);

            if (source == null)
            {
                throw new ArgumentException("The string to search cannot be null");
            }

            if (match == null)
            {
                throw new ArgumentException("The string to match cannot be null");
            }

            if (ignoreCase)
            {
                // Invariant culture with case ignored, so "Hello" ends with "LO".
                return source.EndsWith(match, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                // EndsWith(string) without a comparison argument is culture-sensitive and
                // case-sensitive, so "Hello" does not end with "LO"; an empty match returns true.
                return source.EndsWith(match);
            }
        }

        [Name("MATCHES")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Returns true if the string matches the provided regex pattern.")]
        [Parameter("source", ResolutionType.String, "The string to search.")]
        [Parameter("pattern", ResolutionType.String, "The regex pattern to match.")]
        [Category(FunctionCategory.Strings)]
        [Example("MATCHES(\"Version 1.2\", \"\\d.\\d\")", "true")]
        [Example("MATCHES(\"Version 2\", \"\\d.\\d\")", "false")]
        public static object Matches(params object[] parameters)
        {
            if (parameters.Length != 2)
            {
                throw new ArgumentException("The function takes 2 parameters");
            }

            var source = parameters[0]?.ToString();
            var pattern = parameters[1]?.ToString();

            if (source == null)
            {
                throw new ArgumentException("The string to search cannot be null");
            }

            if (pattern == null)
            {
                throw new ArgumentException("The pattern to match cannot be null");
            }

            // A new Regex is built from the pattern on every call with no options and no timeout
            // argument, so matching is case-sensitive. An invalid pattern throws ArgumentException
            // from the Regex constructor.
            Regex r = new Regex(pattern);
            // IsMatch succeeds if the pattern matches anywhere in the source, not only the whole
            // string; ^ and $ are needed for a full match. In "\d.\d" the dot matches any
            // character, so "1.2" inside "Version 1.2" matches, while "Version 2" holds a single
            // digit and fails.
            return r.IsMatch(source);
        }
    }
}
