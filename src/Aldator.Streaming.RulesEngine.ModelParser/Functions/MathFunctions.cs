using System;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
	/// <summary>
	/// Math functions for the rules engine
	/// </summary>
	public class MathFunctions
	{
		/// <summary>
		/// Returns the square root of a provided number
		/// </summary>
		/// <param name="parameters">Parameter 1 is the provided number</param>
		[Name("SQRT")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the square root of a specified number.")]
		[Parameter("number", ResolutionType.Number, "The number to get a square root for")]
		[Category(FunctionCategory.Math)]
		[Example("SQRT(9)", "3")]
		[Remarks("If a positive number (or zero) is provided, the function returns the square root of that number. If a negative number is provided, NaN will be returned.")]
		public static object Sqrt(params object[] parameters)
		{
			if (parameters.Length != 1)
			{
				throw new ArgumentException("The function takes a parameter");
			}

			// A negative number gives NaN rather than an exception, e.g. SQRT(-4) returns NaN.
			return Math.Sqrt(Convert.ToDouble(parameters[0]));
		}

		/// <summary>
		/// Returns the larger of 2 provided numbers
		/// </summary>
		/// <param name="parameters">Parameter 1 and 2 are the provided numbers</param>
		[Name("MAX")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the larger of two specified numbers.")]
		[Parameter("number1", ResolutionType.Number, "First number to compare.")]
		[Parameter("number2", ResolutionType.Number, "Second number to compare.")]
		[Category(FunctionCategory.Math)]
		[Example("MAX(14, 17.2)", "17.2")]
		[Example("MAX(-5, -6)", "-5")]
		public static object Max(params object[] parameters)
		{
			if (parameters.Length != 2)
			{
				throw new ArgumentException("The function takes 2 parameters");
			}

			double n1 = Convert.ToDouble(parameters[0]);
			double n2 = Convert.ToDouble(parameters[1]);
			// If either argument is NaN, the result is NaN.
			return Math.Max(n1, n2);
		}

		/// <summary>
		/// Returns the smaller of 2 provided numbers
		/// </summary>
		/// <param name="parameters">Parameter 1 and 2 are the provided numbers</param>
		[Name("MIN")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the smaller of two specified numbers.")]
		[Parameter("number1", ResolutionType.Number, "First number to compare.")]
		[Parameter("number", ResolutionType.Number, "Second number to compare.")]
		[Category(FunctionCategory.Math)]
		[Example("MIN(89, 88)", "88")]
		[Example("MIN(-2, 3)", "-2")]
		public static object Min(params object[] parameters)
		{
			if (parameters.Length != 2)
			{
				throw new ArgumentException("The function takes 2 parameters");
			}

			double n1 = Convert.ToDouble(parameters[0]);
			double n2 = Convert.ToDouble(parameters[1]);
			return Math.Min(n1, n2);
		}

		/// <summary>
		/// Rounds a provided number
		/// </summary>
		/// <param name="parameters">Parameter 1 is the base, parameter 2 is the decimal number to which it is rounded</param>
		[Name("ROUND")]
		[ReturnType(ResolutionType.Number)]
		[Description("Rounds a number to a specified number of fractional digits, and rounds midpoint values to the nearest even number.")]
		[Parameter("number1", ResolutionType.Number, "Number to be rounded.")]
		[Parameter("number2", ResolutionType.Number, "Number of fractional digits in the return value.")]
		[Category(FunctionCategory.Math)]
		[Example("ROUND(1.6278, 2)", "1.63")]
		[Example("ROUND(1.6278, 0)", "2")]
		[Remarks("The value of the digits argument can range from 0 to 15. The function will fail if a number outside of that range is provided.")]
		public static object Round(params object[] parameters)
		{
			if (parameters.Length != 2)
			{
				throw new ArgumentException("The function takes 2 parameters");
			}

			try
			{
				double value = Convert.ToDouble(parameters[0]);
				// Convert.ToInt32 rounds a fractional digit count to the nearest even integer,
				// e.g. 2.5 becomes 2 and 3.5 becomes 4.
				int decimals = Convert.ToInt32(parameters[1]);
				// Math.Round throws ArgumentOutOfRangeException for decimals outside 0 to 15.
				// Midpoints go to the even neighbour, e.g. ROUND(2.5, 0) returns 2 and ROUND(3.5,
				// 0) returns 4.
				return Math.Round(value, decimals);
			}
			catch (FormatException)
			{
				// Only FormatException is rewrapped; range, overflow and cast errors propagate
				// unchanged.
				throw new Exception("The first parameter is any number, and the second parameter needs to be an integer number.");
			}
		}


		/// <summary>
		/// Returns the standard floor value of a provided number
		/// </summary>
		/// <param name="parameters">Parameter n contains the number</param>
		[Name("FLOOR")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the largest integral value less than or equal to the specified number.")]
		[Parameter("number", ResolutionType.Number, "Number to be rounded down.")]
		[Category(FunctionCategory.Math)]
		[Example("FLOOR(7.03)", "7")]
		[Example("FLOOR(7.64)", "7")]
		[Example("FLOOR(-1.12)", "-2")]
		public static object Floor(params object[] parameters)
		{
			if (parameters.Length != 1)
			{
				throw new ArgumentException("The function takes 1 parameter");
			}

			// Rounds toward negative infinity, which is why FLOOR(-1.12) is -2, not -1.
			return Math.Floor(Convert.ToDouble(parameters[0]));
		}

		/// <summary>
		/// Returns the standard ceiling value of a provided number
		/// </summary>
		/// <param name="parameters">Parameter n contains the number</param>
		[Name("CEILING")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the smallest integral value greater than or equal to the specified number.")]
		[Parameter("number", ResolutionType.Number, "Number to be rounded up.")]
		[Category(FunctionCategory.Math)]
		[Example("CEILING(7.03)", "8")]
		[Example("CEILING(7.64)", "8")]
		[Example("CEILING(-1.12)", "-1")]
		public static object Ceiling(params object[] parameters)
		{
			if (parameters.Length != 1)
			{
				throw new ArgumentException("The function takes 1 parameter");
			}

			// Rounds toward positive infinity, so CEILING(-1.12) is -1.
			return Math.Ceiling(Convert.ToDouble(parameters[0]));
		}

		/// <summary>
		/// Returns the standard absolute value of a provided number
		/// </summary>
		/// <param name="parameters">Parameter n contains the number</param>
		[Name("ABS")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the absolute value of the specified number.")]
		[Parameter("number", ResolutionType.Number, "Number to get the absolute value for.")]
		[Category(FunctionCategory.Math)]
		[Example("ABS(0)", "0")]
		[Example("ABS(7.64)", "7.64")]
		[Example("ABS(-1.12)", "1.12")]
		public static object Abs(params object[] parameters)
		{
			if (parameters.Length != 1)
			{
				throw new ArgumentException("The function takes 1 parameter");
			}

			return Math.Abs(Convert.ToDouble(parameters[0]));
		}

		/// <summary>
		/// Returns the logarithm of the provided number
		/// </summary>
		/// <param name="parameters">Parameter n contains the number</param>
		[Name("LN")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the natural logarithm (base e) of a specified number.")]
		[Parameter("number", ResolutionType.Number, "Number to get the logarithm for.")]
		[Category(FunctionCategory.Math)]
		[Example("LN(10)", "2.3025850929940459")]
		[Example("LN(1)", "0")]
		[Example("LN(14)", "2.6390573296152584")]
		public static object Log(params object[] parameters)
		{
			if (parameters.Length != 1)
			{
				throw new ArgumentException("The function takes 1 parameter");
			}

			// Zero gives negative infinity and a negative number gives NaN; neither throws.
			return Math.Log(Convert.ToDouble(parameters[0]));
		}

		/// <summary>
		/// e to the power of provided number
		/// </summary>
		/// <param name="parameters">Parameter n contains the number</param>
		[Name("EXP")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns e raised to the specified power.")]
		[Parameter("number", ResolutionType.Number, "Number representing the power to raise e.")]
		[Category(FunctionCategory.Math)]
		[Example("EXP(10)", "22026.465794806718")]
		[Example("EXP(0)", "1")]
		[Example("EXP(14)", "1202604.2841647768")]
		public static object Exp(params object[] parameters)
		{
			if (parameters.Length != 1)
			{
				throw new ArgumentException("The function takes 1 parameter");
			}

			// Results beyond the double range become positive infinity, which happens for
			// arguments above about 709.78.
			return Math.Exp(Convert.ToDouble(parameters[0]));
		}

		/// <summary>
		/// Returns whether a provided number is even
		/// </summary>
		/// <param name="parameters">Parameter n contains the number</param>
		[Name("EVEN")]
		[ReturnType(ResolutionType.Boolean)]
		[Description("Returns true if the provided number is an even number (divisible by 2).")]
		[Parameter("number", ResolutionType.Number, "Number to be checked.")]
		[Category(FunctionCategory.Math)]
		[Example("EVEN(12)", "true")]
		[Example("EVEN(13)", "false")]
		[Example("EVEN(12.2)", "false")]
		public static object Even(params object[] parameters)
		{
			if (parameters.Length != 1)
			{
				throw new ArgumentException("The function takes 1 parameter");
			}

			double n = Convert.ToDouble(parameters[0]);
			// The double remainder keeps the fraction, so EVEN(12.2) sees 0.2 and returns false.
			// EVEN(-4) sees -0, which equals 0, so it returns true. NaN and infinity return false.
			return n % 2 == 0;
		}

		/// <summary>
		/// Returns whether a provided number is odd
		/// </summary>
		/// <param name="parameters">Parameter n contains the number</param>
		[Name("ODD")]
		[ReturnType(ResolutionType.Boolean)]
		[Description("Returns true if the provided number is an odd number (not divisible by 2).")]
		[Parameter("number", ResolutionType.Number, "Number to be checked.")]
		[Category(FunctionCategory.Math)]
		[Example("ODD(12)", "false")]
		[Example("ODD(13)", "true")]
		[Example("ODD(12.2)", "false")]
		public static object Odd(params object[] parameters)
		{
			if (parameters.Length != 1)
			{
				throw new ArgumentException("The function takes 1 parameter");
			}

			double n = Convert.ToDouble(parameters[0]);
			// The text form must parse as an int, so fractional values and values outside the int
			// range return false, e.g. ODD(2147483649) returns false.
			if (int.TryParse(n.ToString(), out int val) == false)
			{
				return false;
			}
			// A negative odd number leaves -1, which still differs from 0, so ODD(-13) returns
			// true.
			return !(n % 2 == 0);
		}

		/// <summary>
		/// Returns the remainder after dividing provided numbers
		/// </summary>
		/// <param name="parameters">Parameter 1 is the dividend, parameter 2 is the divisor</param>
		[Name("MODULO")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the remainder after dividing the first number by the second one.")]
		[Parameter("number1", ResolutionType.Number, "Number to divide.")]
		[Parameter("number2", ResolutionType.Number, "Divisor.")]
		[Category(FunctionCategory.Math)]
		[Example("MODULO(152, 50)", "2")]
		[Example("MODULO(58, 3)", "1")]
		public static object Modulo(params object[] parameters)
		{
			if (parameters.Length != 2)
			{
				throw new ArgumentException("The function takes 2 parameters");
			}

			double n1 = Convert.ToDouble(parameters[0]);
			double n2 = Convert.ToDouble(parameters[1]);
			// The result takes the sign of the dividend, e.g. MODULO(-7, 3) returns -1 and
			// MODULO(152, 50) returns 2. A zero divisor returns NaN instead of throwing.
			return n1 % n2;
		}

		/// <summary>
		/// n1 to the power of n2
		/// </summary>
		/// <param name="parameters">Parameter 1 is the base, parameter 2 is the exponent</param>
		[Name("POWER")]
		[ReturnType(ResolutionType.Number)]
		[Description("Returns the specified number raised to the specified power.")]
		[Parameter("number1", ResolutionType.Number, "Number to be raised to a power.")]
		[Parameter("number2", ResolutionType.Number, "Number that specifies a power.")]
		[Category(FunctionCategory.Math)]
		[Example("POWER(2, 8)", "256")]
		[Example("POWER(2, 10)", "1024")]
		[Example("POWER(3, 5)", "243")]
		public static object Power(params object[] parameters)
		{
			if (parameters.Length != 2)
			{
				throw new ArgumentException("The function takes 2 parameters");
			}

			double n1 = Convert.ToDouble(parameters[0]);
			double n2 = Convert.ToDouble(parameters[1]);

			// A negative base with a fractional exponent returns NaN, e.g. POWER(-8, 0.5).
			// POWER(0, 0) returns 1.
			return Math.Pow(n1, n2);
		}
	}
}
