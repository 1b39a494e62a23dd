namespace Aldator.Client.QuerySupport
{
	using System;

	/// <summary>
	/// Attribute class to declare field search optimization properties in order to speed up queries
	/// </summary>
	/// <remarks>
	/// You add this attribute to properties of Aldator targeted classes that you
	/// want to optimize for faster query processing.
	/// </remarks>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct,
		Inherited = true, AllowMultiple = false)]
	public sealed class SossIndexAttribute : Attribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public SossIndexAttribute() { }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="hashPriority">Property hash support priority for optimized search</param>
		public SossIndexAttribute(HashIndexPriority hashPriority)
		{
			// Even NotHashable gives a non-null value here, unlike the parameterless constructor,
			// which leaves HashPriority null. Only this constructor and the private setter can
			// assign it, so it cannot change after the attribute is created.
			HashPriority = hashPriority;
		}

		/// <summary>
		/// Set to non-null if some optimization on this property is desired
		/// </summary>
		public HashIndexPriority? HashPriority { get; private set; }
	}
}
