namespace Bretaheim.Data;

using System;
using System.Collections.Generic;

/// <summary>
/// The inventory's rows: Britannia gets more than the vanilla game, and a save never loses a
/// row that holds an item.
/// </summary>
public static class InventorySize
{
    /// <summary>Slots per row.</summary>
    public const int Columns = 8;

    /// <summary>Rows on Britannia.</summary>
    public const int Rows = 14;

    /// <summary>Rows of the vanilla inventory.</summary>
    public const int VanillaRows = 4;

    /// <summary>How many rows the inventory screen shows at once.</summary>
    public const int Visible = 6;

    /// <summary>Rows for a save: Britannia widens to <see cref="Rows"/>, and every occupied row
    /// is kept. Never fewer than one.</summary>
    public static int RowsFor(bool britannia, int vanillaRows, IEnumerable<int> occupiedRows)
    {
        // A count of zero or less from the save is raised to one.
        int rows = Math.Max(1, vanillaRows);
        if (britannia)
        {
            rows = Math.Max(rows, Rows);
        }

        if (occupiedRows is not null)
        {
            foreach (int row in occupiedRows)
            {
                // Row indices count from zero, so an item in row 15 needs 16 rows, even past Rows.
                rows = Math.Max(rows, row + 1);
            }
        }

        return rows;
    }

    /// <summary>Visible rows for the grid: at least the vanilla page or <see cref="Visible"/>,
    /// never more than there are rows.</summary>
    public static int VisibleFor(int rows, int vanillaRows) =>
        Math.Min(rows, Math.Max(Math.Max(1, vanillaRows), Visible));
}
