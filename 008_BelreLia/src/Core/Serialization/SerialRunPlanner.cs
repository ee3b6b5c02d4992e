/*
 * Sizes a print run and maps a sheet cell to a flat list of values, clamping inputs instead of
 * throwing.
 */
namespace BelreLia.Core.Serialization;

public static class SerialRunPlanner
{
    public static int CountLabels(int records, int startRecord, int copies, int sheets, int cellsPerSheet)
    {
        var cells = Math.Max(1, cellsPerSheet);
        if (records > 0)
        {
            // With records, the count is (records − start) × copies: 10 records, start 3 and 2
            // copies give 14. Without records, it is sheets × cells.
            var safeStart = Math.Clamp(startRecord, 0, Math.Max(0, records - 1));
            return Math.Max(0, (records - safeStart) * Math.Max(1, copies));
        }

        return Math.Max(1, sheets) * cells;
    }

    public static int FirstLabelIndex(int sheetIndex, int cellsPerSheet, int totalLabels)
    {
        if (totalLabels <= 0)
            return 0;
        var cells = Math.Max(1, cellsPerSheet);
        return Math.Clamp(sheetIndex * cells, 0, totalLabels);
    }

    public static string? ValueFor(IReadOnlyList<string> values, int sheetIndex, int cellsPerSheet, int cellIndex)
    {
        if (values.Count == 0 || cellIndex < 0)
            return null;
        // Sheet 2 at 8 cells starts at 16. A start clamped to Count pushes the index past the end,
        // which yields null.
        var absoluteIndex = FirstLabelIndex(sheetIndex, cellsPerSheet, values.Count) + cellIndex;
        return absoluteIndex < values.Count ? values[absoluteIndex] : null;
    }
}
