/*
 * Turns one rule's token list into a ParsedRule, which holds an optional condition expression tree
 * and a list of action expressions. The three public entry points differ only in the rule type
 * they pass to ParseRule. ParseRule cuts the tokens at the first sequence terminator and then
 * dispatches on a leading DO or IF. Tokens are wrapped in ParsingBlocks, and function calls and
 * parenthesized groups are first collapsed into single blocks that carry a built Expression. The
 * remaining flat block list is then split recursively at logical, comparison, assignment or
 * arithmetic operators, and block lists are rewritten in place as groups collapse. CurrentRuleName
 * is set at the start of each parse and attached to many of the exceptions raised deep in that
 * recursion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser.Functions;

namespace Aldator.Streaming.RulesEngine.ModelParser.Parser
{
    /// <summary>
    /// Declares no fields of its own; the only state it writes is the inherited CurrentRuleName, so
    /// the rule name reported in errors belongs to the most recent ParseRule call on the instance.
    /// </summary>
    public class Parser_V2 : ParserBase
    {
        /// <summary>
        /// Returns a new SchemaDefinition on each call, filled with fixed lists; nothing here
        /// depends on a parsed rule or on CurrentRuleName.
        /// </summary>
        public override SchemaDefinition GetSchemaDefinition()
        {
            // Build the schema definition that the UI use to generate Intellisense
            var definition = new SchemaDefinition();
            definition.LanguageVersion = "2";
            // The parsing methods in this class match token types, not these strings, so editing a
            // list here does not by itself change how ParseRule reads a rule.
            definition.ComparisonOperators = new List<string> { "=", "<", "<=", ">", ">=", "!=" };
            definition.ArithmeticOperators = new List<string> { "+", "-", "*", "/" };
            definition.Keywords = new List<string> { "do", "if", "then", "done", "and", "or" };
            // Three actions are advertised: send to source, log message and send to twin. Their
            // names come from the MessageTypes constants.
            definition.Actions = new List<string> {
                MessageTypes.SendToSource,
                MessageTypes.LogMessage,
                MessageTypes.SendToTwin
            };
            definition.BuiltInProperties = new BuiltInProperties();
            // Two built-in instance properties are advertised, both typed as strings.
            definition.BuiltInProperties.InstanceProperties = new List<ModelProperty>() {
                new ModelProperty() { Name = BuiltInPropertyNames.InstanceId, Type = ModelPropertyType.String },
                new ModelProperty() { Name = BuiltInPropertyNames.ModelName, Type = ModelPropertyType.String },
        };

            // The incoming property list is set to an empty list rather than left null.
            definition.BuiltInProperties.IncomingProperties = new List<ModelProperty>() { };

            return definition;
        }

        /// <summary>
        /// Timer, simulation and message rules share one grammar. The rule type only reaches
        /// GetSimpleOperand and the check that confines simulation-category functions to simulation
        /// rules.
        /// </summary>
        public override ParsedRule ParseTimerRule(string ruleName, List<DslToken> tokens)
        {
            return ParseRule(ruleName, tokens, RuleType.TimerRule);
        }

        public override ParsedRule ParseSimulationRule(string ruleName, List<DslToken> tokens)
        {
            return ParseRule(ruleName, tokens, RuleType.SimulationRule);
        }

        /// <summary>
        /// Plain Parse treats the tokens as a message rule.
        /// </summary>
        public override ParsedRule Parse(string ruleName, List<DslToken> tokens)
        {
            return ParseRule(ruleName, tokens, RuleType.MessageRule);
        }

        /// <summary>
        /// Parsing a rule results in an hierarchical tree of Expressions (ParsedRule.condition),
        /// with a list of Expressions to run when the condition is met (ParsedRule.actions)
        /// Sometimes, for easier access for the reader, some literals or properties are resolved as parameters for the
        /// left/right expression of another expr
        /// </summary>
        private ParsedRule ParseRule(string ruleName, List<DslToken> tokens, RuleType ruleType)
        {
            // This is set before any check, so exceptions thrown anywhere in the recursion below
            // carry this rule's name. It is set even when the method then returns null.
            CurrentRuleName = ruleName;
            // Null or empty input is not an error: the caller gets a null ParsedRule instead of an
            // exception.
            if (tokens == null || tokens.Count == 0)
            {
                return null;
            }
            // Remove unnecessary DONE keyword
            List<DslToken> filteredTokens = null;
            // Only the first terminator counts, and GetRange copies just the tokens before it. For
            // example, [DO, LogMessage, terminator, X] keeps [DO, LogMessage], and X is never
            // looked at.
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].TokenType == TokenType.SequenceTerminator)
                {
                    filteredTokens = tokens.GetRange(0, i);
                    break;
                }
            }
            // When no terminator exists, the whole input list is used as is, without copying.
            if (filteredTokens == null)
            {
                // No done found, take the enter set
                filteredTokens = tokens;
            }
            // A rule that starts with DONE leaves no tokens, and gives a null rule like an empty one.
            if (filteredTokens.Count == 0)
            {
                return null;
            }
            // Remove final EOL
            if (filteredTokens[filteredTokens.Count - 1].TokenType == TokenType.SequenceTerminator)
            {
                filteredTokens.RemoveAt(filteredTokens.Count - 1);
            }
            //Dispatch action by determining what is the first token
            if (filteredTokens[0].TokenType == TokenType.Do)
            {
                // Everything after DO is action text. A rule that is only DO passes an empty list,
                // gets an empty action list back, and then fails with the exception below.
                List<Expression> actionExpressions = BuildActionExpressionsFromTokens(filteredTokens.GetRange(1, filteredTokens.Count - 1), ruleType);
                if (actionExpressions == null || actionExpressions.Count == 0)
                {
                    throw new ParsingException("Please add at least one action to this rule.");
                }
                return new ParsedRule()
                {
                    Name = ruleName,
                    Actions = actionExpressions,
                    Condition = null
                };
            }
            else if (filteredTokens[0].TokenType == TokenType.If)
            {
                // If/Then
                int indexOfThen = -1;
                // Only the first THEN splits the rule; any later THEN ends up among the action
                // tokens.
                for (int i = 1; i < filteredTokens.Count && indexOfThen == -1; i++)
                {
                    if (filteredTokens[i].TokenType == TokenType.Then)
                    {
                        indexOfThen = i;
                    }
                }
                if (indexOfThen == -1)
                {
                    // The position is reported as 0 because there is no THEN token to point at.
                    throw new ParsingException("A conditional rule must include a THEN section with actions to take when the condition is met. E.g. \"IF condition THEN action\"")
                    {
                        Position = 0,
                        TokenValue = "THEN",
                        RuleName = ruleName
                    };
                }
                // build condition expression
                Expression conditionExpr = BuildConditionExpressionFromTokens(ExpressionContext.Condition, filteredTokens.GetRange(1, indexOfThen - 1), ruleType);
                // The condition above takes the tokens strictly between IF and THEN, and the
                // actions take everything after THEN. With IF a > 1 THEN LogMessage, THEN sits at
                // index 4, so the condition gets a, >, 1 and the actions get GetRange(5, 1). IF
                // directly followed by THEN gives the condition an empty range, which
                // BuildSimpleExpression rejects.
                List<Expression> actionExpressions = BuildActionExpressionsFromTokens(filteredTokens.GetRange(indexOfThen + 1, filteredTokens.Count - indexOfThen - 1), ruleType);
                // The message thrown depends on whether a condition was built; in both cases a
                // conditional rule without actions is rejected.
                if (actionExpressions == null || actionExpressions.Count == 0)
                {
                    if (conditionExpr != null)
                    {
                        throw new ParsingException("Rules need at least one action to be valid. Make sure you have some action after the THEN keyword.");
                    }
                    else
                    {
                        throw new ParsingException("Rules need at least one action to be valid.");
                    }

                }
                return new ParsedRule()
                {
                    Name = ruleName,
                    Actions = actionExpressions,
                    Condition = conditionExpr
                };
            }
            else
            {
                // The position and value of the offending first token are attached to the
                // exception.
                throw new ParsingException("Rules start with either IF or DO")
                {
                    Position = filteredTokens[0].Position,
                    RuleName = ruleName,
                    TokenValue = filteredTokens[0].Value
                };
            }
        }

        /// <summary>
        /// Take a list of tokens and recursively builds a hierarchy of Expressions and list of Actions
        /// to take when the rule condition is met.
        /// </summary>
        private List<Expression> BuildActionExpressionsFromTokens(List<DslToken> tokens, RuleType ruleType)
        {
            List<Expression> actionExpressions = new List<Expression>();
            // Every token gets its own block. Grouping then replaces function calls and
            // parenthesized runs with single blocks holding built expressions and no token.
            List<ParsingBlock> parsingBlocks = tokens.Select(t => new ParsingBlock() { DslToken = t, Expression = null }).ToList();
            // Grouping edits the list it receives and returns that same list. From here on,
            // parsingBlocks and partialParsedTokens refer to one list, and their counts agree.
            List<ParsingBlock> partialParsedTokens = GroupParsingBlocksByParentheses(ExpressionContext.Action, parsingBlocks, ruleType);
            // Now build an action expression for each separated set
            int start = 0;
            // Logical-operator tokens act as separators between actions here, not as boolean
            // operators. With SendToSource and LogMessage, the separator is at index 1: the first
            // pass builds from GetRange(0, 1) and start becomes 2. The second pass finds no
            // separator and builds from the rest. A trailing separator just ends the loop, because
            // start then equals the count.
            while (start < parsingBlocks.Count)
            {
                // let's find the next delimiter or the end
                int indexOfNextDelimiter = FindIndexOfFirstOperator(OperatorType.LogicalOperator, partialParsedTokens, start);
                if (indexOfNextDelimiter == -1)
                {
                    // We reached the end. No delimiter found. Everything should be turned into a block
                    Expression singleActionExpression = new Expression()
                    {
                        Position = parsingBlocks[0].Position,
                        ExpressionType = ExpressionType.Action
                    };
                    // The expression is passed by ref and also reassigned from the return value.
                    // BuildActionExpression may swap in a prebuilt expression, such as a function,
                    // instead of filling the one created above.
                    singleActionExpression = BuildActionExpression(ExpressionContext.Action, partialParsedTokens.GetRange(start, partialParsedTokens.Count - start), ref singleActionExpression, ruleType);
                    // Only a function expression whose resolution type is not Action is rejected
                    // here. Literals, properties, assignments and arithmetic results all pass this
                    // check.
                    if (singleActionExpression.ExpressionType != ExpressionType.Action && singleActionExpression.ExpressionType == ExpressionType.Function && singleActionExpression.ResolutionType != ResolutionType.Action)
                    {
                        throw new ParsingException(string.Format("At position {0}: the expression is not a valid action", parsingBlocks[0].Position));
                    }
                    // Moving start past the end stops the loop after the last action.
                    start = parsingBlocks.Count;
                    actionExpressions.Add(singleActionExpression);
                }
                else
                {
                    // Let's turn this set of tokens into an Action Expression
                    Expression newActionExpression = new Expression();
                    // A separator at the start, or two separators in a row, gives an empty range
                    // here, and BuildActionExpression throws for it.
                    newActionExpression = BuildActionExpression(ExpressionContext.Action, partialParsedTokens.GetRange(start, indexOfNextDelimiter - start), ref newActionExpression, ruleType);
                    start = indexOfNextDelimiter + 1;
                    actionExpressions.Add(newActionExpression);
                }
            }
            return actionExpressions;
        }

        /// <summary>
        /// takes a grouped list of blocks (parentheses are already built as expressions), and builds a hierarchy
        /// of action expressions
        /// </summary>
        private Expression BuildActionExpression(ExpressionContext context, List<ParsingBlock> parsingBlocks, ref Expression newAction, RuleType ruleType)
        {
            // An empty range is an error, not a no-op; it arises from separators with nothing
            // between them.
            if (parsingBlocks.Count == 0)
            {
                throw new ParsingException("The action cannot be derived from an empty list of tokens")
                {
                    RuleName = CurrentRuleName
                };
            }
            // This is our termination case. 
            if (parsingBlocks.Count == 1)
            {
                // Per previous implementation, the only action allowed here (when this is the action context as opposed to a condition)
                // should be:
                //   1. An action literal like SendToSource, LogMessage, SendToTwin
                //   2. A list of actions surrounded with parentheses (so we would have '(action, action, action)' -- i.e. an Expression -- not
                //            setup for us recursively
                //   3. A function that resolves to an Action (which we'll later verify)
                if (parsingBlocks[0].Expression != null)
                {
                    // A prebuilt action, or a function that resolves to an action, replaces the
                    // caller's expression through the ref parameter. The block's minus flag is
                    // copied onto it.
                    if (parsingBlocks[0].Expression.ExpressionType == ExpressionType.Action ||
                         (parsingBlocks[0].Expression.ExpressionType == ExpressionType.Function && parsingBlocks[0].Expression.ResolutionType == ResolutionType.Action))
                    {
                        newAction = parsingBlocks[0].Expression;
                        newAction.NegativeModifier = parsingBlocks[0].NegativeModifier;
                        return newAction;
                    }
                }
                // A single token that is not an action keyword is taken as a plain literal or
                // property operand. The expression then keeps the Action value DslAction.Undefined.
                if (ParserBase.GetActionType(parsingBlocks[0].DslToken) == DslAction.Undefined)
                {
                    newAction.Action = DslAction.Undefined;
                    // This is the simple, no-op branch, why the ExpressionType for the action is DslAction.Undefined
                    DslOperand simpleOperand = GetSimpleOperand(parsingBlocks[0].DslToken, ruleType);
                    // If GetSimpleOperand yields null, the expression is returned with only Action
                    // set and its other fields as the caller left them.
                    if (simpleOperand != null)
                    {
                        newAction.SimpleOperand = simpleOperand;
                        // The literal and property branches differ only in ExpressionType. Both
                        // take the resolution type from the operand's supported type, so a number
                        // literal resolves to Number.
                        if (simpleOperand.IsLiteral())
                        {
                            newAction.ExpressionType = ExpressionType.Literal;
                            newAction.ResolutionType = GetResolutionType(simpleOperand.Type);
                            newAction.NegativeModifier = parsingBlocks[0].NegativeModifier;
                        }
                        else if (simpleOperand.IsProperty())
                        {
                            newAction.ExpressionType = ExpressionType.Property;
                            newAction.ResolutionType = GetResolutionType(simpleOperand.Type);
                            newAction.NegativeModifier = parsingBlocks[0].NegativeModifier;
                        }
                    }
                }
                else
                {
                    // An action keyword goes through BuildDslActionExpression, which also rejects
                    // a block that has no token.
                    newAction = BuildDslActionExpression(parsingBlocks, ref newAction);
                }
                return newAction;
            }

            // check for assignment
            int indexOfAssignmentOperator = FindIndexOfFirstOperator(OperatorType.AssignmentOperator, parsingBlocks, 0);
            // Assignment is checked before arithmetic. In x = a + 1 the split happens at '=', and
            // a + 1 becomes the right side; both sides are built recursively in the action
            // context.
            if (indexOfAssignmentOperator != -1)
            {
                newAction.ResolutionType = ResolutionType.Action;
                newAction.ExpressionType = ExpressionType.Action;
                newAction.AssignmentOperator = DslComparisonOperator.Assigns;
                newAction.LeftExpression = BuildSimpleExpression(context, parsingBlocks.GetRange(0, indexOfAssignmentOperator), ruleType);
                newAction.OperatorType = OperatorType.AssignmentOperator;
                newAction.RightExpression = BuildSimpleExpression(context, parsingBlocks.GetRange(indexOfAssignmentOperator + 1, parsingBlocks.Count - indexOfAssignmentOperator - 1), ruleType);
                // Compatibility is checked only after both sides are built, so an error inside
                // either side surfaces first with its own message.
                if (!newAction.HasCompatibleTypesAndOperators())
                {
                    throw new ParsingException(string.Format("In the assigment block that starts at position {0}, the types are incompatible", parsingBlocks[0].Position))
                    {
                        Position = parsingBlocks[0].Position,
                        RuleName = CurrentRuleName
                    };
                }
                return newAction;
            }
            else if (FindIndexOfFirstOperator(OperatorType.ArithmeticOperator, parsingBlocks, 0) != -1)
            {
                // Build a simple or a compound arithmetic expresion 
                return BuildArithmeticExpression(context, parsingBlocks, newAction, ruleType);
            }
            else
            {
                // Two or more blocks with neither operator end here. For example, two action names
                // with no separator between them both fall into this case.
                throw new ParsingException(string.Format("At position {0}, the expression is neither a valid assignment, nor a valid arithmetic operation", parsingBlocks[0].Position))
                {
                    Position = parsingBlocks[0].Position,
                    RuleName = CurrentRuleName
                };
            }



        }

        /// <summary>
        /// Take a list of tokens and built a condition expression that will return true or false.
        /// Ex. IF (A.x < 33 and A.y > 44) or ...
        /// We can call this one with a list of tokens, where the LEFT and RIGHT are not differentiated, we'd priorhitize
        /// function calls/literal types
        /// If we have X AND Y, do we need to parenthesize that on the left and right:
        //       (X AND Y) LOGOP (X AND Y)
        // i.e. at the end of the day we want to have a series of logic ops, each one looking at the left/right halves of 
        // each op
        //  (A && B ) LOGOP (C && D), and dive deeper based on logop into and/or opts
        /// At some point we need to determine the order of eval for the operators
        /// </summary>
        private Expression BuildConditionExpressionFromTokens(ExpressionContext context, List<DslToken> tokens, RuleType ruleType)
        {

            // Each call wraps the same token objects in fresh blocks, so grouping reshapes this
            // block list rather than the token list.
            List<ParsingBlock> parsingBlocks = tokens.Select(t => new ParsingBlock()
            {
                DslToken = t,
                Expression = null
            }).ToList();

            List<ParsingBlock> groupedTokens = GroupParsingBlocksByParentheses(context, parsingBlocks, ruleType);
            // A condition that is wholly one group, such as (a > 1) or a single function call, is
            // returned exactly as built. It does not go through BuildSimpleExpression.
            if (groupedTokens.Count == 1 && groupedTokens[0].Expression != null)
            {
                return groupedTokens[0].Expression;
            }
            return BuildSimpleExpression(context, groupedTokens, ruleType);
        }

        /// <summary>
        /// Collapses each multiplication or division, together with its two neighbours, into one
        /// block. This makes * and / bind tighter than + and - when BuildArithmeticExpression later
        /// splits at the first operator. For a + b * c, the blocks [a, +, b, *, c] become [a, +, (b
        /// * c)]. The received list is edited in place and returned.
        /// </summary>
        private List<ParsingBlock> GroupParsingBlocksForArithmeticOperations(ExpressionContext context, List<ParsingBlock> parsingBlocks, RuleType ruleType)
        {
            List<ParsingBlock> partialParsedTokens = parsingBlocks;
            // Since Arithmetic operations are explicitly left/right operation, we can group everything that's left into it's grouped expression

            // Look for '*' and '/', form new expression out of them by taking after/before them.
            // Scanning left to right groups chains to the left: 8 / 4 / 2 is (8 / 4) / 2.
            for (int i = 0; i < partialParsedTokens.Count; i++)
            {
                // Blocks without a token are already built expressions and are skipped, so a
                // product inside parentheses is not grouped again.
                if (partialParsedTokens[i].DslToken != null)
                {
                    if (partialParsedTokens[i].DslToken.TokenType == TokenType.Multiplication || partialParsedTokens[i].DslToken.TokenType == TokenType.Division)
                    {
                        // Something like multiplication cannot be at the end or prefixed with a no-no
                        if (i + 1 < partialParsedTokens.Count && i - 1 >= 0)
                        {
                            Expression newArithmeticSubExpression = new Expression();
                            // Exactly three blocks reach BuildArithmeticExpression, so it skips
                            // regrouping and builds left, operator and right directly.
                            newArithmeticSubExpression = BuildArithmeticExpression(context, partialParsedTokens.GetRange(i - 1, 3), newArithmeticSubExpression, ruleType);
                            newArithmeticSubExpression.Position = partialParsedTokens[i - 1].Position;
                            // After the three blocks are replaced by one, index i-1 holds the new
                            // block, which becomes the left operand of an operator that follows.
                            partialParsedTokens.RemoveRange(i - 1, 3);
                            partialParsedTokens.Insert(i - 1, new ParsingBlock()
                            {
                                Expression = newArithmeticSubExpression
                            });
                            // Stepping back one lets the loop's increment land on the block just
                            // after the new one. The next operator is then paired with the
                            // collapsed block as its left operand.
                            i--;

                        }
                        else
                        {
                            // A * or / with no block on one side ends here. Since this method runs
                            // only on lists longer than three, an example is [*, a, +, b], which
                            // fails at its first block.
                            throw new ParsingException(string.Format("The expression at {0} is incomplete.", partialParsedTokens[i].Position));
                        }
                    }
                }
            }
            return partialParsedTokens;
        }

        /// <summary>
        /// This function groups parsing blocks by parentheses, grouping sets of bloks together within each pair of parentheses
        /// Ex. (a >= b 3 > 5 and isGreater(light_status,sys.x)) blocks
        /// It gets convert to (a>=b3>5and isGreater(light_status, sys.x)) where block 3 represents the expression (a>=b3>5and isGreater(light_status, sys.x)).
        /// and continues recursively, so even block 3 from the above becomes (a>=b and 3>isGreater(lightstatus,sys.x)), recursively, until
        /// there are no more expressions fully surrounded parenthesis within other fully surrounded parenthesis.
        /// </summary>
        private List<ParsingBlock> GroupParsingBlocksByParentheses(ExpressionContext context, List<ParsingBlock> parsingBlocks, RuleType ruleType)
        {
            // The whole list is validated first, so an unmatched parenthesis is reported at the
            // last block's position rather than at the mismatch itself.
            if (!ValidateParenthesesMatching(parsingBlocks))
            {
                throw new ParsingException(string.Format("Please make sure your parentheses are matched (position: {0})", parsingBlocks[parsingBlocks.Count - 1].Position))
                {
                    Position = parsingBlocks[parsingBlocks.Count - 1].Position,
                    RuleName = CurrentRuleName
                };
            }
            // The received list is rewritten in place and returned to the caller.
            List<ParsingBlock> partialParsedTokens = parsingBlocks;
            // find and build function expressions
            for (int i = partialParsedTokens.Count - 1; i >= 0; i--)
            {
                // The scan runs from the right, so by the time an opener at i is reached, every
                // group to its right has already collapsed into one block, including groups nested
                // inside it. The range handed to BuildSimpleExpression or BuildFunctionExpression
                // then holds no parentheses, since neither builder groups parentheses itself. A
                // function token serves as its own opening parenthesis.
                if (partialParsedTokens[i].DslToken != null && partialParsedTokens[i].DslToken.TokenType == TokenType.Function)
                {
                    // We have a function. 
                    int indexOfEndFunctionParenthesis = GetIndexOfMatchingParenthesis(partialParsedTokens, i);
                    if (indexOfEndFunctionParenthesis != -1)
                    {
                        // The range runs from the function token up to, but not including, its
                        // closing parenthesis. For foo(a, b) it holds foo(, a, comma, b.
                        Expression newFunctionExpression = BuildFunctionExpression(context, partialParsedTokens.GetRange(i, indexOfEndFunctionParenthesis - i), ruleType);
                        newFunctionExpression.Position = partialParsedTokens[i].Position;
                        // The closing token object is retyped before it is removed. DslTokens are
                        // the same objects as in the token list given to the parser, so the change
                        // is visible there too.
                        partialParsedTokens[indexOfEndFunctionParenthesis].DslToken.TokenType = TokenType.FunctionParameterClosingParenthesis;
                        // The function token, its parameters and the closing parenthesis (end - i
                        // + 1 blocks) become one block with a null token. This hides them from
                        // later operator searches.
                        partialParsedTokens.RemoveRange(i, indexOfEndFunctionParenthesis - i + 1);
                        partialParsedTokens.Insert(i, new ParsingBlock()
                        {
                            DslToken = null,
                            Expression = newFunctionExpression
                        });
                    }
                }
                else if (partialParsedTokens[i].DslToken != null && partialParsedTokens[i].DslToken.TokenType == TokenType.LeftParenthesis)
                {
                    // We have a parenthesis
                    int indexOfCloseParenthesis = GetIndexOfMatchingParenthesis(partialParsedTokens, i);
                    if (indexOfCloseParenthesis != -1) // Always true unless we receive a condition we cannot deconstruct
                    {
                        // Only the inside of the parentheses is built: GetRange(i + 1, close - 1 -
                        // i) drops both the opener and the closer. So ( a ) at indexes 0 to 2
                        // passes just a.
                        Expression newExpression = BuildSimpleExpression(context, partialParsedTokens.GetRange(i + 1, indexOfCloseParenthesis - 1 - i), ruleType);
                        newExpression.Position = partialParsedTokens[i].Position;
                        partialParsedTokens.RemoveRange(i, indexOfCloseParenthesis - i + 1);
                        partialParsedTokens.Insert(i, new ParsingBlock()
                        {
                            DslToken = null,
                            Expression = newExpression
                        });
                    }
                }
            }
            return partialParsedTokens;

        }

        /// <summary>
        /// Takes a list of ParsingBlock that refer to a function and all the parameter ParsingBlocks for that function,
        /// and builds a function Expression as well as parameter Expressions.
        /// </summary>
        private Expression BuildFunctionExpression(ExpressionContext context, List<ParsingBlock> parsingBlocks, RuleType ruleType)
        {
            // The first block must be an unconsumed function token with a non-empty value, because
            // the name is read from that value.
            if (parsingBlocks.Count == 0 || parsingBlocks[0].DslToken?.TokenType != TokenType.Function || String.IsNullOrEmpty(parsingBlocks[0].DslToken.Value))
            {
                throw new ParsingException("Expected a function name.");
            }
            // A new FunctionManager is created for each function parsed. It supplies both the
            // usage text used in error messages and the function lookup.
            FunctionManager fm = new FunctionManager();
            Expression functionExpression = new Expression();
            functionExpression.ExpressionType = ExpressionType.Function;
            functionExpression.Position = parsingBlocks[0].Position;
            // start function has the name of the function
            string functionNameAndSignature = parsingBlocks[0].DslToken.Value;
            // remove the ( and )
            int indexOfOpenParenthesis = functionNameAndSignature.IndexOf('(');
            // The name is read up to the first '(', so a function value without one cannot yield a
            // name.
            if (indexOfOpenParenthesis == -1)
            {
                throw new ParsingException("Invalid function " + functionNameAndSignature)
                {
                    Position = parsingBlocks[0].Position
                };
            }
            // The name is the text before the first '(' with surrounding spaces trimmed, so a
            // value starting with "foo (" gives foo.
            string functionName = functionNameAndSignature.Substring(0, indexOfOpenParenthesis).Trim();

            List<Expression> parameters = new List<Expression>();
            if (parsingBlocks.Count != 0)
            {
                int indexParamStart = 1;

                // iterate to find comma and build parameters
                for (int i = 1; i < parsingBlocks.Count; i++)
                {
                    // A parameter ends at each comma or at the last block. For foo(a, b) the
                    // blocks are foo(, a, comma, b. The comma at index 2 closes a parameter of 2 -
                    // 1 = 1 block, and index 3, the last, closes one of 3 + 1 - 3 = 1 block. With
                    // no blocks after the function token the loop never runs, and the parameter
                    // list stays empty.
                    if ((parsingBlocks[i].DslToken != null && parsingBlocks[i].DslToken.TokenType == TokenType.Comma) || (i == parsingBlocks.Count - 1))
                    {
                        if (parsingBlocks[i].DslToken?.TokenType == TokenType.Comma && i == parsingBlocks.Count - 1) // If we have foo(bar,)
                        {
                            throw new ParsingException(fm.GetFunctionUsage(functionName))
                            {
                                Position = parsingBlocks[0].Position
                            };
                        }
                        else
                        {
                            int numberOfParsingBlockToUse = ((i == parsingBlocks.Count - 1) ? (i + 1 - indexParamStart) : (i - indexParamStart));
                            // Parameters are built in the caller's context, so inside an action
                            // they go through the action builders and inside a condition through
                            // the condition builders. A leading or doubled comma gives an empty
                            // range, which BuildSimpleExpression rejects before the lookup below.
                            Expression paramExpression = BuildSimpleExpression(context, parsingBlocks.GetRange(indexParamStart, numberOfParsingBlockToUse), ruleType);
                            parameters.Add(paramExpression);
                            indexParamStart = i + 1;
                        }
                    }
                }
            }
            try
            {
                RulesEngineFunction function = fm.GetFunction(functionName, parameters); // This will validate params
                // If the lookup returns null, no exception is thrown, and the expression comes
                // back without a function or resolution type attached.
                if (function != null)
                {
                    // The function's return type, parameters and action are copied onto the
                    // expression. BuildActionExpression later relies on a ResolutionType of Action
                    // to accept a function as an action.
                    functionExpression.ResolutionType = function.ReturnType;
                    functionExpression.Function = function;
                    functionExpression.FunctionParameters = parameters;
                    functionExpression.Action = function.Action;
                    // Simulation-category functions are refused in message and timer rules.
                    if (function.Category == FunctionCategory.Simulation && ruleType != RuleType.SimulationRule)
                    {
                        throw new ParsingException($"Function '{function.Name}' can only be used in the context of a simulation rule.");
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure in lookup, parameter validation or the simulation check is rethrown
                // here as a new ParsingException with the same message and the function's
                // position. This includes the ParsingException thrown just above. The caught
                // exception is not passed on as an inner exception.
                throw new ParsingException(ex.Message)
                {
                    Position = functionExpression.Position
                };
            }
            return functionExpression;
        }

        /// <summary>
        /// This function is given the expression condition as a list of blocks (i.e. the blocks could be a double, string, operators, properties or res of a function)
        /// </summary>
        private Expression BuildConditionExpression(List<ParsingBlock> blocks, RuleType ruleType)
        {
            const ExpressionContext context = ExpressionContext.Condition;
            // An empty list here raises an ArgumentException, not a ParsingException.
            // BuildSimpleExpression already rejects empty lists before it calls this method.
            if (blocks.Count == 0)
            {
                throw new System.ArgumentException("The list of blocks to build an expression cannot be empty");
            }

            Expression rootExpression = new Expression()
            {
                Position = blocks[0].Position
            };

            // see if we have a boolean
            int indexOfOperator = FindIndexOfFirstOperator(OperatorType.LogicalOperator, blocks, 0);
            // Operators are searched in the order logical, comparison, arithmetic, and the split
            // is at the first one found, so logical operators bind loosest. For a > 1 and b or c,
            // the split is at and: a > 1 goes left, and b or c is built on the right as its own
            // logical expression.
            if (indexOfOperator != -1)
            {
                return BuildLogicalExpression(context, blocks, ref rootExpression, indexOfOperator, ruleType);
            }

            // Check for comparison
            indexOfOperator = FindIndexOfFirstOperator(OperatorType.ComparisonOperator, blocks, 0);
            // Comparison splits at its first operator, so in a + 1 > b the left side a + 1 is then
            // built further as arithmetic.
            if (indexOfOperator != -1)
            {
                return BuildComparisonExpression(context, blocks, ref rootExpression, indexOfOperator, ruleType);
            }

            // Check for arithmetic operations
            indexOfOperator = FindIndexOfFirstOperator(OperatorType.ArithmeticOperator, blocks, 0);
            if (indexOfOperator != -1)
            {
                return BuildArithmeticExpression(context, blocks, rootExpression, ruleType);
            }

            // Just a simple property or a straight (un-operated upon) literal
            return BuildPropertyOrLiteralExpression(blocks, ref rootExpression, ruleType);
        }

        /// <summary>
        /// Common entry for building any sub-range. Empty input fails, a single prebuilt block is
        /// reused, and otherwise the context chooses between the condition builders and the action
        /// builders.
        /// </summary>
        private Expression BuildSimpleExpression(ExpressionContext context, List<ParsingBlock> blocks, RuleType ruleType)
        {
            if (blocks.Count == 0)
            {
                throw new ParsingException("Please enter an expression.")
                {
                    RuleName = CurrentRuleName
                };
            }

            // Single, fully built expression
            if (blocks.Count == 1 && blocks[0].Expression != null)
            {
                // The block's minus flag overwrites the expression's own flag. A group negated by
                // a preceding subtraction keeps that sign, while a false flag clears a sign set
                // earlier.
                blocks[0].Expression.NegativeModifier = blocks[0].NegativeModifier;
                return blocks[0].Expression;
            }

            // Condition will build into the full ExpressionTree
            if (context == ExpressionContext.Condition)
            {
                return BuildConditionExpression(blocks, ruleType);
            }
            else
            {
                Expression rootAction = new Expression()
                {
                    Position = blocks[0].Position
                };
                return BuildActionExpression(context, blocks, ref rootAction, ruleType);
            }
        }

        /// <summary>
        /// Turns a single action-keyword block into an Action expression whose Action comes from
        /// the token. The caller passes the expression to fill by ref and gets the same object
        /// back.
        /// </summary>
        private Expression BuildDslActionExpression(List<ParsingBlock> blocks, ref Expression expression)
        {
            if (blocks.Count == 0)
            {
                throw new ParsingException("We expected an action but received nothing.")
                {
                    RuleName = CurrentRuleName
                };
            }
            if (blocks.Count > 1)
            {
                throw new ParsingException(string.Format("We expected an action at position {0}, but received more tokens.", blocks[0].Position))
                {
                    RuleName = CurrentRuleName,
                    Position = blocks[0].Position
                };
            }
            // Should be an action if we get here
            DslToken singleToken = blocks[0].DslToken;
            if (singleToken == null)
            {
                throw new ParsingException(string.Format("We expected an action at position {0}, but received no token.", blocks[0].Position))
                {
                    RuleName = CurrentRuleName,
                    Position = blocks[0].Position
                };
            }
            expression.ExpressionType = ExpressionType.Action;
            expression.Action = ParserBase.GetActionType(singleToken);
            expression.ResolutionType = ResolutionType.Action;
            expression.OperatorType = OperatorType.Undefined;
            return expression;
        }

        /// <summary>
        /// Builds a leaf of a condition or arithmetic tree from exactly one token. Anything other
        /// than a single block with a token is an error.
        /// </summary>
        private Expression BuildPropertyOrLiteralExpression(List<ParsingBlock> blocks, ref Expression expression, RuleType ruleType)
        {
            if (blocks.Count == 0)
            {
                throw new ParsingException("We expected a property or literal value but received nothing.")
                {
                    RuleName = CurrentRuleName
                };
            }
            if (blocks.Count > 1)
            {
                throw new ParsingException(string.Format("We expected a property or literal value at position {0}, but received more tokens.", blocks[0].Position))
                {
                    RuleName = CurrentRuleName,
                    Position = blocks[0].Position
                };
            }
            DslToken singleToken = blocks[0].DslToken;
            if (singleToken == null)
            {
                throw new ParsingException(string.Format("We expected a property or literal value at position {0}, but received no token.", blocks[0].Position))
                {
                    RuleName = CurrentRuleName,
                    Position = blocks[0].Position
                };
            }
            // The minus flag set by a preceding subtraction is carried onto the leaf here.
            expression.NegativeModifier = blocks[0].NegativeModifier;
            // get the operand
            expression.SimpleOperand = GetSimpleOperand(singleToken, ruleType);
            // The resolution type follows the operand's supported type, so a NumberProperty
            // resolves to Number. An unsupported type makes GetResolutionType throw a plain
            // Exception.
            expression.ResolutionType = GetResolutionType(expression.SimpleOperand.Type);
            if (expression.SimpleOperand.IsLiteral())
            {
                expression.ExpressionType = ExpressionType.Literal;
                expression.ResolutionType = GetResolutionType(expression.SimpleOperand.Type);
            }
            else
            {
                // Any operand that is not a literal is treated as a property.
                expression.ExpressionType = ExpressionType.Property;
            }
            expression.ResolutionType = GetResolutionType(expression.SimpleOperand.Type);
            expression.OperatorType = OperatorType.Undefined;
            return expression;
        }

        /// <summary>
        /// Builds arithmetic right-recursively: the first block is the left side, the second is the
        /// operator, and everything after it is the right side, built by calling this method again.
        /// Because * and / are collapsed beforehand, + and - remain as a chain that nests to the
        /// right.
        /// </summary>
        private Expression BuildArithmeticExpression(ExpressionContext context, List<ParsingBlock> blocks, Expression expression, RuleType ruleType)
        {
            List<ParsingBlock> parsingBlocks = blocks;
            expression.ExpressionType = ExpressionType.Arithmetic;
            if (blocks.Count == 0)
            {
                throw new ParsingException("The arithmetic expression is empty.");
            }
            // Only lists longer than three need grouping; three blocks are already left, operator
            // and right.
            if (blocks.Count > 3)
            {
                parsingBlocks = GroupParsingBlocksForArithmeticOperations(context, blocks, ruleType);
            }
            // One block left means the recursion has reached its last operand, or the whole list
            // collapsed into one product, as a * b does.
            if (parsingBlocks.Count == 1)
            {
                // Should be done at this point, this would be either an already built expression (i.e. a function) or a property/literal
                if (parsingBlocks[0].Expression != null)
                {
                    parsingBlocks[0].Expression.NegativeModifier = parsingBlocks[0].NegativeModifier;
                    return parsingBlocks[0].Expression;
                }
                return BuildPropertyOrLiteralExpression(parsingBlocks, ref expression, ruleType);
            }
            // Two blocks, such as a trailing a +, cannot form left, operator and right.
            if (parsingBlocks.Count < 3)
            {
                throw new ParsingException(string.Format("The expression starting at position {0} is incomplete.", parsingBlocks[0].Position));
            }
            // A +, -, *, / expression necessarily looks like 'A+B' where A can be build recursively, B as well, until
            // we have nothing left to decompose
            expression.LeftExpression = BuildSimpleExpression(context, parsingBlocks.GetRange(0, 1), ruleType);
            // The result type is taken from the left operand only, so a + b resolves the same way
            // as a.
            expression.ResolutionType = expression.LeftExpression.ResolutionType;
            // now get the operator token
            DslArithmeticOperator arithmeticOperator = ParseArithmeticOperator(parsingBlocks[1]);
            // Subtraction is stored as addition of a negated right operand. a - b + c becomes a +
            // ((-b) + c): the flag is set on b's block, and the nested call for [b, +, c] carries
            // it onto b's leaf, so only b is negated.
            if (arithmeticOperator == DslArithmeticOperator.Subtract)
            {
                // Represent negative numbers by turning the statement aritmeticOperator A into A arithmeticOperatorPlus -A
                arithmeticOperator = DslArithmeticOperator.Add;
                parsingBlocks[2].NegativeModifier = true;
            }
            expression.ArithmeticOperator = arithmeticOperator;
            Expression rightExpression = new Expression();
            // The right side is everything after the operator. If that copy still holds more than
            // three blocks, grouping runs again on it.
            expression.RightExpression = BuildArithmeticExpression(context, parsingBlocks.GetRange(2, parsingBlocks.Count - 2), rightExpression, ruleType);

            return expression;
        }

        /// <summary>
        /// Splits at the given operator index, builds both sides in the given context, and makes
        /// the whole expression resolve to Boolean. An operator in first position leaves an empty
        /// left side, which BuildSimpleExpression rejects, as with &gt; 5.
        /// </summary>
        private Expression BuildComparisonExpression(ExpressionContext context, List<ParsingBlock> blocks, ref Expression expression, int indexOfOperator, RuleType ruleType)
        {
            expression.ExpressionType = ExpressionType.Comparison;
            expression.OperatorType = OperatorType.ComparisonOperator;
            expression.ComparisonOperator = ParseComparisonOperator(blocks[indexOfOperator]);
            expression.LeftExpression = BuildSimpleExpression(context, blocks.GetRange(0, indexOfOperator), ruleType);
            expression.RightExpression = BuildSimpleExpression(context, blocks.GetRange(indexOfOperator + 1, blocks.Count - indexOfOperator - 1), ruleType);
            expression.ResolutionType = ResolutionType.Boolean;
            if (!expression.HasCompatibleTypesAndOperators())
            {
                throw new ParsingException("The expression has incompatible types/operators")
                {
                    Position = expression.Position
                };
            }
            return expression;
        }


        /// <summary>
        /// Splits like the comparison builder, at the first logical operator. Because the search
        /// always takes the first operator, a or b and c nests as a or (b and c), and and has no
        /// priority over or.
        /// </summary>
        private Expression BuildLogicalExpression(ExpressionContext context, List<ParsingBlock> blocks, ref Expression expression, int indexOfOperator, RuleType ruleType)
        {
            expression.ExpressionType = ExpressionType.Logical;
            expression.ResolutionType = ResolutionType.Boolean;
            expression.LeftExpression = BuildSimpleExpression(context, blocks.GetRange(0, indexOfOperator), ruleType);
            expression.RightExpression = BuildSimpleExpression(context, blocks.GetRange(indexOfOperator + 1, blocks.Count - indexOfOperator - 1), ruleType);
            expression.OperatorType = OperatorType.LogicalOperator;
            expression.LogicalOperator = ParseLogicalOperator(blocks[indexOfOperator]);
            if (!expression.HasCompatibleTypesAndOperators())
            {
                throw new ParsingException("The expression has incompatible types/operators")
                {
                    Position = expression.Position
                };
            }
            return expression;
        }

        /// <summary>
        /// Maps the And and Or token types. Any other token, a block without a token, or a null
        /// block throws; with a null block the position prints as empty.
        /// </summary>
        private DslLogicalOperator ParseLogicalOperator(ParsingBlock parsingBlock)
        {
            if (parsingBlock?.DslToken != null)
            {
                switch (parsingBlock.DslToken.TokenType)
                {
                    case TokenType.And:
                        return DslLogicalOperator.And;
                    case TokenType.Or:
                        return DslLogicalOperator.Or;
                    default:
                        break;
                }
            }
            throw new ParsingException(string.Format("We expected a logical operator (AND/OR) at position {0}", parsingBlock?.Position));
        }

        /// <summary>
        /// Maps the six comparison token types one to one onto DslComparisonOperator, the same six
        /// operators listed in GetSchemaDefinition.
        /// </summary>
        private DslComparisonOperator ParseComparisonOperator(ParsingBlock parsingBlock)
        {
            if (parsingBlock?.DslToken != null)
            {
                switch (parsingBlock.DslToken.TokenType)
                {
                    case TokenType.Equals:
                        return DslComparisonOperator.Equals;
                    case TokenType.LowerThan:
                        return DslComparisonOperator.LowerThan;
                    case TokenType.LowerOrEqualTo:
                        return DslComparisonOperator.LowerOrEqualTo;
                    case TokenType.GreaterThan:
                        return DslComparisonOperator.GreaterThan;
                    case TokenType.GreaterOrEqualTo:
                        return DslComparisonOperator.GreaterOrEqualTo;
                    case TokenType.NotEquals:
                        return DslComparisonOperator.NotEquals;
                    default:
                        break;
                }
            }
            throw new ParsingException(string.Format("We expected a comparison operator (=, !=, >, <, >=, <=) at position {0}", parsingBlock?.Position));
        }

        /// <summary>
        /// Subtract is returned here and then turned into Add with a negated operand by
        /// BuildArithmeticExpression.
        /// </summary>
        private DslArithmeticOperator ParseArithmeticOperator(ParsingBlock parsingBlock)
        {
            if (parsingBlock?.DslToken != null)
            {
                switch (parsingBlock.DslToken.TokenType)
                {
                    case TokenType.Addition:
                        return DslArithmeticOperator.Add;
                    case TokenType.Subtraction:
                        return DslArithmeticOperator.Subtract;
                    case TokenType.Multiplication:
                        return DslArithmeticOperator.Multiply;
                    case TokenType.Division:
                        return DslArithmeticOperator.Divide;
                    default:
                        break;
                }
            }
            throw new ParsingException(string.Format("We expected an arithmetic operator (+, -, *, /) at position {0}", parsingBlock?.Position));
        }

        /// <summary>
        /// Converts a CSemantics type into the corresponding ResolutionType
        /// </summary>
        private ResolutionType GetResolutionType(DslSupportedType type)
        {
            // Date properties resolve as date-time strings, as the date functions do.
            switch (type)
            {
                // Property and literal forms of the same kind map to one resolution type.
                case DslSupportedType.NumberProperty:
                case DslSupportedType.NumberLiteral:
                    return ResolutionType.Number;
                case DslSupportedType.StringProperty:
                case DslSupportedType.StringLiteral:
                    return ResolutionType.String;
                case DslSupportedType.DateProperty:
                    return ResolutionType.DateTimeString;
                case DslSupportedType.BooleanProperty:
                case DslSupportedType.BooleanLiteral:
                    return ResolutionType.Boolean;
                default:
                    break;
            }
            // This throws a plain Exception rather than a ParsingException, so it carries no
            // position or rule name.
            throw new Exception(string.Format("The provided type ({0}) cannot be converted into a Resolutiontype", type));
        }

        /// <summary>
        /// Returns the index of the first block, from startingIndex on, whose token is an operator
        /// of the given kind, or -1. Blocks without a token are collapsed groups or functions, so
        /// operators inside them are never found; this is what lets parentheses override the split
        /// order.
        /// </summary>
        private int FindIndexOfFirstOperator(OperatorType operatorType, List<ParsingBlock> blocks, int startingIndex = 0)
        {
            if (startingIndex >= blocks.Count)
            {
                return -1;
            }
            for (int i = startingIndex; i < blocks.Count; i++)
            {
                DslToken token = blocks[i].DslToken;
                if ((token != null) && (token.IsOperator(operatorType)))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Checks balance with a stack in which function tokens count as openers, since a function
        /// token carries its own '('. A list with no parenthesis or function token passes at once.
        /// ( a fails with one opener left over, and ) a ( fails at its first block.
        /// </summary>
        internal bool ValidateParenthesesMatching(List<ParsingBlock> parsingBlocks)
        {
            Stack<DslToken> parenthesesStack = new Stack<DslToken>();
            if (parsingBlocks.Any(pb => pb.DslToken != null &&
                                           (pb.DslToken.TokenType == TokenType.LeftParenthesis || pb.DslToken.TokenType == TokenType.RightParenthesis || pb.DslToken.TokenType == TokenType.Function)
                                  ))
            {
                for (int i = 0; i < parsingBlocks.Count; i++)
                {
                    if (parsingBlocks[i].DslToken != null)
                    {
                        if (parsingBlocks[i].DslToken.TokenType == TokenType.LeftParenthesis || parsingBlocks[i].DslToken.TokenType == TokenType.Function)
                        {
                            parenthesesStack.Push(parsingBlocks[i].DslToken);
                        }
                        else if (parsingBlocks[i].DslToken.TokenType == TokenType.RightParenthesis)
                        {
                            if (parenthesesStack.Count > 0 && (parenthesesStack.Peek().TokenType == TokenType.LeftParenthesis || parenthesesStack.Peek().TokenType == TokenType.Function))
                            {
                                parenthesesStack.Pop();
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            if (parenthesesStack.Count > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Method that, given a starting token of type TokenType.LeftParenthesis OR TokenType.Function
        /// finds the index of the corresponding TokenType.RightParenthesis TokenType.FunctionParameterClosingParenthesis
        /// assuming it's matched.
        /// </summary>
        internal int GetIndexOfMatchingParenthesis(List<ParsingBlock> parsingBlocks, int indexStart)
        {
            // An out-of-range start is the only case that returns -1; every other failure throws.
            if (indexStart < 0 || indexStart >= parsingBlocks.Count)
            {
                return -1;
            }
            Stack<DslToken> parenthesesStack = new Stack<DslToken>();
            if ((parsingBlocks[indexStart].DslToken == null) || (parsingBlocks[indexStart].DslToken.TokenType != TokenType.LeftParenthesis && parsingBlocks[indexStart].DslToken.TokenType != TokenType.Function))
            {
                throw new System.Exception("This method only finds a potential match (closing parenthesis) to an opening parenthesis. You provided instead the token " + parsingBlocks[indexStart].DslToken.Value);
            }
            int indexEnd = -1;
            // The opener at indexStart is pushed first, so a closer seen while the stack holds one
            // entry is its match, and deeper closers pop nested openers. For ( ( x ) ) from index
            // 0, the closer at 3 pops, and the closer at 4 meets a stack of one and is the match.
            for (int i = indexStart; i < parsingBlocks.Count && indexEnd == -1; i++)
            {
                if (parsingBlocks[i].DslToken != null)
                {
                    if (parsingBlocks[i].DslToken.TokenType == TokenType.LeftParenthesis || parsingBlocks[i].DslToken.TokenType == TokenType.Function)
                    {
                        parenthesesStack.Push(parsingBlocks[i].DslToken);
                    }
                    else if (parsingBlocks[i].DslToken.TokenType == TokenType.RightParenthesis)
                    {
                        if (parenthesesStack.Count == 0)
                        {
                            throw new ParsingException(string.Format("The closing parenthesis at position {0} does not match any opening parenthesis. The rule syntax is invalid.", parsingBlocks[i].DslToken.Position))
                            {
                                RuleName = CurrentRuleName,
                                Position = parsingBlocks[i].DslToken.Position,
                                TokenValue = ")"
                            };
                        }
                        else if (parenthesesStack.Count == 1)
                        {
                            indexEnd = i;
                        }
                        else
                        {
                            parenthesesStack.Pop();
                        }
                    }
                }
            }
            if (indexEnd != -1)
            {
                return indexEnd;
            }
            // Reached when the list ends while openers remain, as with ( a + b and no closer.
            throw new ParsingException(string.Format("The opening parenthesis at position {0} does not match any closing parenthesis.", parsingBlocks[indexStart].DslToken.Position))
            {
                RuleName = CurrentRuleName,
                Position = parsingBlocks[indexStart].DslToken.Position,
                TokenValue = "("
            };
        }
    }
}
