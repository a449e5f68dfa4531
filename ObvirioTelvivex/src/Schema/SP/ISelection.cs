namespace Obvirio.Telvivex.Schema.SP
{
	/// <summary>
	/// Marks item schemas whose values are picked from a set (choices, lookups).
	/// </summary>
	interface ISelection
	{
	}

	/// <summary>
	/// Marks the parsed form of a remote field value.
	/// </summary>
	interface IInternalValue
	{
	}
}
