/*
 * Immutable records carrying session responses, vehicle identity and operator messages. They are
 * sent to or read from the relay as JSON payloads.
 */
using System.Text.Json.Serialization;

namespace MinoNex.Core;

public sealed record CreateSessionResponse(string SessionCode, string TechnicianToken, DateTimeOffset ExpiresAt);

public sealed record SessionStatusResponse(string SessionCode, bool TechnicianConnected, bool CustomerConnected, DateTimeOffset ExpiresAt);

/// <summary>
/// Discovery bytes travel as base64 text.
/// </summary>
public sealed record VehicleInfoDto(string Vin, string VehicleIp, string DiscoveryResponseBase64);

public sealed record OperationalMessageDto(
    string Id,
    string Kind,
    string Sender,
    string Title,
    string Body,
    bool RequiresConfirmation,
    int TimerSeconds,
    string RelatedMessageId,
    DateTimeOffset SentAt);
