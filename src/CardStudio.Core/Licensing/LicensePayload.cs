/*
 * Holds the license fields read from JSON, with each property mapped to its camelCase key by its
 * attribute.
 */
using System.Text.Json.Serialization;

namespace CardStudio.Core.Licensing;

/// <summary>
/// Deserialization fails when expiresAt is missing from the JSON, though an explicit null value is
/// accepted.
/// </summary>
public sealed record LicensePayload(
    [property: JsonPropertyName("licenseId")] string LicenseId,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("issuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expiresAt")] [property: JsonRequired] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("maxSeats")] int MaxSeats);
