using System.Collections.Generic;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.Common.Tokens
{
    /// <summary>
    /// Supplies the token definitions of the rule language.
    /// </summary>
    public static class TokenDefinitionProvider
    {
        /// <summary>
        /// Returns the token definitions in the order the tokenizer tries them; the first match wins,
        /// so comments come before '/', keywords before function and property names, two-character
        /// comparisons before one-character ones and decimals before integers. Every language version
        /// the parser accepts shares this vocabulary; the parser itself rejects unsupported versions.
        /// A function token is its name and the '(' right after it (e.g. "MAX("); its closing ')' is a
        /// RightParenthesis, which the parser matches to it.
        /// </summary>
        /// <param name="languageVersion">The language version of the model.</param>
        /// <returns>A new list of token definitions.</returns>
        public static List<TokenDefinition> GetTokenDefinitions(string languageVersion)
        {
            return new List<TokenDefinition>
            {
                new TokenDefinition(TokenType.CommentSection, @"^(//[^\r\n]*|/\*[\s\S]*?\*/)"),
                new TokenDefinition(TokenType.StringValue, "^\"[^\"]*\""),
                new TokenDefinition(TokenType.If, @"^if\b"),
                new TokenDefinition(TokenType.Then, @"^then\b"),
                new TokenDefinition(TokenType.SequenceTerminator, @"^done\b"),
                new TokenDefinition(TokenType.Do, @"^do\b"),
                new TokenDefinition(TokenType.And, @"^and\b"),
                new TokenDefinition(TokenType.Or, @"^or\b"),
                new TokenDefinition(TokenType.BooleanValueTrue, @"^true\b"),
                new TokenDefinition(TokenType.BooleanValueFalse, @"^false\b"),
                new TokenDefinition(TokenType.Function, @"^[a-z_]\w*\("),
                new TokenDefinition(TokenType.MessageProperty, @"^[a-z_]\w*(\.[a-z_]\w*)+"),
                new TokenDefinition(TokenType.PropertyNameOrAction, @"^[a-z_]\w*"),
                new TokenDefinition(TokenType.NumberValue, @"^\d+\.\d+"),
                new TokenDefinition(TokenType.IntegerValue, @"^\d+"),
                new TokenDefinition(TokenType.GreaterOrEqualTo, "^>="),
                new TokenDefinition(TokenType.LowerOrEqualTo, "^<="),
                new TokenDefinition(TokenType.NotEquals, "^!="),
                new TokenDefinition(TokenType.GreaterThan, "^>"),
                new TokenDefinition(TokenType.LowerThan, "^<"),
                new TokenDefinition(TokenType.Equals, "^="),
                new TokenDefinition(TokenType.Addition, @"^\+"),
                new TokenDefinition(TokenType.Subtraction, "^-"),
                new TokenDefinition(TokenType.Multiplication, @"^\*"),
                new TokenDefinition(TokenType.Division, "^/"),
                new TokenDefinition(TokenType.LeftParenthesis, @"^\("),
                new TokenDefinition(TokenType.RightParenthesis, @"^\)"),
                new TokenDefinition(TokenType.Comma, "^,")
            };
        }
    }
}
