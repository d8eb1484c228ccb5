/*
 * Declares five members in the order Block, State, X, Z, Y, so Z has value 3 and Y has value 4.
 */
namespace Peltafen.WebExport
{
    public enum BlockFinderExportCsvField
    {
        Block,
        State,
        X,
        Z,
        Y
    }
}
