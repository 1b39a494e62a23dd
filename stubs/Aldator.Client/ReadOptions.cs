// Stand-in for the Aldator grid client (ReadOptions), which cannot be had here.
namespace Aldator.Client
{
    /// <summary>
    /// Options of a read. The in-process grid has none to set: every read returns the stored value.
    /// </summary>
    public sealed class ReadOptions
    {
    }
}
