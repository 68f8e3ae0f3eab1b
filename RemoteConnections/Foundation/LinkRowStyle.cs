/*
 * Two named styles for a link row, with values 0 and 1.
 */
namespace RemoteConnections.Foundation;

public enum LinkRowStyle
{
	RowIsLink = 0,
	LabelAndLink = 1,
}
