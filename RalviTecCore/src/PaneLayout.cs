/*
 * Tracks which item each pane of a row-major grid shows, a null slot being an empty pane, and
 * which slot has focus. Show, Place, Split, SetCount and Remove rewrite the slots and Active;
 * Split, SetCount and Remove fill freed panes from the caller's ordered list of all items.
 */
namespace RalviTec.Core;

public sealed class PaneLayout<T> where T : class
{
	private T[] slots = [null!];

	public IReadOnlyList<T> Slots => slots;
	public int Active { get; private set; }
	public T ActiveItem => slots[Active];

	public void Show(T item)
	{
		// Reuses the item's own pane if it is shown, else the first empty pane, else replaces what
		// the focused pane shows.
		var index = Array.IndexOf(slots, item);
		if (index < 0)
			index = Array.IndexOf(slots, null);
		if (index < 0)
			index = Active;

		slots[index] = item;
		Active = index;
	}

	public T? Cycle(int step)
	{
		for (var offset = 1; offset < slots.Length; offset++)
		{
			// Adding slots.Length * offset keeps the index non-negative when step is -1: with 3
			// slots and Active 0, offset 1 gives (0 - 1 + 3) % 3 = 2.
			var candidate = slots[(Active + offset * step + slots.Length * offset) % slots.Length];
			if (candidate is not null)
				return candidate;
		}

		return null;
	}

	public T? Neighbour(int right, int down, int columns)
	{
		var column = Active % columns + right;
		var row = Active / columns + down;

		return column >= 0 && column < columns && row >= 0 && row * columns + column < slots.Length
			? slots[row * columns + column]
			: null;
	}
	public void Place(T item, int index)
	{
		// Swaps, so whatever sat at index moves to the item's old slot.
		var from = Array.IndexOf(slots, item);
		if (from >= 0)
			slots[from] = slots[index];

		slots[index] = item;
		Active = index;
	}

	public void Restore(IReadOnlyList<T> slots, int active)
	{
		if (slots.Count == this.slots.Length)
			(this.slots, Active) = (slots.ToArray(), active);
	}

	/// <summary>Splits the target pane in two at the edge and moves the item into the new half.</summary>
	public (int Columns, int Rows) Split(T item, int target, int columns, int rows, PaneEdge edge,
		IReadOnlyList<T> all)
	{
		var right = edge is PaneEdge.Left or PaneEdge.Right;    // a column where they stand, a row where they lie
		var side = edge is PaneEdge.Left or PaneEdge.Top ? 1 : 0;
		var newColumns = right ? 2 : columns;
		var newRows = right ? rows : 2;

		var grid = new T[newColumns * newRows];
		// Example: 1 column, 2 rows holding A,B, and X dropped on slot 0 at the Right edge gives
		// side 0, so the grid becomes A,_,B,_ and X lands in slot 1.
		int Keep(int old, int half) => right ? old / columns * newColumns + half : half * newColumns + old % columns;
		for (var index = 0; index < slots.Length; index++)
			grid[Keep(index, side)] = slots[index] == item ? null! : slots[index];	// moved to the other pane: no doubles

		Active = Keep(target, 1 - side);
		grid[Active] = item;
		var free = Keep(target, side);
		grid[free] ??= all.FirstOrDefault(i => !grid.Contains(i))!;

		slots = grid;

		return (newColumns, newRows);
	}

	public void SetCount(int count, IReadOnlyList<T> all)
	{
		var focused = ActiveItem;
		var shown = slots.OfType<T>().Concat(all).Distinct().Take(count).ToList();
		if (focused is not null && !shown.Contains(focused))
			shown[^1] = focused;
		slots = new T[count];
		shown.CopyTo(slots);
		Active = focused is null ? 0 : Array.IndexOf(slots, focused);
	}

	/// <summary>Closes its pane and fills the spot with the hidden member nearest to it in order.</summary>
	public void Remove(T item, IReadOnlyList<T> all)
	{
		var index = Array.IndexOf(slots, item);
		if (index < 0)
			return;

		var order = all.ToList();
		var position = order.IndexOf(item);
		// MinBy keeps the first of equal distances, so the earlier hidden item wins a tie; with
		// nothing hidden, the slot becomes null.
		slots[index] = order.Where(i => !slots.Contains(i)).MinBy(i => Math.Abs(order.IndexOf(i) - position))!;

		if (ActiveItem is null)
			Active = Math.Max(0, Array.FindIndex(slots, s => s is not null));
	}
}
