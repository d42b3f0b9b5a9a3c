/*
 * Holds one calendar event read from JSON, mapping snake_case names to properties; a missing or
 * null ends_at stays null, and a missing type stays an empty string.
 */
using System.Text.Json.Serialization;

namespace TelviMex;

public sealed class CalendarEvent
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("starts_at")]
    public long StartsAt { get; set; }

    [JsonPropertyName("ends_at")]
    public long? EndsAt { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("channel")]
    public int Channel { get; set; }

    [JsonPropertyName("empire")]
    public int Empire { get; set; }
}
