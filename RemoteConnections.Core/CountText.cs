namespace RemoteConnections.Core;

/// <summary>
/// A count shown in text, with "one" used for exactly one and "many" for every other count.
/// </summary>
public static class CountText
{
	/// <summary>A count followed by the right one of two labels.</summary>
	/// <param name="count">How many there are.</param>
	/// <param name="one">The label for exactly one, like <c>"1 connection"</c>.</param>
	/// <param name="many">The label for any other count, with "{0}" where the count goes.</param>
	/// <param name="provider">Whatever formats the label's placeholder, the current culture by default.</param>
	public static string Format(int count, string one, string many, IFormatProvider? provider = null)
	{
		// Any count other than one, zero and negatives included, uses the "many" format.
		return count == 1 ? one : string.Format(provider ?? System.Globalization.CultureInfo.CurrentCulture, many, count);
	}
}
