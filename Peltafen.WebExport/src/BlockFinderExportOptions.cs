/*
 * Settings read by BlockFinderExport.RunAsync: which world, dimension and block area to search,
 * the block expression, and where and how the CSV rows are written.
 */
using Peltafen.Common;
using Peltafen.Geometry;

namespace Peltafen.WebExport;

public class BlockFinderExportOptions
{
    public string? LevelPath { get; set; }

    public BlockRect AreaRect { get; set; }

    public string? DimensionId { get; set; }

    public bool IgnoreErrors { get; set; }

    public string? BlockExpression { get; set; }
    public string? Destination { get; set; }
    public bool CsvHeader { get; set; }
    public char CsvSeparator { get; set; }
    public BlockFinderExportCsvField[]? CsvFields { get; set; }
}
