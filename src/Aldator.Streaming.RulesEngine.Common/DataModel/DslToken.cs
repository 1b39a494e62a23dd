namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// A lexed token of the rule language; Position is kept for error messages.
    /// </summary>
    public class DslToken
    {
        /// <summary>
        /// Construct the token for a non value type : e.g.: (,=,and,or)
        /// </summary>
        /// <param name="tokenType"></param>
        /// <param name="position"></param>
        public DslToken(TokenType tokenType, int position)
        {
            this.TokenType = tokenType;
            // Empty rather than null, so callers can read Value without a null check for operator
            // tokens.
            this.Value = string.Empty;
            this.Position = position;
        }

        /// <summary>
        /// Construct a token with it's type, value and position
        /// </summary>
        /// <param name="tokenType"></param>
        /// <param name="value"></param>
        /// <param name="position"></param>
        public DslToken(TokenType tokenType, string value, int position)
        {
            this.TokenType = tokenType;
            this.Value = value;
            this.Position = position;
            // Only a StringValue with quotes at both ends is unquoted: "\"abc\"" becomes "abc",
            // while "\"abc" and a lone "\"" stay as given; a null value throws here for
            // StringValue.
            if (tokenType == TokenType.StringValue && value.Length >= 2 && value[0] == '\"' && value[value.Length - 1] == '\"')
            {
                // removing double quotes
                this.Value = value.Substring(1, value.Length - 2);
            }
        }

        /// <summary>
        /// The Token Type (And, Or, Equals, Subtraction, Addition, etc)
        /// </summary>
        public TokenType TokenType { get; set; }

        /// <summary>
        /// The token value: ie for "8" its 8
        /// </summary>
        public string Value { get; set; }
       
        // metadata
        /// <summary>
        /// the position in the string.
        /// This is used to keep track of the position for error reporting. 
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// returns true if the token is an operator, false otherwise
        /// </summary>
        /// <param name="operatorType"></param>
        /// <returns></returns>
        public bool IsOperator(OperatorType operatorType)
        {
            // Each operator category maps to a helper; a category not listed returns false.
            switch (operatorType)
            {
                case OperatorType.ArithmeticOperator:
                    return IsArithmeticOperator();
                case OperatorType.LogicalOperator:
                    return IsLogicalOperator();
                case OperatorType.ComparisonOperator:
                    return IsComparisonOperator();
                case OperatorType.AssignmentOperator:
                    // Equals serves both assignment and comparison, so an Equals token passes
                    // either check.
                    return TokenType == TokenType.Equals;
            }

            return false;
        }

        /// <summary>
        /// returns true if the token is a logical operator, false otherwise
        /// </summary>
        /// <returns></returns>
        public bool IsLogicalOperator()
        {
            return TokenType == TokenType.And || TokenType == TokenType.Or;
        }

        /// <summary>
        /// returns true if the token is an arithmetic operator, false otherwise
        /// </summary>
        /// <returns></returns>
        public bool IsArithmeticOperator()
        {
            return (TokenType == TokenType.Subtraction || TokenType == TokenType.Addition || TokenType == TokenType.Multiplication || TokenType == TokenType.Division);
        }

        /// <summary>
        /// returns true if the token is a comparison operator, false otherwise
        /// </summary>
        /// <returns></returns>
        public bool IsComparisonOperator()
        {
            // Equals appears here too, so whether it means assignment or comparison depends on the
            // caller's context.
            return (TokenType == TokenType.Equals || TokenType == TokenType.NotEquals ||
                    TokenType == TokenType.GreaterThan || TokenType == TokenType.LowerThan ||
                    TokenType == TokenType.GreaterOrEqualTo || TokenType == TokenType.LowerOrEqualTo);
        }
    }
}
