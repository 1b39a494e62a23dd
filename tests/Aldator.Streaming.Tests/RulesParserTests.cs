/*
 * Checks the rules parser and the rule runtime against the thermostat test model. Covered are
 * parsing into a condition tree and action list, the position, token and message of parse errors,
 * the rule kinds, expressions across the function families, assignments, and the function
 * registry's lookup and reStructuredText export. Rules are parsed with ParserStatics.Parse against
 * a model and run with RuleExecution.ExecuteRule on an instance and a new processing context. Each
 * expression test wraps its condition in an IF that sets Hot, so a true condition shows as Hot
 * becoming True.
 */
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser.Functions;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using Xunit;

namespace Aldator.Streaming.Tests
{
    /// <summary>
    /// Every test builds its own model from RulesTestModels.Thermostat, so changes such as an added
    /// property stay inside that test.
    /// </summary>
    public class RulesParserTests
    {
        [Fact]
        public void ParsesAConditionalRuleIntoAConditionAndActions()
        {
            var model = RulesTestModels.Thermostat();
            // AND joins both the condition parts and the actions; splitting at THEN gives a
            // logical condition whose left side is the > comparison, and two actions, an
            // assignment and LOG_MESSAGE.
            var rule = ParserStatics.Parse(new ModelRule { Name = "Hot", Text = "IF Incoming.Temp > 80 AND Hot = false THEN Hot = true AND LOG_MESSAGE(2, \"hot\")" }, model);

            Assert.Equal(ExpressionType.Logical, rule.Condition.ExpressionType);
            Assert.Equal(DslComparisonOperator.GreaterThan, rule.Condition.LeftExpression.ComparisonOperator);
            // The Incoming. prefix is kept as part of the property name.
            Assert.Equal("Incoming.Temp", rule.Condition.LeftExpression.LeftExpression.SimpleOperand.PropertyName);
            Assert.Equal(2, rule.Actions.Count);
            Assert.Equal(OperatorType.AssignmentOperator, rule.Actions[0].OperatorType);
            Assert.Equal(DslAction.LogMessage, rule.Actions[1].Action);
        }

        /// <summary>
        /// Position is the zero-based character offset of the offending token: Nope begins at 18,
        /// WHEN at 0, the incompatible comparison is reported at Temp (3) with no token, and
        /// GET_TIME_INCREMENT begins at 11.
        /// </summary>
        [Theory]
        [InlineData("IF Temp > 80 THEN Nope = true", 18, "Nope", "valid instance property")]
        [InlineData("WHEN Temp > 80 THEN Hot = true", 0, "WHEN", "IF or DO")]
        [InlineData("IF Temp > \"hot\" THEN Hot = true", 3, null, "incompatible")]
        [InlineData("DO Count = GET_TIME_INCREMENT()", 11, null, "simulation rule")]
        public void ReportsWhereARuleIsWrong(string text, int position, string token, string message)
        {
            var ex = Assert.Throws<ParsingException>(() => ParserStatics.Parse(new ModelRule { Name = "Bad", Text = text }, RulesTestModels.Thermostat()));

            Assert.Equal(position, ex.Position);
            Assert.Equal(token, ex.TokenValue);
            Assert.Contains(message, ex.Message);
        }

        [Theory]
        [InlineData(RuleType.MessageRule)]
        [InlineData(RuleType.TimerRule)]
        [InlineData(RuleType.SimulationRule)]
        public void ParsesEachKindOfRule(RuleType ruleType)
        {
            // A DO rule has no condition, whichever rule type is requested, and keeps its text
            // verbatim.
            var rule = ParserStatics.Parse(new ModelRule { Name = "Step", Text = "DO Count = Count + 1" }, RulesTestModels.Thermostat(), ruleType);

            Assert.Null(rule.Condition);
            Assert.Equal("DO Count = Count + 1", rule.OriginalRuleText);
        }

        [Fact]
        public void RejectsMessagePropertiesInTimerRules()
        {
            // Incoming refers to a message, which a timer rule is expected to reject.
            Assert.Throws<ParsingException>(() => ParserStatics.Parse(new ModelRule { Name = "T", Text = "DO Temp = Incoming.Temp" }, RulesTestModels.Thermostat(), RuleType.TimerRule));
        }

        /// <summary>
        /// 8 / 4 / 2 = 1 holds only when evaluating left to right (8/4 = 2, 2/2 = 1; right to left
        /// gives 4), and 2 + 3 * 4 - 1 = 13 needs * before + and -. SQRT(16) + MAX(1, 5) + ABS(-2)
        /// = 4 + 5 + 2. UPPER and LEN imply the name Boiler. SUBSTRING_AFTER splits at the first
        /// hyphen, and an empty event list gives 0 for count and average.
        /// </summary>
        [Theory]
        [InlineData("8 / 4 / 2 = 1")]
        [InlineData("2 + 3 * 4 - 1 = 13")]
        [InlineData("Temp * 2 = 43")]
        [InlineData("SQRT(16) + MAX(1, 5) + ABS(-2) = 11")]
        [InlineData("POWER(2, 10) = 1024 AND EVEN(4) AND MODULO(7, 3) = 1")]
        [InlineData("COS(0) + SIN(0) + TAN(0) = 1")]
        [InlineData("UPPER(Name) + \"!\" = \"BOILER!\"")]
        [InlineData("LEN(Name) = 6 AND CONTAINS(Name, \"oil\", false) AND STARTS_WITH(Name, \"bo\", true)")]
        [InlineData("REPLACE(SUBSTRING_AFTER(\"a-b-c\", \"-\"), \"-\", \"+\") = \"b+c\" AND MATCHES(Name, \"^B.*r$\")")]
        [InlineData("GET_DURATION_FROM_SEC(62) = \"PT1M2S\"")]
        [InlineData("LAST_COUNT_EVENTS(\"Temps\", \"PT1H\") = 2 AND LAST_AVERAGE(\"Temps\", \"Temp\", \"PT1H\") = 21.5")]
        [InlineData("LAST_MAX(\"Temps\", \"Temp\", \"PT1H\") = RANGE_MIN(\"Temps\", \"Temp\", \"2024-01-01\", GET_CURRENT_TIME())")]
        [InlineData("LAST_COUNT_EVENTS(\"NoEvents\", \"PT1H\") = 0 AND RANGE_AVERAGE(\"NoEvents\", \"Temp\", \"2024-01-01\", GET_CURRENT_TIME()) = 0")]
        [InlineData("GET_CURRENT_TIME() = \"2024-01-01 12:00:00Z\"")]
        public void EvaluatesExpressionsAcrossTheFunctionFamilies(string condition)
        {
            var model = RulesTestModels.Thermostat();
            var twin = RulesTestModels.Instance(model);
            var context = new RulesProcessingContext();
            // Two ADD_EVENT calls in one DO rule record two events in Temps, which the LAST_ and
            // RANGE_ cases rely on, for example LAST_COUNT_EVENTS giving 2.
            var addEvent = ParserStatics.Parse(new ModelRule { Name = "Add", Text = "DO ADD_EVENT(\"Temps\", GET_CURRENT_TIME()) AND ADD_EVENT(\"Temps\", GET_CURRENT_TIME())" }, model);
            Assert.Equal(RuleExecutionStatus.RuleExecutionCompletedSuccessfully, RuleExecution.ExecuteRule(addEvent, twin, context).Status);

            // GET_CURRENT_TIME must equal a fixed string, so the context supplies a fixed current
            // time rather than the clock.
            var rule = ParserStatics.Parse(new ModelRule { Name = "Check", Text = $"IF {condition} THEN Hot = true" }, model);
            var result = RuleExecution.ExecuteRule(rule, twin, context);

            // The rule's messages become the failure text when execution does not complete.
            Assert.True(result.Status == RuleExecutionStatus.RuleExecutionCompletedSuccessfully, string.Join(" ", result.Messages));
            // Property values are stored as strings, so true reads back as True.
            Assert.Equal("True", twin.InstanceProperties["Hot"].Value);
        }

        /// <summary>
        /// 10 - 4 - 3 gives 3 only when subtracting left to right; 10 - (4 - 3) would be 9.
        /// </summary>
        [Theory]
        [InlineData("Count = 10 - 4 - 3", "Count", "3")]
        [InlineData("Count = 10 - ABS(-3)", "Count", "7")]
        [InlineData("LastSeen = GET_CURRENT_TIME()", "LastSeen", "2024-01-01 12:00:00Z")]
        public void ActionsAssignTheValueOfTheirExpressions(string action, string property, string expected)
        {
            var model = RulesTestModels.Thermostat();
            // LastSeen is added as a date-time string property so that GET_CURRENT_TIME can be
            // assigned to it.
            model.InstanceProperties.Add(new ModelProperty { Name = "LastSeen", Type = ModelPropertyType.DateTimeString });
            var twin = RulesTestModels.Instance(model);
            var rule = ParserStatics.Parse(new ModelRule { Name = "Set", Text = "DO " + action }, model);

            Assert.Equal(RuleExecutionStatus.RuleExecutionCompletedSuccessfully, RuleExecution.ExecuteRule(rule, twin, new RulesProcessingContext()).Status);
            Assert.Equal(expected, twin.InstanceProperties[property].Value);
        }

        [Fact]
        public void FunctionRegistryFindsListsAndExportsFunctions()
        {
            var manager = new FunctionManager();

            // Lookup ignores case: sqrt finds SQRT.
            Assert.Equal("SQRT", manager.GetFunction("sqrt").Name);
            // Partial names resolve from a property-or-action token and from a function token
            // ending in an opening parenthesis.
            Assert.Equal("SUBSTRING_AFTER", manager.GetFunctionFromPartialName(new DslToken(TokenType.PropertyNameOrAction, "SUBSTRING_A", 0)).Name);
            Assert.Equal("MAX", manager.GetFunctionFromPartialName(new DslToken(TokenType.Function, "MAX(", 0)).Name);
            Assert.Contains(manager.GetAllFunctions(FunctionCategory.Math), f => f.Name == "COS");
            Assert.All(manager.GetAllFunctions(FunctionCategory.Events), f => Assert.Equal(FunctionCategory.Events, f.Category));

            // Both exports write into the working directory. The files are read and deleted before
            // any assertion, so a failing assertion leaves nothing behind.
            FunctionManager.ExportFunctionToRstFile(manager.GetFunction("SQRT"));
            manager.ExportFunctionListAsRstFile();
            var page = File.ReadAllText("sqrt.rst");
            var reference = File.ReadAllText("functions_reference.rst");
            File.Delete("sqrt.rst");
            File.Delete("functions_reference.rst");

            Assert.StartsWith(".. _sqrt:", page);
            Assert.Contains("   SQRT(number)", page);
            Assert.Contains("Events functions", reference);
            Assert.Contains("   functions/add_event.rst", reference);
        }
    }
}
