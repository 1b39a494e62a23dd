/*
 * Wraps one item of a parse sequence, either a raw DslToken or an already built Expression, with a
 * flag for a leading negation. Position prefers the token's position, then the expression's, and
 * returns 0 when neither is set.
 */
namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    public class ParsingBlock
    {
        public DslToken DslToken { get; set; }

        public Expression Expression { get; set; }

        public bool NegativeModifier { get; set; }

        public int Position
        {
            get
            {
                if (DslToken == null && Expression == null)
                {
                    return 0;
                }
                if (DslToken != null)
                    return DslToken.Position;
                return Expression.Position;
            }
        }
    }
}
