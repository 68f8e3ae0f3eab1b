namespace RemoteConnections.Core;

/// <summary>Compares text the way the words read, so "PC 2" comes before "PC 10" and "A" before "a".</summary>
public sealed class NaturalComparer : IComparer<string?>
{
	/// <summary>The shared instance — the comparer has no state, so one is all that is needed.</summary>
	public static readonly NaturalComparer Instance = new();

	public int Compare(string? x, string? y)
	{
		if (ReferenceEquals(x, y))
		{
			return 0;
		}

		if (x is null)
		{
			return -1;
		}

		if (y is null)
		{
			return 1;
		}

		var i = 0;
		var j = 0;
		while (i < x.Length && j < y.Length)
		{
			// Only ASCII digits form numbers, so other scripts' digits compare as text.
			if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
			{
				// A run of digits compares by its value, however many zeros lead it.
				var startX = i;
				var startY = j;
				while (i < x.Length && char.IsAsciiDigit(x[i]))
				{
					i++;
				}

				while (j < y.Length && char.IsAsciiDigit(y[j]))
				{
					j++;
				}

				var numberX = x[startX..i].TrimStart('0');
				var numberY = y[startY..j].TrimStart('0');
				if (numberX.Length != numberY.Length)
				{
					// Leading zeros are trimmed, so the longer run is the larger number: "10"
					// after "9".
					return numberX.Length.CompareTo(numberY.Length);
				}

				var comparedNumbers = string.CompareOrdinal(numberX, numberY);
				if (comparedNumbers != 0)
				{
					return comparedNumbers;
				}
			}
			else
			{
				// A run of anything else is compared without regard to case.
				var startX = i;
				var startY = j;
				while (i < x.Length && !char.IsAsciiDigit(x[i]))
				{
					i++;
				}

				while (j < y.Length && !char.IsAsciiDigit(y[j]))
				{
					j++;
				}

				// Slices are compared in the current culture without case, so results can vary
				// with culture.
				var compared = string.Compare(x[startX..i], y[startY..j], StringComparison.CurrentCultureIgnoreCase);
				if (compared != 0)
				{
					return compared;
				}
			}
		}

		// The shorter remainder sorts first; when everything else is equal, an ordinal compare
		// gives "007" and "7" a fixed order and never returns 0 for different strings.
		var byLength = (x.Length - i).CompareTo(y.Length - j);
		return byLength is 0 ? string.CompareOrdinal(x, y) : byLength;
	}
}
