using System.Collections.Generic;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.Common.Tokens
{
    /// <summary>
    /// Breaks rule text into tokens, trying the token definitions in order at each position.
    /// </summary>
    public class Tokenizer
    {
        private List<TokenDefinition> _tokenDefinitions = new List<TokenDefinition>();

        /// <summary>
        /// Sets the token definitions to use; the first one that matches wins.
        /// </summary>
        /// <param name="definitions">The token definitions, in order of precedence.</param>
        public void InitializeTokenDefinitions(List<TokenDefinition> definitions)
        {
            _tokenDefinitions = definitions;
        }

        /// <summary>
        /// Tokenizes the text. Whitespace and comments are skipped, a character no definition matches
        /// becomes an Invalid token, and a '-' right before a number where an operand is expected
        /// (e.g. "MAX(-5, -6)") is taken as the number's sign. Each position is the index of the
        /// token's first character in the text.
        /// </summary>
        /// <param name="text">The rule text.</param>
        /// <returns>The tokens, in order.</returns>
        public List<DslToken> Tokenize(string text)
        {
            var tokens = new List<DslToken>();
            var remainingText = (text ?? string.Empty).TrimStart();

            while (remainingText.Length > 0)
            {
                var position = text.Length - remainingText.Length;
                var match = FindMatch(remainingText);

                if (match == null)
                {
                    tokens.Add(new DslToken(TokenType.Invalid, remainingText.Substring(0, 1), position));
                    remainingText = remainingText.Substring(1);
                }
                else
                {
                    if (match.TokenType == TokenType.NumberValue || match.TokenType == TokenType.IntegerValue)
                    {
                        var count = tokens.Count;

                        if (count > 0 && tokens[count - 1].TokenType == TokenType.Subtraction && (count == 1 || !EndsOperand(tokens[count - 2])))
                        {
                            position = tokens[count - 1].Position;
                            match.Value = "-" + match.Value;
                            tokens.RemoveAt(count - 1);
                        }
                    }

                    if (match.TokenType != TokenType.CommentSection)
                    {
                        tokens.Add(new DslToken(match.TokenType, match.Value, position));
                    }

                    remainingText = match.RemainingText;
                }

                remainingText = remainingText.TrimStart();
            }

            return tokens;
        }

        private TokenMatch FindMatch(string text)
        {
            foreach (var definition in _tokenDefinitions)
            {
                var match = definition.Match(text);

                if (match.IsMatch)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// True when the token can end an operand, so that a '-' after it is a subtraction.
        /// </summary>
        private static bool EndsOperand(DslToken token)
        {
            switch (token.TokenType)
            {
                case TokenType.PropertyNameOrAction:
                case TokenType.MessageProperty:
                case TokenType.StringValue:
                case TokenType.NumberValue:
                case TokenType.IntegerValue:
                case TokenType.BooleanValueTrue:
                case TokenType.BooleanValueFalse:
                case TokenType.RightParenthesis:
                    return true;
                default:
                    return false;
            }
        }
    }
}
