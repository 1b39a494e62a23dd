using Aldator.Streaming.RulesEngine.Common.DataModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{

	/// <summary>
	/// Attribute used in a rules engine function to describe a function's parameters.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class ParameterAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">Parameter name</param>
		/// <param name="resolutionType">The resolution type (data type), can be any of Bool, Number, Date, String (default)</param>
		/// <param name="description">Parameter description</param>
		public ParameterAttribute(string name, ResolutionType resolutionType, string description)
		{
			// Several Parameter attributes may sit on one method. Each adds one entry to the
			// function's parameter list.
			Value = new FunctionParameter() { Name = name, Type = resolutionType, Description = description };
		}

		/// <summary>
		/// Method property
		/// </summary>
		public FunctionParameter Value { get; set; }
	}

	/// <summary>
	/// Attribute used in a rules engine function to describe the function's return type
	/// </summary>
	public class ReturnTypeAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="returnType">Any of Bool, Number, Date, String (default)</param>
		public ReturnTypeAttribute(ResolutionType returnType)
		{
			Value = returnType;
		}

		/// <summary>
		/// The return type property
		/// </summary>
		public ResolutionType Value { get; set; }
	}

	/// <summary>
	/// Attribute used in a rules engine function to describe the function's category
	/// </summary>
	public class CategoryAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="category">The category</param>
		public CategoryAttribute(FunctionCategory category)
		{
			Value = category;
		}

		/// <summary>
		/// The category property
		/// </summary>
		public FunctionCategory Value { get; set; }
	}

	/// <summary>
	/// Attribute used in a rules engine function to describe the corresponding DSL action for the function
	/// </summary>
	public class ActionAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="action">The action</param>
		public ActionAttribute(DslAction action)
		{
			Value = action;
		}

		/// <summary>
		/// The action property
		/// </summary>
		public DslAction Value { get; set; }
	}

	/// <summary>
	/// Attribute used in a rules engine function to define whether the function requires instance details (and therefore needs
	/// to be executed later)
	/// </summary>
	public class RequiresInstanceDetailsAttribute : Attribute
	{
		/// <summary>
		/// Constructor, automatically sets to true
		/// </summary>
		public RequiresInstanceDetailsAttribute()
		{
			// The constructor always sets true. False can only come from setting the Value named
			// argument.
			Value = true;
		}

		/// <summary>
		/// The attribute value property
		/// </summary>
		public bool Value { get; set; }
	}

	/// <summary>
	/// Attribute used in a rules engine function to provide a usage example and its expected result
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class ExampleAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="code">A sample rule</param>
		/// <param name="description">The expected result</param>
		public ExampleAttribute(string code, string description)
		{
			// Item1 is the sample rule and Item2 its expected result; the RST export reads them in
			// that order.
			Value = new Tuple<string, string>(code, description);
		}

		/// <summary>
		/// The (rule, result) tuple
		/// </summary>
		public Tuple<string, string> Value { get; set; }
	}



	/// <summary>
	/// Used to create, store and retrieve rules engine functions throughout the DSL library
	/// </summary>
	public class FunctionManager
	{
		/// <summary>
		/// Keys are the Name attribute values as written, but every lookup upper-cases the
		/// requested name first. A function is therefore only reachable when its Name is upper
		/// case.
		/// </summary>
		Dictionary<string, RulesEngineFunction> _functions = new Dictionary<string, RulesEngineFunction>();

		/// <summary>
		/// Constructor
		/// </summary>
		public FunctionManager()
		{
			// Each instance scans all function classes once, here.
			InitializeFunctionsThroughReflection();
		}

		/// <summary>
		/// Gets an instance of a function definition by its name, and validates the passed parameters
		/// </summary>
		/// <param name="name">The name of the function (not case sensitive)</param>
		/// <param name="parameters">The parameter definitions</param>
		public RulesEngineFunction GetFunction(string name, List<Expression> parameters)
		{
			var returnValue = default(RulesEngineFunction);
			string upperName = name.ToUpper();
			if (_functions.ContainsKey(upperName))
			{
				returnValue = _functions[upperName];
				// Only the resolution types reach validation, not the values. The returned
				// definition is the single registered instance shared by all callers.
				returnValue.ValidateParameters(parameters.Select(p => p.ResolutionType).ToList());
			}
			else
			{
				// Unlike the one-argument overload, an unknown name throws here instead of
				// returning null.
				throw new Exception($"No function named '{upperName}' could be found.");
			}

			return returnValue;
		}

		/// <summary>
		/// Get a function definition by its name.
		/// </summary>
		/// <param name="name">Case insensitive.</param>
		public RulesEngineFunction GetFunction(string name)
		{
			string upperName = name.ToUpper();
			// Returns null for an unknown name; a null name throws from ToUpper.
			return _functions.ContainsKey(upperName) ? _functions[upperName] : null;
		}

		/// <summary>
		/// Gets a list of all the existing functions (optionally in a category)
		/// </summary>
		/// <param name="category">The category</param>
		public IEnumerable<RulesEngineFunction> GetAllFunctions(FunctionCategory? category = null)
		{
			// Without a category the values come in dictionary order, unsorted; with one they are
			// sorted by Name.
			return category == null ? _functions.Values : _functions.Values.Where(f => f.Category == category.Value).OrderBy(f => f.Name);
		}

		/// <summary>
		/// Gets a list of the parameters that a function takes, by the function's name
		/// </summary>
		/// <param name="name">Case insensitive.</param>
		public List<FunctionParameter> GetFunctionParameters(string name)
		{
			string upperName = name.ToUpper();
			return _functions.ContainsKey(upperName) ? _functions[upperName].Parameters : null;
		}

		/// <summary>
		/// Gets the usage description by the function name
		/// </summary>
		/// <param name="name">Name case-insensitive</param>
		public string GetFunctionUsage(string name)
		{
			string upperName = name.ToUpper();
			return _functions.ContainsKey(upperName) ? _functions[upperName].GetFunctionUsage() : $"No function with the name {upperName} could be found.";
		}

		/// <summary>
		/// Gets the closest matching function to the provided token, or null if none were found
		/// </summary>
		/// <param name="token">The partial DSL token</param>
		public RulesEngineFunction GetFunctionFromPartialName(DslToken token)
		{
			if (token.TokenType == TokenType.Function)
			{
				// A complete function-name token carries one trailing character, which is dropped
				// before lookup, so "SQRT" plus one character looks up "SQRT".
				return GetFunction(token.Value.Substring(0, token.Value.Length - 1));
			}

			// input not long enough to start comparing
			if (token.Value.Length > 2)
			{
				// StartsWith is case-sensitive, so lower-case input never matches upper-case keys.
				// When several names share the prefix, the first in dictionary order wins.
				string functionName = _functions.Keys.FirstOrDefault(n => n.StartsWith(token.Value));
				if (functionName != null)
					return GetFunction(functionName);
			}

			return null;
		}

		/// <summary>
		/// Write the function's rules doc documentation to an rst file.
		/// </summary>
		/// <param name="function">Any rules engine function definition.</param>
		public static void ExportFunctionToRstFile(RulesEngineFunction function)
		{
			// Static and independent of the registry. Writes the lower-cased name plus ".rst" to
			// the current working directory, replacing any existing file.
			using (var sw = new StreamWriter(function.Name.ToLower() + ".rst"))
			{
				var resultBuilder = new StringBuilder();
				var headerLine = function.Name;
				resultBuilder.AppendLine(".. _" + headerLine.ToLower() + ":");
				resultBuilder.AppendLine("");
				resultBuilder.AppendLine(headerLine);
				// An RST section underline must be at least as long as its title, so one "=" is
				// written per title character.
				for (int i = 0; i < headerLine.Length; i++)
					resultBuilder.Append("=");
				resultBuilder.AppendLine();
				resultBuilder.AppendLine(function.Description);
				resultBuilder.AppendLine();
				resultBuilder.AppendLine("Usage");
				resultBuilder.AppendLine("-----");
				resultBuilder.AppendLine();
				resultBuilder.AppendLine(".. code:: javascript");
				resultBuilder.AppendLine();
				// The three-space indent keeps the signature inside the code directive; table rows
				// below use the same indent.
				resultBuilder.AppendLine("   " + function.GetFunctionSignature());
				resultBuilder.AppendLine();

				// parameters
				if (function.Parameters.Count > 0)
				{
					resultBuilder.AppendLine("Parameters");
					resultBuilder.AppendLine("----------");
					resultBuilder.AppendLine();

					resultBuilder.AppendLine(".. csv-table:: ");
					resultBuilder.AppendLine("   :widths: 20, 20, 40");
					resultBuilder.AppendLine();

					foreach (var param in function.Parameters)
					{
						resultBuilder.Append("   ");
						// Each field is wrapped in double quotes, and the asterisks put the type
						// in italics.
						resultBuilder.AppendLine(string.Format("\"{0}\", \"*{1}*\", \"{2}\"", param.Name, param.Type, param.Description));
					}
					resultBuilder.AppendLine();
				}

				resultBuilder.AppendLine("Returns");
				resultBuilder.AppendLine("-------");
				resultBuilder.AppendLine(function.ReturnType.ToString());
				resultBuilder.AppendLine();

				// examples
				if (function.Examples.Count > 0)
				{
					resultBuilder.AppendLine("Examples");
					resultBuilder.AppendLine("--------");
					resultBuilder.AppendLine();

					resultBuilder.AppendLine(".. csv-table:: ");
					resultBuilder.AppendLine("   :widths: 40, 30");
					resultBuilder.AppendLine();

					foreach (var example in function.Examples)
					{
						// A double quote would end a csv-table field early, so double quotes
						// become single quotes in both columns.
						var strippedExample = example.Item1.Replace("\"", "'");
						var resultingExample = example.Item2.Replace("\"", "'");

						// Backslashes are doubled only in the sample so RST shows them literally;
						// the result column keeps them unchanged.
						strippedExample = strippedExample.Replace("\\", "\\\\");
						resultBuilder.Append("   ");
						resultBuilder.AppendLine("\"" + strippedExample + "\", \"" + resultingExample + "\"");
					}
					resultBuilder.AppendLine();
				}
				resultBuilder.AppendLine("Remarks");
				resultBuilder.AppendLine("-------");
				// No remarks prints "N/A", one prints as plain text, and several become a list
				// numbered from 1.
				if (function.Remarks.Count == 0)
					resultBuilder.AppendLine("N/A");
				else if (function.Remarks.Count == 1)
					resultBuilder.AppendLine(function.Remarks[0]);
				else
					for (int i = 0; i < function.Remarks.Count; i++)
					{
						resultBuilder.AppendLine(string.Format("{0}. {1}", i + 1, function.Remarks[i]));
					}

				sw.Write(resultBuilder.ToString());
				sw.Flush();
			}
		}

		/// <summary>
		/// Write the function docs for all functions as an rst file.
		/// </summary>
		public void ExportFunctionListAsRstFile()
		{
			using (var sw = new StreamWriter("functions_reference.rst"))
			{
				var resultBuilder = new StringBuilder();
				resultBuilder.AppendLine(".. _functionref:");
				resultBuilder.AppendLine("");
				resultBuilder.AppendLine("Functions in a Rules Engine Model");
				resultBuilder.AppendLine("=================================");
				resultBuilder.AppendLine("The AldaTor Model Development Tool offers a variety of functions that can be used in rules definitions to accomplish certain tasks like math operations, string manipulations, or manipulation of event lists. ");
				resultBuilder.AppendLine("Functions often take one or multiple parameters, that can be properties or literal values. They return a value that can be any of our available data types (boolean, number, string or date).");
				resultBuilder.AppendLine("In the sections below, each of the available functions is described to show how to use them (along with examples) and what to expect as a return value.");
				resultBuilder.AppendLine("");

				// Categories appear in this fixed order. A category missing from this array is
				// left out of the reference page even if it has functions.
				foreach (FunctionCategory category in
					new FunctionCategory[] { FunctionCategory.Math, FunctionCategory.Strings, FunctionCategory.Events, FunctionCategory.Alerts, FunctionCategory.Persistence, FunctionCategory.Timers, FunctionCategory.Simulation, FunctionCategory.Miscellaneous })
				{
					var categoryTitle = category.ToString() + " functions";
					resultBuilder.AppendLine(categoryTitle);
					// The subsection underline uses one double-quote character per title
					// character, so it differs from the "=" under the page title.
					for (int i = 0; i < categoryTitle.Length; i++)
						resultBuilder.Append("\"");
					resultBuilder.AppendLine("");
					resultBuilder.AppendLine(GetFunctionCategoryDescription(category));
					resultBuilder.AppendLine("");
					resultBuilder.AppendLine(".. toctree::");
					resultBuilder.AppendLine("   :maxdepth: 1");
					resultBuilder.AppendLine("");
					foreach (var function in GetAllFunctions(category))
					{
						// Links point into a "functions/" folder, so pages written by
						// ExportFunctionToRstFile must be placed there for the toctree to resolve.
						resultBuilder.AppendLine("   functions/" + function.Name.ToLower() + ".rst");
					}
					resultBuilder.AppendLine("");
				}

				sw.WriteLine(resultBuilder.ToString());
			}
		}

		/// <summary>
		/// Get a human readable description of each available category.
		/// </summary>
		/// <param name="category">The category.</param>
		private string GetFunctionCategoryDescription(FunctionCategory category)
		{
			var enumType = typeof(FunctionCategory);
			// Every category passed here needs a CategoryDescriptionAttribute on its enum member;
			// otherwise indexing [0] throws and the export aborts.
			return ((CategoryDescriptionAttribute)enumType.GetMember(category.ToString()).Where(m => m.DeclaringType == enumType).FirstOrDefault().GetCustomAttributes(typeof(CategoryDescriptionAttribute), false)[0]).Value;
		}

		/// <summary>
		/// Uses reflection to populate a RulesEngineFunction from a .NET static method
		/// </summary>
		/// <param name="methodInfo">The MethodInfo object</param>
		private RulesEngineFunction GetFunctionFromMethodInfo(MethodInfo methodInfo)
		{
			RulesEngineFunction function = null;

			try
			{
				// Attributes are read in the order reflection returns them, which also sets the
				// order of parameters, examples and remarks.
				var attributes = Attribute.GetCustomAttributes(methodInfo);

				// Defaults for a method lacking the matching attribute: empty name, no return
				// type, Misc category, undefined action.
				bool requiresInstanceDetails = false;
				string name = string.Empty;
				var examples = new List<Tuple<string, string>>();
				var returnType = ResolutionType.Undefined;
				var parameters = new List<FunctionParameter>();
				string description = string.Empty;
				var remarks = new List<string>();
				var category = FunctionCategory.Miscellaneous;
				var action = DslAction.Undefined;

				// Single-valued attributes overwrite earlier ones, while Example, Parameter and
				// Remarks attributes accumulate.
				foreach (var attribute in attributes)
				{
					if (attribute is NameAttribute)
					{
						name = ((NameAttribute)attribute).Value;
					}
					else if (attribute is ExampleAttribute)
					{
						var exampleAtt = (ExampleAttribute)attribute;
						examples.Add(exampleAtt.Value);
					}
					else if (attribute is ParameterAttribute)
					{
						var paramAtt = (ParameterAttribute)attribute;
						parameters.Add(paramAtt.Value);
					}
					else if (attribute is DescriptionAttribute)
					{
						description = ((DescriptionAttribute)attribute).Value;
					}
					else if (attribute is ReturnTypeAttribute)
					{
						returnType = ((ReturnTypeAttribute)attribute).Value;
					}
					else if (attribute is RequiresInstanceDetailsAttribute)
					{
						requiresInstanceDetails = ((RequiresInstanceDetailsAttribute)attribute).Value;
					}
					else if (attribute is CategoryAttribute)
					{
						category = ((CategoryAttribute)attribute).Value;
					}
					else if (attribute is RemarksAttribute)
					{
						var remarkAtt = (RemarksAttribute)attribute;
						remarks.Add(remarkAtt.Value);
					}
					else if (attribute is ActionAttribute)
					{
						action = ((ActionAttribute)attribute).Value;
					}
				}

				function = new RulesEngineFunction
				{
					Name = name,
					Description = description,
					Parameters = parameters,
					Examples = examples,
					RequiresInstanceDetails = requiresInstanceDetails,
					ReturnType = returnType,
					Action = action,
					Remarks = remarks,
					Category = category,
					Function = (FunctionDefinition)Delegate.CreateDelegate(typeof(FunctionDefinition), methodInfo),
				};
			}
			catch (Exception)
			{
				// Any failure while reading attributes or binding the delegate drops the method
				// silently rather than aborting construction.
				return null;
			}

			return function;
		}


		/// <summary>
		/// Uses reflection to look in prescribed classes for functions that have been declared with the custom attributes above.
		/// </summary>
		private void InitializeFunctionsThroughReflection()
		{
			// Only these classes are scanned; a new function class stays invisible until it is
			// listed here.
			var functionClasses = new Type[] { 
				typeof(ActionFunctions), 
				typeof(AlertingFunctions), 
				typeof(CollectionFunctions), 
				typeof(MathFunctions), 
				typeof(StringFunctions), 
				typeof(TrigoFunctions), 
				typeof(PersistenceProvidersFunctions),
				typeof(TimerFunctions),
				typeof(SimulationFunctions),
				typeof(MiscFunctions)
			};
			foreach (var functionClass in functionClasses)
			{
				// Every public static method with a matching signature is registered, even one
				// without a Name attribute, which then gets an empty name.
				foreach (MethodInfo methodInfo in functionClass.GetMethods(BindingFlags.Public | BindingFlags.Static))
				{
					var function = GetFunctionFromMethodInfo(methodInfo);
					if (function != null)
					{
						// Add throws on a duplicate name, including across classes, and that
						// aborts the constructor.
						_functions.Add(function.Name, function);
					}
				}
			}
		}

	}
}
