/*
 * Carries the outcome of evaluating an expression or function. Type says which of the typed fields
 * holds the value, and ErrorMessages collects problems.
 */
using System;
using System.Collections.Generic;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    public class Resolution
    {
        /// <summary>
        /// Starts Undefined and unsuccessful, with neutral defaults in every field. The date
        /// default is DateTimeOffset.MinValue in the "u" format, which always ends in "Z".
        /// </summary>
        public Resolution()
        {
            Type = ResolutionType.Undefined;
            ActionResolution = null;
            BoolResolution = false;
            NumberResolution = 0;
            StringResolution = string.Empty;
            ErrorMessages = new List<string>();
            PropertyResolution = null;
            ResolutionCompletedSuccessfully = false;
            DateTimeResolution = DateTimeOffset.MinValue.ToString("u");
        }

        public ResolutionType Type { get; set; }
        public bool ResolutionCompletedSuccessfully { get; set; }
        public bool BoolResolution { get; set; }
        public double NumberResolution { get; set; }
        public string StringResolution { get; set; }

        public string DateTimeResolution { get; set; }
        public DslOperand PropertyResolution { get; set; }
        public Object ActionResolution { get; set; }
        public List<string> ErrorMessages { get; set; }

        /// <summary>
        /// Returns the field that matches Type. Property, Action and Undefined yield null, so
        /// PropertyResolution and ActionResolution must be read directly.
        /// </summary>
        public Object GetResolutionGenericValue()
        {
            switch (Type)
            {
                case ResolutionType.Boolean:
                    return BoolResolution;
                case ResolutionType.String:
                    return StringResolution;
                case ResolutionType.Number:
                    return NumberResolution;
                case ResolutionType.DateTimeString:
                    return DateTimeResolution;
                default:
                    return null;
            }
        }
    }
}
