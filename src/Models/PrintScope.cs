/*
 * Two print choices: the current record only, or all records.
 */
namespace TelneVan.Models
{
    public enum PrintScope
    {
        CurrentRecord = 0,
        AllRecords = 1
    }
}
