using System;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    /// <summary>
    /// Defines trigonometric functions.
    /// </summary>
    public class TrigoFunctions
    {
        /// <summary>
        /// Returns the cosine of the provided angle.
        /// </summary>
        [Name("COS")]
        [ReturnType(ResolutionType.Number)]
        [Description("Returns the cosine of the provided angle.")]
        [Parameter("angle", ResolutionType.Number, "An angle, measured in radians.")]
        [Category(FunctionCategory.Math)]
        [Example("COS(1)", "0.54030230586813977")]
        public static object Cos(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new ArgumentException("The function takes a parameter");
            }

            double angle = Convert.ToDouble(parameters[0]);
            // A NaN or infinite angle yields NaN.
            return Math.Cos(angle);
        }

        /// <summary>
        /// Returns the sine of the provided angle.
        /// </summary>
        [Name("SIN")]
        [ReturnType(ResolutionType.Number)]
        [Description("Returns the sine of the provided angle.")]
        [Parameter("angle", ResolutionType.Number, "An angle, measured in radians.")]
        [Category(FunctionCategory.Math)]
        [Example("SIN(1)", "0.8414709848078965")]
        public static object Sin(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new ArgumentException("The function takes a parameter");
            }

            // Converted the same way as in COS, so SIN(null) returns 0.
            double angle = Convert.ToDouble(parameters[0]);
            return Math.Sin(angle);
        }

        /// <summary>
        /// Returns the tangent of the provided angle.
        /// </summary>
        [Name("TAN")]
        [ReturnType(ResolutionType.Number)]
        [Description("Returns the tangent of the provided angle.")]
        [Parameter("angle", ResolutionType.Number, "An angle, measured in radians.")]
        [Category(FunctionCategory.Math)]
        [Example("TAN(1)", "1.5574077246549023")]
        public static object Tan(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new ArgumentException("The function takes a parameter");
            }

            double angle = Convert.ToDouble(parameters[0]);
            // Tangent grows without bound near odd multiples of pi/2. Because pi/2 has no exact
            // double value, the result there is huge but finite rather than infinite.
            return Math.Tan(angle);
        }
    }
}
