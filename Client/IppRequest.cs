/*
 * Describes one IPP client request as a body holding credentials, file path, names and inline
 * data, four of which carry explicit snake_case JSON names, paired with the operation to run.
 */
using System.Text.Json.Serialization;

namespace Client
{
    public class IppRequestBody
    {
        public string Username { get; set; }
        public string Password { get; set; }

        [JsonPropertyName("file_path")]
        public string FilePath { get; set; }

        [JsonPropertyName("document_name")]
        public string DocumentName { get; set; } = "Untitled Document";

        [JsonPropertyName("data")]
        public string Data { get; set; } = string.Empty;

        [JsonPropertyName("job_name")]
        public string JobName { get; set; } = "Untitled Job";
    }

    public class IppRequest
    {
        public IppRequestBody RequestBody { get; set; }
        /// <summary>
        /// A request whose method is never set asks for printer attributes.
        /// </summary>
        public IppRequestMethod IppMethod { get; set; } = IppRequestMethod.GET_PRINTER_ATTRIBUTES;
    }
}
