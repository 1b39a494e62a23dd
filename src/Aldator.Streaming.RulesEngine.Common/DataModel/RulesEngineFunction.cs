/*
 * Describes a function callable from rules and runs it. Execute checks the argument Resolutions
 * against the declared Parameters, then CallFunction unwraps them into plain objects. A
 * ContextDescriptor is put in front when RequiresInstanceDetails is set, and the list is passed to
 * the Function delegate. The raw result is converted back into a Resolution of ReturnType.
 * Validation failures throw exceptions whose text includes the usage listing built from the
 * parameter names, types and descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// One declared parameter. Its Type drives validation, and its Name and Description appear in
    /// the usage and signature texts.
    /// </summary>
    public class FunctionParameter
    {
        public string Name { get; set; }
        public ResolutionType Type { get; set; }
        public string Description { get; set; }
    }

    public class RulesEngineFunction
    {
        /// <summary>
        /// Counts the hidden leading arguments that CallFunction prepends. CallFunction throws if
        /// the prepended count differs from this value.
        /// </summary>
        public const int NumberOfInstanceParameters = 1;
        public string Name { get; set; }

        public List<FunctionParameter> Parameters { get; set; } = new List<FunctionParameter>();    

        /// <summary>
        /// Rebuilt from Parameters on every access, so it always reflects the current list.
        /// </summary>
        public List<ResolutionType> ParameterTypes => Parameters.Select(p => p.Type).ToList();
        public ResolutionType ReturnType { get; set; }

        public FunctionDefinition Function { get; set; }

        public DslAction Action { get; set; }

        public FunctionCategory Category { get; set; }

        public string Description { get; set; }

        public List<string> Remarks { get; set; } = new List<string>();

        public List<Tuple<string, string>> Examples { get; set; } = new List<Tuple<string, string>>();

        public bool RequiresInstanceDetails { get; set; }

        /// <summary>
        /// Output.Type is set to ReturnType before the call. Validation throws rather than
        /// returning false on a mismatch, so the caller sees the usage text in the exception.
        /// </summary>
        public Resolution Execute(List<Resolution> parameters, ContextDescriptor contextDescriptor)
        {
            var output = new Resolution();
            output.Type = ReturnType;
            var paramTypes = parameters.Select(p => p.Type).ToList();
            if (ValidateParameters(paramTypes))
            {
                var result = CallFunction(parameters, contextDescriptor);
                switch (this.ReturnType)
                {
                    case ResolutionType.Boolean:
                        // Results are converted through their text. A delegate returning the int 3
                        // becomes "3" and then 3.0, and true becomes "True" and then true. A null
                        // result throws here.
                        output.BoolResolution = bool.Parse(result.ToString());
                        break;
                    case ResolutionType.String:
                        output.StringResolution = result.ToString();
                        break;
                    case ResolutionType.Number:
                        output.NumberResolution = double.Parse(result.ToString());
                        break;
                    case ResolutionType.DateTimeString:
                        output.DateTimeResolution = result.ToString();
                        break;
                    case ResolutionType.Action:
                        // Action results keep the raw object without conversion.
                        output.ActionResolution = result;
                        break;
                    // For Undefined the result is discarded, and the output keeps its constructor
                    // defaults.
                    case ResolutionType.Undefined:
                        break;
                }

                return output;
            }
            throw new Exception("The function cannot be executed as the parameters were invalid.");
        }

        /// <summary>
        /// Builds the argument array. For a function with two declared parameters and
        /// RequiresInstanceDetails set, the delegate receives three items: the context, then the
        /// two values.
        /// </summary>
        private object CallFunction(List<Resolution> parameters, ContextDescriptor contextDescriptor)
        {
            List<object> list = new List<object>();
            if (RequiresInstanceDetails)
            {
                list.Add(contextDescriptor);
                if (list.Count != NumberOfInstanceParameters)
                    throw new Exception("Assert: someone forgot to update the value for NumberOfInstanceParameters.");
            }

            foreach (var p in parameters)
            {
                list.Add(GetObjectFromResolution(p));
            }

            return Function(list.ToArray());
        }

        /// <summary>
        /// Only Boolean, String, Number and DateTimeString can be unwrapped. Validation has already
        /// rejected other types, because AreTypesCompatible allows only those four.
        /// </summary>
        private object GetObjectFromResolution(Resolution parameter)
        {
            switch (parameter.Type)
            {
                case ResolutionType.Boolean:
                    return parameter.BoolResolution;
                case ResolutionType.String:
                    return parameter.StringResolution;
                case ResolutionType.Number:
                    return parameter.NumberResolution;
                case ResolutionType.DateTimeString:
                    return parameter.DateTimeResolution;
                default:
                    throw new Exception("We can't handle undefined types");
            }
        }

        public bool ValidateParameters(List<ResolutionType> parameters)
        {
            string functionUsage = GetFunctionUsage();


            // A wrong argument count throws with the usage text. This method only ever returns
            // true.
            if (parameters.Count != ParameterTypes.Count)
                throw new Exception(functionUsage);

            // Check that the order of parameters is compatible
            for (int i = 0; i < parameters.Count; i++)
            {
                if (!AreTypesCompatible(ParameterTypes[i], parameters[i]))
                {
                    var ordinal = string.Empty;
                    // Builds an English ordinal for the error message, so index 0 gives "1st" and
                    // index 3 gives "4th".
                    switch (i)
                    {
                        case 0:
                            ordinal = "1st";
                            break;
                        case 1:
                            ordinal = "2nd";
                            break;
                        case 2:
                            ordinal = "3rd";
                            break;
                        default:
                            ordinal = $"{i + 1}th";
                            break;
                    }
                    throw new Exception($"The {ordinal} parameter is the wrong type. {functionUsage}");
                }
            }

            return true;
        }

        /// <summary>
        /// For a function "Max" with a number parameter "a", this produces a header line and then
        /// "- a (Number): ..." for each parameter.
        /// </summary>
        public string GetFunctionUsage()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"The function '{Name}' takes the following parameters:");
            foreach (var p in this.Parameters)
            {
                sb.AppendLine($"- {p.Name} ({p.Type}): {p.Description}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists parameter names only, for example "Max(a, b)"; types are omitted.
        /// </summary>
        public string GetFunctionSignature()
        {
            return $"{Name}({string.Join(", ", Parameters.Select(p => p.Name))})";
        }

        /// <summary>
        /// Matching is exact, except that a DateTimeString parameter also accepts a String
        /// argument. A declared type outside these four throws, which flags a badly defined
        /// function rather than a bad call.
        /// </summary>
        private bool AreTypesCompatible(ResolutionType expectedType, ResolutionType providedType)
        {
            switch (expectedType)
            {
                case ResolutionType.Number:
                    return providedType == ResolutionType.Number;
                case ResolutionType.String:
                    return providedType == ResolutionType.String;
                case ResolutionType.Boolean:
                    return providedType == ResolutionType.Boolean;
                case ResolutionType.DateTimeString:
                    return providedType == ResolutionType.DateTimeString || providedType == ResolutionType.String;
                default:
                    throw new Exception("Function is improperly defined - Parameter type is undefined");
            }
        }
    }
}
