/*
 * Pairs a case-insensitive regex with the TokenType it produces. Match tries the pattern against
 * the input and reports the matched text and the text left over, so a tokenizer can consume input
 * one token at a time.
 */
using System.Text.RegularExpressions;
using Aldator.Streaming.RulesEngine.Common.Tokens;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    public class TokenDefinition
    {
        private readonly Regex _regex;
        private readonly TokenType _returnsToken;

        public TokenDefinition(TokenType returnsToken, string regexPattern)
        {
            _regex = new Regex(regexPattern, RegexOptions.IgnoreCase);
            _returnsToken = returnsToken;
        }

        /// <summary>
        /// RemainingText is formed by dropping the first match.Length characters. That is the text
        /// after the match only when the match starts at index 0, so patterns need a leading ^
        /// anchor. For example, "^and" on "and x" gives Value "and" and RemainingText " x". A match
        /// covering the whole input leaves an empty remainder.
        /// </summary>
        internal TokenMatch Match(string inputString)
        {
            var match = _regex.Match(inputString);

            if (match.Success)
            {
                var txtRemaining = string.Empty;

                if (match.Length != inputString.Length)
                    txtRemaining = inputString.Substring(match.Length);

                return new TokenMatch
                {
                    IsMatch = true,
                    RemainingText = txtRemaining,
                    TokenType = _returnsToken,
                    Value = match.Value
                };
            }

            return new TokenMatch {IsMatch = false};
        }
    }
}
