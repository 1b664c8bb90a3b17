/*
 * Holds the outcome of one print run: success and failure counts plus two lists, both created
 * empty.
 */
namespace BatchPrintCN;

public sealed class PrintRunResult
{
    public int Ok, Fail;
    public List<PrintJob> Remaining = new();
    public List<PrintRecord> Records = new();
}
