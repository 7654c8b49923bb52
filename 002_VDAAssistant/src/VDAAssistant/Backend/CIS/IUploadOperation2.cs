using System.Collections.Generic;

namespace VDAAssistant.Backend.CIS
{
    /// <summary>
    /// This interface defines CIS Upload Task client's operation.
    /// </summary>
    public interface IUploadOperation2
    {
        Dictionary<string, object> SendAndReceive(string address, string pk, object parameters);

        /// <summary>
        /// Returns 0 when the chunk was accepted. Callers treat any other value as a failed
        /// attempt.
        /// </summary>
        int SendData(string address, string source, long offset, long thisChunkSize, string pk);
    }
}
