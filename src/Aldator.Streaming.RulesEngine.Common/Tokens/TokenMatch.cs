using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.Common.Tokens
{
    /// <summary>
    /// The outcome of trying one token definition at the start of the remaining rule text.
    /// </summary>
    public class TokenMatch
    {
        /// <summary>
        /// True when the definition matched at the start of the text.
        /// </summary>
        public bool IsMatch { get; set; }

        /// <summary>
        /// The text left after the matched value.
        /// </summary>
        public string RemainingText { get; set; }

        /// <summary>
        /// The token type of the definition that matched.
        /// </summary>
        public TokenType TokenType { get; set; }

        /// <summary>
        /// The matched text.
        /// </summary>
        public string Value { get; set; }
    }
}
