using System.IO;
using System.Threading.Tasks;

namespace DalbeNia.Common.Helpers
{
    /// <summary>
    /// Stream reading helpers.
    /// </summary>
    public static class StreamHelper
    {
        /// <summary>Reads the rest of stream as text (encoding from its byte order mark, else UTF-8).</summary>
        public static async Task<string> ReadFullyAsStringAsync(this Stream stream, bool continueOnCapturedContext = false)
        {
            using (var reader = new StreamReader(stream, leaveOpen: true))
                return await reader.ReadToEndAsync().ConfigureAwait(continueOnCapturedContext);
        }
    }
}
