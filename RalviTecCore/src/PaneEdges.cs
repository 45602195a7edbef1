namespace RalviTec.Core;

/// <summary>Which edge of a pane a split should open on, from where the pointer is in it.</summary>
public static class PaneEdges
{
	public static PaneEdge? At(double x, double y, int columns, int rows)
	{
		var distance = new List<(double Depth, PaneEdge Edge)>();
		// x and y are fractions of the pane, 0 to 1; an axis counts only while the grid has a
		// single pane along it.
		if (columns == 1)
			distance.AddRange([(x, PaneEdge.Left), (1 - x, PaneEdge.Right)]);
		if (rows == 1)
			distance.AddRange([(y, PaneEdge.Top), (1 - y, PaneEdge.Bottom)]);

		// The nearest edge wins if it is within a quarter of the pane, so x = 0.1 in one column
		// gives Left.
		return distance.Count > 0 ? distance.Min() is var (depth, edge) && depth < 0.25 ? edge : null : null;
	}
}
