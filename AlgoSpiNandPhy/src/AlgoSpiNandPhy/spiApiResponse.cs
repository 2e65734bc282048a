using System.Linq;

namespace AlgoSpiNandPhy
{
    /// <summary>
    /// Response from API call
    /// </summary>
    public class spiApiResponse
    {
        /// <summary>
        /// true on failure
        /// </summary>
        public bool Fail { get; set; }

        /// <summary>
        /// ResponseValue
        /// </summary>
        public uint ResponseValue { get; set; }

        /// <summary>
        /// Free-text detail. Nothing here assigns it, so it may be null.
        /// </summary>
        public string ResponseString { get; set; }
    }
}
