// Stand-in for the Aldator grid client (ServerResult), which cannot be had here.
namespace Aldator.Client
{
    /// <summary>
    /// What the grid did with a request.
    /// </summary>
    public enum ServerResult
    {
        /// <summary>
        /// The object was read.
        /// </summary>
        Retrieved,

        /// <summary>
        /// No object is stored under the key.
        /// </summary>
        ObjectNotFound
    }
}
