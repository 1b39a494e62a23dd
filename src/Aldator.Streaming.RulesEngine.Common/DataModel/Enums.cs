/*
 * Defines the shared enumerations of the rules-engine DSL: value and property types, operator
 * kinds, rule kinds, action kinds, the token kinds that TokenDefinition patterns return, and
 * function categories. It also declares the delegate that every function body implements and an
 * attribute that attaches description text to enum fields. Several enums pin explicit integer
 * values, so their members keep the same numbers when the list is reordered.
 */
using System;
using System.ComponentModel;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// The Display names "double", "boolean" and "string" match the type strings that
    /// RulesEngineModel.GetProperties emits for Number, Boolean and String.
    /// </summary>
    public enum ModelPropertyType
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "notdefined")]
        NotDefined,
        [System.ComponentModel.DataAnnotations.Display(Name = "double")]
        Number,
        [System.ComponentModel.DataAnnotations.Display(Name = "string")]
        String,
        [System.ComponentModel.DataAnnotations.Display(Name = "boolean")]
        Boolean,
        [System.ComponentModel.DataAnnotations.Display(Name = "dateTime")]
        DateTimeString
    };

    public enum OperatorType
    {
        ArithmeticOperator,
        LogicalOperator,
        ComparisonOperator,
        AssignmentOperator,
        Undefined
    };

    public enum RuleType
    {
        MessageRule,
        TimerRule,
        SimulationRule
    };

    /// <summary>
    /// Selects which field of a Resolution holds the value. Resolution.GetResolutionGenericValue
    /// returns null for Property, Action and Undefined.
    /// </summary>
    public enum ResolutionType
    {
        Boolean,
        String,
        Number,
        Property,
        Action,
        DateTimeString,
        Undefined
    };

    /// <summary>
    /// Explicit values fix each member's integer. NotDefined is 7 here, not 0, so
    /// default(DslSupportedType) is NumberProperty.
    /// </summary>
    public enum DslSupportedType
    {
        NumberProperty = 0,
        StringProperty = 1,
        BooleanProperty = 2,
        StringLiteral = 3,
        NumberLiteral = 4,
        BooleanLiteral = 5,
        DateProperty = 6,
        NotDefined = 7
    };

    public enum DslLogicalOperator
    {
        Undefined = 0,
        And = 1,
        Or = 2
    };

    /// <summary>
    /// Undefined is 0, so an unset field of this type reads as Undefined.
    /// </summary>
    public enum DslComparisonOperator
    {
        Undefined = 0,
        Equals = 1,
        NotEquals = 2,
        GreaterThan = 3,
        LowerThan = 4,
        GreaterOrEqualTo = 5,
        LowerOrEqualTo = 6,
        Assigns = 7,
    }

    /// <summary>
    /// Unlike the neighbouring enums, Undefined is 4 and Add is 0, so an uninitialised
    /// DslArithmeticOperator reads as Add rather than Undefined.
    /// </summary>
    public enum DslArithmeticOperator
    {
        Add = 0,
        Subtract = 1,
        Multiply = 2,
        Divide = 3,
        Undefined = 4
    }

    public enum DslAction
    {
        Undefined = 0,
        SendToSource = 1,
        SendToTwin = 2,
        LogMessage = 3,
        SendAlert = 4,
        StartTimer = 5,
        StopTimer = 6,
        EmitTelemetry = 7
    }

    public enum ResolutionDepth
    {
        ToProperty,
        ToValue
    }

    public enum ExpressionContext
    {
        Condition = 0,
        Action = 1,
        Undefined = 2
    }

    public enum ExpressionType
    {
        Arithmetic,
        Comparison,
        Logical,
        Literal,
        Property,
        Action,
        Function,
        Undefined
    }


    /// <summary>
    /// TokenDefinition pairs one of these values with a regex and returns it in
    /// TokenMatch.TokenType when the pattern matches.
    /// </summary>
    public enum TokenType
    {
        SequenceTerminator,
        If,
        Then,
        Do,
        Equals,
        NotEquals,
        GreaterThan,
        LowerThan,
        GreaterOrEqualTo,
        LowerOrEqualTo,
        Addition,
        Subtraction,
        Multiplication,
        Division,
        And,
        Or,
        PropertyNameOrAction,
        MessageProperty,
        StringValue,
        BooleanValueTrue,
        BooleanValueFalse,
        NumberValue,
        IntegerValue,
        LeftParenthesis,
        RightParenthesis,
        Invalid,
        CommentSection,
        Comma,
        Function,
        FunctionParameterClosingParenthesis
    }

    /// <summary>
    /// RulesEngineFunction.CallFunction invokes this with the unwrapped argument values. When
    /// RequiresInstanceDetails is set, the ContextDescriptor comes first, followed by the arguments
    /// in declared order.
    /// </summary>
    public delegate object FunctionDefinition(params object[] parameters);

    /// <summary>
    /// Restricted to fields, so it applies to enum members. Only one may appear per member, and it
    /// is not inherited.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    sealed class CategoryDescription : Attribute
    {
        readonly string description;

        public CategoryDescription(string description)
        {
            this.description = description;
        }

        public string Description
        {
            get { return description; }
        }
    }

    /// <summary>
    /// Each member carries user-facing description text through an attribute, which can be read by
    /// reflection on the enum field.
    /// </summary>
    public enum FunctionCategory
    {
        [CategoryDescriptionAttribute("The tool offers the following functions to help with mathematical operations.")]
        Math,
        [CategoryDescriptionAttribute("Functions to help with string manipulations (e.g. retrieve the length, replace characters, match with regular expressions, etc.).")]
        Strings,
        [CategoryDescriptionAttribute("Event collections are managed through a few functions grouped in this category. This includes adding to a collection, but also retrieving averages, max, min values, etc.")]
        Events,
        [CategoryDescriptionAttribute("Alerts are messages sent by digital twins to monitoring services such as Splunk On-Call, Slack or PagerDuty to alert of an event requiring attention.")]
        Alerts,
        [CategoryDescriptionAttribute("Persistence providers such as Azure Digital Twins allow Real-Time Digital Twins to be preserved in some form of external storage. Functions in this category allow you to access and edit properties stored in such persisted storage.")]
        Persistence,
        [CategoryDescriptionAttribute("Message rules are executed when a new message arrives. Timers are sets of rules that are instead executed at an interval, independently from messages.")]
        Timers,
        [CategoryDescriptionAttribute("All functions can be used in simulation, but some functions are specific to simulation and are only available in simulation rules.")]
        Simulation,
        [CategoryDescriptionAttribute("Miscellaneous or general purpose functions.")]
        Miscellaneous
    }
}
