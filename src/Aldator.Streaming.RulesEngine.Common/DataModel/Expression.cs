/*
 * Evaluates a tree of rule expressions against a context. Each Expression node dispatches on its
 * ExpressionType, resolves its LeftExpression and RightExpression (or its FunctionParameters) to
 * values, and combines the child Resolution objects into its own. Leaf operands are read from
 * literals, from the instance properties in the ContextDescriptor, or from the incoming message
 * properties when the name is a two-part dotted name. Failures are reported back up through
 * ResolutionCompletedSuccessfully and ErrorMessages, with one exception: assigning a name that is
 * not an instance property throws out of ResolveExpression. HasCompatibleTypesAndOperators checks
 * the declared child types without evaluating anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// A node is one of four things: a binary operation joining LeftExpression and RightExpression
    /// with one of the operator fields, a leaf holding SimpleOperand, a function call holding
    /// Function and FunctionParameters, or an assignment action. Only ExpressionType decides which
    /// fields are read when the node is resolved.
    /// </summary>
    public class Expression
    {
        #region Constructor
        /// <summary>
        /// Sets every kind, operator and action to Undefined. An unconfigured node therefore
        /// returns an untouched Resolution from ResolveExpression, and fails the Undefined checks
        /// in ResolveAction and ResolveLogical. ResolutionType is not set here and keeps its enum
        /// default.
        /// </summary>
        public Expression()
        {
            ExpressionType = ExpressionType.Undefined;
            OperatorType = OperatorType.Undefined;
            LogicalOperator = DslLogicalOperator.Undefined;
            ComparisonOperator = DslComparisonOperator.Undefined;
            ArithmeticOperator = DslArithmeticOperator.Undefined;
            AssignmentOperator = DslComparisonOperator.Undefined;
            Action = DslAction.Undefined;
            NegativeModifier = false;
            // An empty list rather than null lets ResolveFunction iterate safely over zero
            // parameters.
            FunctionParameters = new List<Expression>();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Chooses the resolver in ResolveExpression. It is independent of the Type later found on
        /// the Resolution produced by evaluation.
        /// </summary>
        public ExpressionType ExpressionType { get; set; }
        /// <summary>
        /// Declared result kind, read only by HasCompatibleTypesAndOperators and its helpers on
        /// child nodes. Resolution never updates it. For ResolveLogical to proceed, for example,
        /// both children must declare Boolean here when the tree is built.
        /// </summary>
        public ResolutionType ResolutionType { get; set; }
        /// <summary>
        /// Children of arithmetic, comparison, logical and action nodes. The resolvers dereference
        /// them directly, so they must be present for those kinds.
        /// </summary>
        public Expression LeftExpression { get; set; }
        public Expression RightExpression { get; set; }
        /// <summary>
        /// Leaf value for Literal and Property nodes. It is also the assignment target when this
        /// node is the LeftExpression of an action node.
        /// </summary>
        public DslOperand SimpleOperand { get; set; }
        /// <summary>
        /// Any value other than Undefined makes ResolveAction refuse the node with a message. Only
        /// Undefined lets an assignment proceed.
        /// </summary>
        public DslAction Action { get; set; }
        public int Position { get; set; }
        /// <summary>
        /// Read only by HasCompatibleTypesAndOperators to choose which operator field and type rule
        /// apply. Resolution itself goes by ExpressionType.
        /// </summary>
        public OperatorType OperatorType { get; set; }
        public DslArithmeticOperator ArithmeticOperator { get; set; }
        public DslComparisonOperator ComparisonOperator { get; set; }
        public DslLogicalOperator LogicalOperator { get; set; }
        /// <summary>
        /// Uses the comparison enum but is only tested against Undefined in ResolveAction, where
        /// any other value marks the node as an assignment.
        /// </summary>
        public DslComparisonOperator AssignmentOperator { get; set; }
        public bool NegativeModifier { get; set; } //set to true when there's a negative modifier whether it's expression, simple operand or function
        public List<Expression> FunctionParameters { get; set; } //only used in the case of DslFunction
        public RulesEngineFunction Function { get; set; }  // only used in the case of DslFunction
        #endregion

        #region methods
        /// <summary>
        /// Entry point and recursion step: every child node is resolved through this method. A
        /// fresh Resolution is created per call and handed to the chosen resolver, which may return
        /// it or a different object. Depth matters only for Property nodes; the binary, action and
        /// function resolvers always resolve their children with ToValue. Undefined or unlisted
        /// kinds return the fresh Resolution unchanged.
        /// </summary>
        public Resolution ResolveExpression(ResolutionDepth depth, ContextDescriptor contextDescriptor)          
        {                                                                                                         
            var resolution = new Resolution();                                                                    
            switch (ExpressionType)                                                                             
            {                                                                                                     
                case ExpressionType.Arithmetic:                                                                    
                    return ResolveArithmetic(contextDescriptor, resolution);
                case ExpressionType.Comparison:
                    return ResolveComparison(contextDescriptor, resolution);
                case ExpressionType.Logical:
                    return ResolveLogical(contextDescriptor, resolution);
                case ExpressionType.Literal:
                    return ResolveLiteral(contextDescriptor, resolution);
                case ExpressionType.Property:
                    return ResolveProperty(depth, contextDescriptor, resolution);
                case ExpressionType.Action:
                    return ResolveAction(contextDescriptor, resolution);
                case ExpressionType.Function:
                    return ResolveFunction(contextDescriptor, resolution);
                case ExpressionType.Undefined:
                default:
                    return resolution;
            }
        }
        /// <summary>
        /// Negates only numeric results, so 5 becomes -5. String, boolean and date results pass
        /// through unchanged even when NegativeModifier is set. The method does not look at
        /// ResolutionCompletedSuccessfully, so callers apply it after the value has been computed.
        /// </summary>
        private void ApplyNegativeModifier(Resolution resolution)
        {
            if(resolution.Type == ResolutionType.Number)
            {
                resolution.NumberResolution = -resolution.NumberResolution;
            }
        }
        /// <summary>
        /// There is only one way to resolve an operand and it's from instances properties (or in the case of a rule, to an Incoming message property)
        /// </summary>
        private Resolution ResolveProperty(ResolutionDepth depth, ContextDescriptor contextDescriptor, Resolution resolution)
        {
            // Starts as failed so that a depth outside the two handled cases returns an
            // unsuccessful result.
            resolution.ResolutionCompletedSuccessfully = false;            
            switch(depth)
            {
                // ToProperty hands back the operand description itself without reading any value,
                // so no lookup or negation happens.
                case ResolutionDepth.ToProperty:
                    resolution.PropertyResolution = SimpleOperand;
                    resolution.Type = ResolutionType.Property;
                    resolution.ResolutionCompletedSuccessfully = true;
                    return resolution;
                // ToValue reads the actual value, converted to the type implied by the operand's
                // DslSupportedType: the literal text first, then the instance property of that
                // name, then the incoming message property.
                case ResolutionDepth.ToValue:
                    var operand = SimpleOperand;
                    //For incoming, we need to resolve the property from the context
                    resolution = ResolveOperand(operand, 
                        new ModelPropertyCollection { Properties = contextDescriptor.InstanceDetails.InstanceProperties }, 
                        contextDescriptor.IncomingProperties,
                        resolution);
                    // Negation follows the lookup, so a Number property holding 3 on a node with
                    // the modifier yields -3.
                    if (NegativeModifier)
                    {
                        ApplyNegativeModifier(resolution);
                    }
                    return resolution;
                default:
                    return resolution;
            }
        }
        /// <summary>
        /// Follows the same value path as ResolveProperty at ToValue, but rejects operands that are
        /// not literals. A Literal node therefore never reads context properties.
        /// </summary>
        private Resolution ResolveLiteral(ContextDescriptor contextDescriptor, Resolution resolution)
        {
            if(!SimpleOperand.IsLiteral())
            {
                resolution.ErrorMessages.Add("The operand was expected to be a literal value, but was not.");
                resolution.ResolutionCompletedSuccessfully = false;
                return resolution;
            }            
            var operand = SimpleOperand;
            // The context collections are passed only because ResolveOperand requires them. For a
            // literal, ResolveSimpleOperand takes LiteralValue and never reaches the lookups.
            resolution = ResolveOperand(operand, 
                new ModelPropertyCollection { Properties = contextDescriptor.InstanceDetails.InstanceProperties }, 
                contextDescriptor.IncomingProperties, 
                resolution);
            if(NegativeModifier)
            {
                ApplyNegativeModifier(resolution);
            }
            return resolution;
        }
        /// <summary>
        /// Runs an assignment node: the left child must be a Property node naming the target, and
        /// the right child is resolved to a value and written into the instance properties. The
        /// checks run in order (generic action, assignment operator, left kind). The first one that
        /// fails returns a single message with ResolutionCompletedSuccessfully false.
        /// </summary>
        private Resolution ResolveAction(ContextDescriptor contextDescriptor, Resolution resolution)
        {
            // Type is set to Action up front so that the early failures are still recognisable as
            // action results.
            resolution.Type = ResolutionType.Action;
            resolution.ActionResolution = null;
            resolution.ResolutionCompletedSuccessfully = false;
            if (Action != DslAction.Undefined)
            {
                //A generic DslAction is executed by the processor.
                resolution.ErrorMessages.Add("This type of action should be executed on the Processor side.");
                return resolution;
            }
            if (AssignmentOperator == DslComparisonOperator.Undefined)
            {
                //Without an assignment operator the action is not properly defined
                resolution.ErrorMessages.Add("The rule has an action definition that is invalid. If it is not a DslAction, it should be an assignment operation.");
                return resolution;
            }
            if (LeftExpression.ExpressionType == ExpressionType.Property)
            {
                var leftOperand = LeftExpression.SimpleOperand;
                // The left child is never resolved. Only its SimpleOperand is used, so the
                // operand's name and DslSupportedType drive the write.
                var resRight = RightExpression.ResolveExpression(ResolutionDepth.ToValue, contextDescriptor);

                // On failure, the right side's own Resolution is returned instead of this
                // action's. The caller then sees that side's Type and messages rather than Type
                // Action.
                if (!resRight.ResolutionCompletedSuccessfully)
                {
                    return resRight;
                }
                // The target collection is built from the context's instance properties only, so
                // incoming message properties can never be assigned.
                return PerformAssignment(leftOperand, resRight, new ModelPropertyCollection { Properties = contextDescriptor.InstanceDetails.InstanceProperties }, resolution);
            }
            resolution.ActionResolution = null;
            resolution.ErrorMessages.Add("Only a property can be assigned.");
            return resolution;
        }
        /// <summary>
        /// Resolves both children to values, left first. A left failure returns before the right
        /// side is evaluated. Each child's messages are appended after a side-specific header so
        /// the caller can tell which side failed. The Boolean result itself comes from
        /// PerformComparison.
        /// </summary>
        private Resolution ResolveComparison(ContextDescriptor contextDescriptor,  Resolution resolution)
        {
            // Starts as a failed, false Boolean so every early return has that shape.
            resolution.ResolutionCompletedSuccessfully = false;
            resolution.Type = ResolutionType.Boolean;
            resolution.BoolResolution = false;

            var resultLeft = LeftExpression.ResolveExpression(ResolutionDepth.ToValue, contextDescriptor);
            if(!resultLeft.ResolutionCompletedSuccessfully)
            {
                resolution.ErrorMessages.Add("Left expression could not be resolved.");
                if(resultLeft.ErrorMessages.Count > 0)
                {
                    resolution.ErrorMessages.AddRange(resultLeft.ErrorMessages);
                }
                return resolution;
            }
            var resultRight = RightExpression.ResolveExpression(ResolutionDepth.ToValue, contextDescriptor);
            if (!resultRight.ResolutionCompletedSuccessfully)
            {
                resolution.ErrorMessages.Add("Right expression could not be resolved.");
                if (resultRight.ErrorMessages.Count > 0)
                {
                    resolution.ErrorMessages.AddRange(resultRight.ErrorMessages);
                }
                return resolution;
            }
            return PerformComparison(resultLeft, resultRight, ComparisonOperator, resolution);

        }
        /// <summary>
        /// Resolves the children left then right, like ResolveComparison.
        /// PerformArithmeticOperation then overwrites Type with the left side's type, so the
        /// Boolean set here survives only on the early returns. Negation applies to the final
        /// value: with the modifier, 2 - 5 gives -(-3) = 3.
        /// </summary>
        private Resolution ResolveArithmetic(ContextDescriptor contextDescriptor, Resolution resolution)
        {
            resolution.ResolutionCompletedSuccessfully = false;
            resolution.Type = ResolutionType.Boolean;
            resolution.BoolResolution = false;

            var resultLeft = LeftExpression.ResolveExpression( ResolutionDepth.ToValue, contextDescriptor);
            if(!resultLeft.ResolutionCompletedSuccessfully)
            {
                resolution.ErrorMessages.Add("Left expression could not be resolved.");
                if (resultLeft.ErrorMessages.Count > 0)
                {
                    resolution.ErrorMessages.AddRange(resultLeft.ErrorMessages);
                }
                return resolution;
            }
            var resultRight = RightExpression.ResolveExpression(ResolutionDepth.ToValue, contextDescriptor);
            if (!resultRight.ResolutionCompletedSuccessfully)
            {
                resolution.ErrorMessages.Add("Right expression could not be resolved.");
                if (resultRight.ErrorMessages.Count > 0)
                {
                    resolution.ErrorMessages.AddRange(resultRight.ErrorMessages);
                }
                return resolution;
            }

            resolution = PerformArithmeticOperation(resultLeft, resultRight, ArithmeticOperator, resolution);
            if(NegativeModifier)
            {
                ApplyNegativeModifier(resolution);
            }
            return resolution;
        }
        /// <summary>
        /// Unlike the other binary resolvers, this one first calls HasCompatibleTypesAndOperators.
        /// That check passes only if OperatorType and the children's declared ResolutionType agree,
        /// and it runs before anything is evaluated. Both sides are then resolved in full with no
        /// short-circuit, so a failing right side fails the node even when the left value already
        /// decides the answer.
        /// </summary>
        private Resolution ResolveLogical(ContextDescriptor contextDescriptor, Resolution resolution)
        {
            resolution.ResolutionCompletedSuccessfully = false;
            resolution.Type = ResolutionType.Boolean;
            resolution.BoolResolution = false;
            if (!HasCompatibleTypesAndOperators())
            {
                resolution.ErrorMessages.Add("Logical operations only work when both expressions resolve to boolean values.");
                return resolution;
            }
            var resultLeft = LeftExpression.ResolveExpression(ResolutionDepth.ToValue, contextDescriptor);
            if (!resultLeft.ResolutionCompletedSuccessfully)
            {
                resolution.ErrorMessages.Add("Left expression could not be resolved.");
                if (resultLeft.ErrorMessages.Count > 0)
                {
                    resolution.ErrorMessages.AddRange(resultLeft.ErrorMessages);
                }
                return resolution;
            }
            var resultRight = RightExpression.ResolveExpression(ResolutionDepth.ToValue, contextDescriptor);
            if (!resultRight.ResolutionCompletedSuccessfully)
            {
                resolution.ErrorMessages.Add("Right expression could not be resolved.");
                if (resultRight.ErrorMessages.Count > 0)
                {
                    resolution.ErrorMessages.AddRange(resultRight.ErrorMessages);
                }
                return resolution;
            }

            // Undefined is rejected only here, after both sides have been evaluated. For example,
            // true And false gives false, and true Or false gives true. Any other operator value
            // reaches the default branch and is reported successful with BoolResolution still
            // false.
            switch(LogicalOperator)
            {
                case DslLogicalOperator.Undefined:
                    resolution.ErrorMessages.Add("The logical operator is not defined.");
                    return resolution;
                case DslLogicalOperator.And:
                    resolution.BoolResolution = resultLeft.BoolResolution && resultRight.BoolResolution;
                    break;
                case DslLogicalOperator.Or:
                    resolution.BoolResolution = resultLeft.BoolResolution || resultRight.BoolResolution;
                    break;
                default:
                    break;
            }            
            resolution.ResolutionCompletedSuccessfully = true;
            resolution.Type = ResolutionType.Boolean;
            return resolution;
        }
        /// <summary>
        /// Resolves every parameter to a value in order and passes all of the resulting Resolutions
        /// to Function.Execute, failed ones included. The function must check
        /// ResolutionCompletedSuccessfully itself. The Resolution that Execute returns replaces the
        /// one created by ResolveExpression and is marked successful regardless of what it
        /// reported.
        /// </summary>
        private Resolution ResolveFunction(ContextDescriptor contextDescriptor, Resolution resolution)
        {
            var listOfFunctionParameters = new List<Resolution>();
            foreach (var parameter in FunctionParameters)
            {
                // Each parameter goes through ResolveExpression, so nested arithmetic, comparison
                // or function nodes are evaluated before the call.
                listOfFunctionParameters.Add(parameter.ResolveExpression(ResolutionDepth.ToValue, contextDescriptor));
            }
            try
            {
                resolution = Function.Execute(listOfFunctionParameters, contextDescriptor);
                resolution.ResolutionCompletedSuccessfully = true;
                if (NegativeModifier)
                {
                    ApplyNegativeModifier(resolution);
                }
            }
            catch (Exception e)
            {
                // When Execute throws, the assignment in the try block never completed, so this is
                // still the Resolution created by ResolveExpression. The failure and the
                // function's name are recorded on it.
                resolution.ResolutionCompletedSuccessfully = false;
                resolution.ErrorMessages.Add("Exception while executing the function '" + Function.Name + "': " + e.Message);
            }
            return resolution;
        }
        /// <summary>
        /// Compares two already resolved values. The branch is chosen by value type: numbers
        /// compare as doubles, strings through string.Compare, booleans for equality only, and date
        /// strings after parsing as DateTimeOffset. Incompatible types skip every branch and fall
        /// through to the end as a failed Boolean with no error message.
        /// </summary>
        private Resolution PerformComparison(Resolution resLeft, Resolution resRight, DslComparisonOperator comparisonOperator, Resolution resolution)
        {
            resolution.ResolutionCompletedSuccessfully = false;
            resolution.Type = ResolutionType.Boolean;
            if (IsComparisonCompatibleWithTypes(resLeft, resRight))
            {
                // Doubles compare exactly, so a computed 0.1 + 0.2 is not Equal to a literal 0.3.
                if(resLeft.Type == ResolutionType.Number)
                {
                    var leftComparable = resLeft.NumberResolution;
                    var rightComparable = resRight.NumberResolution;
                    switch (comparisonOperator)
                    {
                        case DslComparisonOperator.Equals:
                            resolution.BoolResolution = leftComparable == rightComparable;
                            break;
                        case DslComparisonOperator.NotEquals:
                            resolution.BoolResolution = leftComparable != rightComparable;
                            break;
                        case DslComparisonOperator.GreaterThan:
                            resolution.BoolResolution = leftComparable > rightComparable;
                            break;
                        case DslComparisonOperator.LowerThan:
                            resolution.BoolResolution = leftComparable < rightComparable;
                            break;
                        case DslComparisonOperator.GreaterOrEqualTo:
                            resolution.BoolResolution = leftComparable >= rightComparable;
                            break;
                        case DslComparisonOperator.LowerOrEqualTo:
                            resolution.BoolResolution = leftComparable <= rightComparable;
                            break;
                        default:
                            resolution.ErrorMessages.Add($"The comparison operator {comparisonOperator} for this expression is not supported");
                            resolution.Type = ResolutionType.Undefined;
                            return resolution;
                    }
                    resolution.ResolutionCompletedSuccessfully = true;
                    return resolution;
                }
                else if(resLeft.Type == ResolutionType.String) 
                { 
                    // string.Compare without options uses the current culture. Ordering results
                    // can therefore differ between culture settings, and Equals holds only when
                    // the comparison returns 0.
                    var leftComparable = resLeft.StringResolution;
                    var rightComparable = resRight.StringResolution;
                    resolution.ResolutionCompletedSuccessfully = true;  //Assume it will be successful
                    switch (comparisonOperator)
                    {
                        case DslComparisonOperator.Equals:
                            resolution.BoolResolution = string.Compare(leftComparable, rightComparable) == 0;
                            break;
                        case DslComparisonOperator.NotEquals:
                            resolution.BoolResolution = string.Compare(leftComparable, rightComparable) != 0;
                            break;
                        case DslComparisonOperator.GreaterThan:
                            resolution.BoolResolution = string.Compare(leftComparable, rightComparable) > 0;
                            break;
                        case DslComparisonOperator.LowerThan:
                            resolution.BoolResolution = string.Compare(leftComparable, rightComparable) < 0;
                            break;
                        case DslComparisonOperator.GreaterOrEqualTo:
                            resolution.BoolResolution = string.Compare(leftComparable, rightComparable) >= 0;
                            break;
                        case DslComparisonOperator.LowerOrEqualTo:
                            resolution.BoolResolution = string.Compare(leftComparable, rightComparable) <= 0;
                            break;
                        default:
                            resolution.ErrorMessages.Add($"The comparison operator {comparisonOperator} for this expression is not supported");
                            resolution.ResolutionCompletedSuccessfully = false;
                            resolution.Type = ResolutionType.Undefined;
                            return resolution;
                    }
                }
                else if(resRight.Type == ResolutionType.Boolean)
                {
                    var leftComparable = resLeft.BoolResolution;
                    var rightComparable = resRight.BoolResolution;
                    resolution.ResolutionCompletedSuccessfully = true;  //Assume it will be successful
                    switch (comparisonOperator)
                    {
                        case DslComparisonOperator.Equals:
                            resolution.BoolResolution = leftComparable == rightComparable;
                            break;
                        case DslComparisonOperator.NotEquals:
                            resolution.BoolResolution = leftComparable != rightComparable;
                            break;
                        default:
                            resolution.ErrorMessages.Add($"The comparison operator {comparisonOperator} for this expression is not supported");
                            resolution.Type = ResolutionType.Undefined;
                            return resolution;
                    }
                } else if(resLeft.Type == ResolutionType.DateTimeString)
                {
                    // A parse failure here returns a failed resolution with an error message.
                    if(!DateTimeOffset.TryParse(resLeft.DateTimeResolution, out DateTimeOffset leftDateTime))
                    {
                        resolution.ErrorMessages.Add("Could not parse the left date/time for comparison");
                        return resolution;
                    }
                    // The right side may be a plain String that IsResolutionDateTimeString
                    // accepted. In that case its text comes from StringResolution; otherwise it
                    // comes from DateTimeResolution.
                    if (!DateTimeOffset.TryParse(resRight.Type == ResolutionType.DateTimeString ? resRight.DateTimeResolution : resRight.StringResolution, out DateTimeOffset rightDateTime))
                    {
                        resolution.ErrorMessages.Add("Could not parse the right-side date/time for comparison");
                        return resolution;
                    }
                    resolution.ResolutionCompletedSuccessfully = true;  //Assume it will be successful
                    // DateTimeOffset operators compare the instant in UTC, so the same moment
                    // written with two different offsets is Equal. An unsupported operator fails
                    // here without a message and without changing Type.
                    switch (comparisonOperator)
                    {
                        case DslComparisonOperator.Equals:
                            resolution.BoolResolution = leftDateTime == rightDateTime;
                            break;
                        case DslComparisonOperator.NotEquals:
                            resolution.BoolResolution = leftDateTime != rightDateTime;
                            break;
                        case DslComparisonOperator.GreaterThan:
                            resolution.BoolResolution = leftDateTime > rightDateTime;
                            break;
                        case DslComparisonOperator.LowerThan:
                            resolution.BoolResolution = leftDateTime < rightDateTime;
                            break;
                        case DslComparisonOperator.GreaterOrEqualTo:
                            resolution.BoolResolution = leftDateTime >= rightDateTime;
                            break;
                        case DslComparisonOperator.LowerOrEqualTo:
                            resolution.BoolResolution = leftDateTime <= rightDateTime;
                            break;
                        default:
                            resolution.ResolutionCompletedSuccessfully = false;
                            break;
                    }
                }                
            }
            return resolution;
        }

        /// <summary>
        /// Type is copied from the left side before the compatibility check, so a rejected
        /// operation still reports the left type. Strings accept only Add, which concatenates: "ab"
        /// and "cd" give "abcd". Numbers support the four operators on doubles.
        /// </summary>
        private Resolution PerformArithmeticOperation(Resolution resLeft, Resolution resRight, DslArithmeticOperator arithmeticOperator, Resolution resolution)
        {
            resolution.ResolutionCompletedSuccessfully = false;
            resolution.Type = resLeft.Type;
            if (!IsOperationCompatibleWithTypes(arithmeticOperator, resLeft.Type, resRight.Type))
            {
                resolution.ErrorMessages.Add($"The types are not compatible for this arithmetic operator {arithmeticOperator}");
                return resolution;
            }
            switch (resLeft.Type)
            {
                case ResolutionType.String:
                    if(arithmeticOperator == DslArithmeticOperator.Add)
                    {
						resolution.StringResolution = resLeft.StringResolution + resRight.StringResolution;
						resolution.Type = ResolutionType.String;
						resolution.ResolutionCompletedSuccessfully = true;
						return resolution;
                    }
					
					resolution.ErrorMessages.Add("On Strings, adding is the only valid arithmetic operation.");
					return resolution;

				case ResolutionType.Number:
                    try
                    {
                        double rightDouble = resRight.NumberResolution;
                        double leftDouble = resLeft.NumberResolution;
                        resolution.Type = ResolutionType.Number;
                        // Success is set before the switch. The default branch throws, and the
                        // catch then turns the result back to failed and records the message.
                        resolution.ResolutionCompletedSuccessfully = true;
                        switch (arithmeticOperator)
                        {
                            case DslArithmeticOperator.Add:
                                resolution.NumberResolution = leftDouble + rightDouble;
                                break;
                            case DslArithmeticOperator.Subtract:
                                resolution.NumberResolution = leftDouble - rightDouble;
                                break;
                            case DslArithmeticOperator.Multiply:
                                resolution.NumberResolution = leftDouble * rightDouble;
                                break;
                            case DslArithmeticOperator.Divide:
                                // Double division does not throw. 7 / 2 gives 3.5, and 1 / 0 gives
                                // positive infinity, which is reported as a success.
                                resolution.NumberResolution = leftDouble / rightDouble; 
                                break;
                            default:
                                throw new Exception("Invalid arithmetic operator for Real numbers");
                        }
                    }
                    catch (Exception e)
                    {
                        resolution.ResolutionCompletedSuccessfully = false;
                        resolution.ErrorMessages.Add("Something happened during computation: " + e.Message);
                        return resolution;
                    }
                    break;
                default:
                    return resolution;
            }
            return resolution;
        }
        /// <summary>
        /// Maps the target operand's property type to the ResolutionType it must hold, and checks
        /// the right value against it. If the check passes, the value is written and also returned
        /// as ActionResolution. Literal or undefined target types fall to the default branch and
        /// are rejected. A DateProperty target also accepts a String value that
        /// DateTimeOffset.TryParse can read.
        /// </summary>
        private Resolution PerformAssignment(DslOperand propertyToUpdate, 
            Resolution resolutionOfRightOperand, 
            ModelPropertyCollection instance,
            Resolution expressionResolution)
        {
            expressionResolution.ActionResolution = null;
            expressionResolution.ResolutionCompletedSuccessfully = false;

            ResolutionType resolutionType;
            switch(propertyToUpdate.Type)
            {
                case DslSupportedType.NumberProperty:
                    resolutionType = ResolutionType.Number;
                    break;
                case DslSupportedType.StringProperty:
                    resolutionType = ResolutionType.String;
                    break;
                case DslSupportedType.BooleanProperty:
                    resolutionType = ResolutionType.Boolean;
                    break;
                case DslSupportedType.DateProperty:
                    resolutionType = ResolutionType.DateTimeString;
                    break;
                default:
                    expressionResolution.ErrorMessages.Add($"The property to update doesn't have a valid type {propertyToUpdate.Type} for a property");
                    return expressionResolution;
            }
            // A throwaway Resolution carrying only the target type lets the Resolution overload of
            // the compatibility rule be reused.
            if(IsAssignmentCompatibleWithTypes(new Resolution { Type = resolutionType }, resolutionOfRightOperand))
            {
                var value = resolutionOfRightOperand.GetResolutionGenericValue();
                // AssignProperty throws when the name is not an instance property. Nothing in this
                // class catches that, so it leaves ResolveExpression as an exception rather than a
                // failed Resolution.
                AssignProperty(propertyToUpdate.PropertyName, value, instance);
                expressionResolution.ResolutionCompletedSuccessfully = true;
                expressionResolution.ActionResolution = value;
                return expressionResolution;
            }
            expressionResolution.ErrorMessages.Add($"The types of the property and the value to assign are not compatible: {resolutionType} and {resolutionOfRightOperand.Type}");
            return expressionResolution;
        }
        
        /// <summary>
        /// The value is stored as its ToString text, and ResolveSimpleOperand parses that text back
        /// with TryParse when the property is read later.
        /// </summary>
        private void AssignProperty(string propertyName, object value, ModelPropertyCollection instance)
        {
            if (instance.Properties.ContainsKey(propertyName))
            {
                instance.Properties[propertyName].Value = value.ToString();
                return;
            }
            throw new Exception("Only instance properties can be assigned.");
        }


        #endregion

        #region Helpers        
        /// <summary>
        /// Type check on this node's children that reads their declared ResolutionType instead of
        /// evaluating them, so it needs no context. OperatorType, not ExpressionType, selects the
        /// rule, and an Undefined OperatorType returns false. Arithmetic uses the same table as
        /// PerformArithmeticOperation. Comparison and assignment apply identical type rules.
        /// </summary>
        public bool HasCompatibleTypesAndOperators()
        {            
            switch (OperatorType)
            {
                case OperatorType.ArithmeticOperator:
                    return IsOperationCompatibleWithTypes(ArithmeticOperator, LeftExpression.ResolutionType, RightExpression.ResolutionType);
                case OperatorType.LogicalOperator:
                    return LeftExpression.ResolutionType == ResolutionType.Boolean &&
                        RightExpression.ResolutionType == ResolutionType.Boolean;
                case OperatorType.ComparisonOperator:
                    return IsComparisonCompatibleWithTypes(LeftExpression, RightExpression);
                case OperatorType.AssignmentOperator:
                    return IsAssignmentCompatibleWithTypes(LeftExpression, RightExpression);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Each type matches only itself, except that a DateTimeString target also accepts a String
        /// whose text parses as a date. Undefined and unlisted types never match.
        /// </summary>
        private bool IsAssignmentCompatibleWithTypes(Resolution left, Resolution right)
        {
            switch (left.Type)
            {
                case ResolutionType.Boolean:
                    return right.Type == ResolutionType.Boolean;
                case ResolutionType.String:
                    return right.Type == ResolutionType.String;
                case ResolutionType.Number:
                    return right.Type == ResolutionType.Number;
                case ResolutionType.DateTimeString:
                    return IsResolutionDateTimeString(right);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Declared-type version of the assignment rule, used before evaluation. A String child
        /// counts as a date only if it is a parsable literal; see IsExpressionDateTimeString.
        /// </summary>
        private bool IsAssignmentCompatibleWithTypes(Expression left, Expression right)
        {
            switch (left.ResolutionType)
            {
                case ResolutionType.Boolean:
                    return right.ResolutionType == ResolutionType.Boolean;
                case ResolutionType.String:
                    return right.ResolutionType == ResolutionType.String;
                case ResolutionType.Number:
                    return right.ResolutionType == ResolutionType.Number;
                case ResolutionType.DateTimeString:
                    return IsExpressionDateTimeString(right);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Same table as the assignment rule. It works in one direction only: a DateTimeString left
        /// accepts a String right, but a String left requires a String right. Swapping the operands
        /// of a date comparison can therefore change the outcome.
        /// </summary>
        private bool IsComparisonCompatibleWithTypes(Resolution left, Resolution right)
        {
            switch (left.Type)
            {
                case ResolutionType.Boolean:
                    return right.Type == ResolutionType.Boolean;
                case ResolutionType.String:
                    return right.Type == ResolutionType.String;
                case ResolutionType.Number:
                    return right.Type == ResolutionType.Number;
                case ResolutionType.DateTimeString:
                    return IsResolutionDateTimeString(right);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Declared-type twin of the comparison rule, used by HasCompatibleTypesAndOperators.
        /// </summary>
        private bool IsComparisonCompatibleWithTypes(Expression left, Expression right)
        {
            switch (left.ResolutionType)
            {
                case ResolutionType.Boolean:
                    return right.ResolutionType == ResolutionType.Boolean;
                case ResolutionType.String:
                    return right.ResolutionType == ResolutionType.String;
                case ResolutionType.Number:
                    return right.ResolutionType == ResolutionType.Number;
                case ResolutionType.DateTimeString:
                    return IsExpressionDateTimeString(right);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Accepts an actual DateTimeString, or any String whose current text parses. The same
        /// property can therefore pass or fail depending on the value it holds at that moment.
        /// </summary>
        private bool IsResolutionDateTimeString(Resolution resolution)
        {
            if (resolution.Type == ResolutionType.DateTimeString)
            {
                return true;
            }
            if (resolution.Type == ResolutionType.String && DateTimeOffset.TryParse(resolution.StringResolution, out _))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Before evaluation only a literal's text is known. A String child counts as a date only
        /// if it is a literal whose LiteralValue parses; String properties are rejected even when
        /// their values at run time would parse.
        /// </summary>
        private bool IsExpressionDateTimeString(Expression expression)
        {
            if (expression.ResolutionType == ResolutionType.DateTimeString)
            {
                return true;
            }
            if (   expression.ResolutionType == ResolutionType.String
                && expression.SimpleOperand != null 
                && expression.SimpleOperand.IsLiteral()
                && DateTimeOffset.TryParse(expression.SimpleOperand.LiteralValue, out _))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Boolean and date operands never take arithmetic. A String needs Add with a String right
        /// side. A Number needs a Number right side with any operator, so an operator outside the
        /// four handled ones passes here and is rejected by the throw in
        /// PerformArithmeticOperation.
        /// </summary>
        private static bool IsOperationCompatibleWithTypes(DslArithmeticOperator arithmeticOperator, ResolutionType left, ResolutionType right)
        {
            switch (left)
            {
                case ResolutionType.Boolean:
                case ResolutionType.DateTimeString:
                    return false;
                case ResolutionType.String:
                    return arithmeticOperator == DslArithmeticOperator.Add && right == ResolutionType.String;
                case ResolutionType.Number:
                    return right == ResolutionType.Number;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Maps the operand's DslSupportedType to a target ResolutionType, so a property and a
        /// literal of the same type resolve the same way. Exceptions from the lookup, such as those
        /// GetObjectForMessageProperty throws for a bad name, are swallowed. The result is then
        /// failed with Type Undefined, and no message is added.
        /// </summary>
        private Resolution ResolveOperand(DslOperand operand, 
            ModelPropertyCollection instance, 
            ModelPropertyCollection incoming,
            Resolution resolution)
        {
            resolution.ResolutionCompletedSuccessfully = false;
            switch (operand.Type)
            {
                case DslSupportedType.StringProperty:
                case DslSupportedType.StringLiteral:
                    try
                    {
                        return ResolveSimpleOperand(operand, ResolutionType.String, instance, incoming, resolution);
                    }
                    catch (Exception) { 
                        resolution.ResolutionCompletedSuccessfully = false;
                        resolution.Type = ResolutionType.Undefined;
                    }
                    return resolution;
                case DslSupportedType.NumberProperty:
                case DslSupportedType.NumberLiteral:
                    try
                    {
                        return ResolveSimpleOperand(operand, ResolutionType.Number, instance, incoming, resolution);
                    }
                    catch (Exception) {
                        resolution.ResolutionCompletedSuccessfully = false;
                        resolution.Type = ResolutionType.Undefined;
                    }
                    return resolution;
                case DslSupportedType.BooleanProperty:
                case DslSupportedType.BooleanLiteral:
                    try
                    {
                        return ResolveSimpleOperand(operand, ResolutionType.Boolean, instance, incoming, resolution);
                    }
                    catch (Exception) {
                        resolution.ResolutionCompletedSuccessfully = false;
                        resolution.Type = ResolutionType.Undefined;
                    }
                    return resolution;
                case DslSupportedType.DateProperty:
                    try
                    {
                        return ResolveSimpleOperand(operand, ResolutionType.DateTimeString, instance, incoming, resolution);
                    }
                    catch (Exception) { 
                        resolution.ResolutionCompletedSuccessfully = false;
                        resolution.Type = ResolutionType.Undefined;
                    }
                    return resolution;
                // NotDefined fails explicitly. Any DslSupportedType not listed leaves success
                // false and Type unchanged.
                case DslSupportedType.NotDefined:
                    resolution.ResolutionCompletedSuccessfully = false;
                    resolution.Type = ResolutionType.Undefined;
                    break;
            }
            return resolution;
        }
        /// <summary>
        /// Finds the raw text in a fixed order: the literal value, then an instance property with
        /// exactly the operand's name, then the incoming message. Because the instance lookup uses
        /// the full name, an instance property named like "X.Speed" is read in preference to the
        /// message property. The text is then parsed into the requested type, and a parse failure
        /// adds a message naming the property.
        /// </summary>
        private Resolution ResolveSimpleOperand(DslOperand simpleOperand, 
            ResolutionType resolutionType, 
            ModelPropertyCollection instance, 
            ModelPropertyCollection incomingMessage, 
            Resolution resolution)
        {
            resolution.ResolutionCompletedSuccessfully = false;
            string value = string.Empty;
            //If the simple operand was a literal, the value is readily available
            if (simpleOperand.IsLiteral())
            {
                value = simpleOperand.LiteralValue;
            }
            //If it's a property, check if it's defined in the instance properties
            else if (simpleOperand.IsProperty() && instance.Properties.ContainsKey(simpleOperand.PropertyName))
            {
                value = instance.Properties[simpleOperand.PropertyName].Value;
            }
            else if (simpleOperand.IsProperty())
            {
                //verify if the property is defined in the composition of the message
                return ResolveMessageProperty(simpleOperand, resolutionType, incomingMessage, resolution);
            }
            // The String case never fails. Boolean and Number use TryParse, so "42" read as a
            // Number gives 42 while "forty" fails. DateTimeString keeps the original text once it
            // is known to parse.
            switch (resolutionType)
            {
                case ResolutionType.Boolean:
                    if (Boolean.TryParse(value, out var boolValue))
                    {
                        resolution.Type = ResolutionType.Boolean;
                        resolution.BoolResolution = boolValue;
                        resolution.ResolutionCompletedSuccessfully = true;
                        return resolution;
                    }
                    break;
                case ResolutionType.String:
                    resolution.Type = ResolutionType.String;
                    resolution.StringResolution = value;
                    resolution.ResolutionCompletedSuccessfully = true;
                    return resolution;
                case ResolutionType.Number:
                    if (Double.TryParse(value, out var doubleValue))
                    {
                        resolution.Type = ResolutionType.Number;
                        resolution.NumberResolution = doubleValue;
                        resolution.ResolutionCompletedSuccessfully = true;
                        return resolution;
                    }
                    break;
                case ResolutionType.DateTimeString:
                    if (DateTimeOffset.TryParse(value, out _))
                    {
                        resolution.Type = ResolutionType.DateTimeString;
                        resolution.DateTimeResolution = value;
                        resolution.ResolutionCompletedSuccessfully = true;
                        return resolution;
                    }
                    break;
            }            
            resolution.ErrorMessages.Add("Property " + simpleOperand.PropertyName + " could not be resolved properly.");
            return resolution;
        }

        /// <summary>
        /// Converts incoming message text the same way ResolveSimpleOperand does, with one
        /// difference: a DateTimeString is accepted without a parse check. An invalid date
        /// therefore fails only later, in the TryParse calls of PerformComparison.
        /// </summary>
        private Resolution ResolveMessageProperty(DslOperand operand, ResolutionType resolutionType, ModelPropertyCollection incoming, Resolution resolution)
        {
            resolution.ResolutionCompletedSuccessfully = false;
            // Throws for a malformed or unknown name. ResolveOperand catches that and turns it
            // into a failed result.
            string value = GetObjectForMessageProperty(operand, incoming);

            switch (resolutionType)
            {
                case ResolutionType.Boolean:
                    if (Boolean.TryParse(value, out var boolValue))
                    {
                        resolution.ResolutionCompletedSuccessfully = true;
                        resolution.Type = ResolutionType.Boolean;
                        resolution.BoolResolution = boolValue;
                        return resolution;
                    }
                    break;
                case ResolutionType.String:
                    resolution.ResolutionCompletedSuccessfully = true;
                    resolution.Type = ResolutionType.String;
                    resolution.StringResolution = value;
                    return resolution;
                case ResolutionType.Number:
                    if (Double.TryParse(value, out var doubleValue))
                    {
                        resolution.ResolutionCompletedSuccessfully = true;
                        resolution.Type = ResolutionType.Number;
                        resolution.NumberResolution = doubleValue;
                        return resolution;
                    }
                    break;
                case ResolutionType.DateTimeString:
                    resolution.ResolutionCompletedSuccessfully = true;
                    resolution.Type = ResolutionType.DateTimeString;
                    resolution.DateTimeResolution = value;
                    return resolution;
            }
            resolution.ErrorMessages.Add("Operand '" + operand.PropertyName + "' could not be resolved.");
            return resolution;
        }

        /// <summary>
        /// Expects exactly two dot-separated parts: a prefix that matches MessageTypes.Incoming
        /// ignoring case, and a key in the incoming collection. A name such as "a.b.c" splits into
        /// three parts and throws. A two-part name whose prefix matches has its second part looked
        /// up. Every failure is an exception, never a null return.
        /// </summary>
        private string GetObjectForMessageProperty(DslOperand operand, 
            ModelPropertyCollection incoming)
        {
            //break expression into MessageType and Property name
            var splitOperand = operand.PropertyName.Split(new char[] { '.' });
            /*Only two parts should be there: MsgType.PropertyName*/
            if (splitOperand.Length != 2)
            {
                throw new Exception("Cannot resolve operand " + operand.PropertyName + ". The operand is expected to be a message property.");
            }
            // InvariantCultureIgnoreCase makes the prefix match independent of both letter case
            // and the current culture.
            if (String.Compare(splitOperand[0], MessageTypes.Incoming, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                if (incoming.Properties.ContainsKey(splitOperand[1]))
                {
                    return incoming.Properties[splitOperand[1]].Value;
                }
                throw new Exception("Could not find property named " + operand.PropertyName + ".");
            }            

            throw new Exception("Property '" + operand.PropertyName + "' is supposed to be a message property but it's not a supported types (expecting Incoming only).");
        } 
        #endregion
    }
}
