/*
 * Defines the JSON reply to a command as a mutable object whose properties map to fixed
 * lower-camel JSON names through System.Text.Json attributes. Status, radio id, error and error
 * list are left out of the output when null, while id, success and result carry no ignore
 * condition and follow the serializer's default handling.
 */
namespace LORVOLIA.Contracts.Protocol
{
    /// <summary>
    /// A response to a <see cref="CommandMessage"/>.
    /// </summary>
    public class ResponseMessage : Message
    {
        /// <summary>
        /// Starts empty rather than null, so an unset id still serializes as a string value.
        /// </summary>
        private string _id = string.Empty;
        /// <summary>
        /// Defaults to true, so a response reports success unless a caller sets it to false.
        /// </summary>
        private bool _success = true;
        private string? _status;
        private string? _radioId;
        private object? _result;
        private ErrorInfo? _error;
        private ErrorInfo[]? _errors;

        public ResponseMessage() { }

        /// <summary>
        /// Fixed to the shared response constant; there is no setter, so it cannot vary per
        /// instance.
        /// </summary>
        public override string Type => Contracts.Type.Response;

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value; }

        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get => _success; set => _success = value; }

        [System.Text.Json.Serialization.JsonPropertyName("status")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? Status { get => _status; set => _status = value; }

        [System.Text.Json.Serialization.JsonPropertyName("radioId")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? RadioId { get => _radioId; set => _radioId = value; }

        /// <summary>
        /// Typed as object, so the serializer writes whatever runtime value is stored; unlike the
        /// null-skipped members, a null result is not dropped by any attribute here.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("result")]
        public object? Result { get => _result; set => _result = value; }

        [System.Text.Json.Serialization.JsonPropertyName("error")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public ErrorInfo? Error { get => _error; set => _error = value; }

        [System.Text.Json.Serialization.JsonPropertyName("errors")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public ErrorInfo[]? Errors { get => _errors; set => _errors = value; }
    }
}
