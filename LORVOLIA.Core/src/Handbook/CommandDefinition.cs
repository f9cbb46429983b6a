using System.Collections.Generic;

namespace LORVOLIA.Core.Handbook
{
    /// <summary>
    /// Represents a complete CI-V command definition including opcode, request template,
    /// response parsing, and optional sub-command expansion.
    /// </summary>
    public class CommandDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string VfoScope { get; set; } = string.Empty;
        public string SignalVfo { get; set; } = string.Empty;
        /// <summary>
        /// Request and Response default to fresh instances, so the Build and Parse calls below
        /// never start from a null property.
        /// </summary>
        public RequestDefinition Request { get; set; } = new();
        public ResponseDefinition Response { get; set; } = new();
        /// <summary>
        /// Sequence of sub-commands for complex composite commands (empty for simple commands).
        /// </summary>
        public List<SequenceStep> Sequence { get; set; } = new();

        /// <summary>
        /// A non-empty Sequence marks a composite command; callers run its steps instead of sending
        /// this definition's own request.
        /// </summary>
        public bool IsSequence => Sequence.Count > 0;

        /// <summary>
        /// Builds a complete CI-V request frame with template interpolation.
        /// </summary>
        public byte[] BuildRequest(string civAddress, params (string name, object value)[] parameters)
            => Request.Build(civAddress, parameters);

        /// <summary>
        /// Builds a complete CI-V request frame with template interpolation and optional encoding override.
        /// </summary>
        /// <param name="isHexEncoding">True if parameters are hex strings (pre-BCD).</param>
        public byte[] BuildRequest(string civAddress, bool isHexEncoding, params (string name, object value)[] parameters)
            => Request.Build(civAddress, isHexEncoding, parameters);

        /// <summary>
        /// Parses a specific field from a CI-V response frame.
        /// </summary>
        public T? ParseResponse<T>(byte[] response, string fieldName)
            => Response.Parse<T>(response, fieldName);
    }
}
