/*
 * Maps the JSON "message" property through System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace MyMailFinder.Services
{
    internal class MessageResponse
    {
        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
