namespace Aldator.Client.QuerySupport
{
	/// <summary>
	/// Specifies hash indexing support for a property
	/// </summary>
	public enum HashIndexPriority
	{
	  /// <summary>
	  /// Property should not be hashed
	  /// </summary>
	  NotHashable = 0,

	  /// <summary>
	  /// Property should be hashed
	  /// </summary>
	  Hashable = 1,

	  /// <summary>
	  /// Property should be hashed with high priority
	  /// </summary>
	  HighPriorityHashable = 5
	} ;
}
