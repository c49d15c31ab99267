using System.Text.Json.Serialization;

namespace Syrinor.Uploader.Core.Net;

/// <summary>
/// Device authorization response.
/// </summary>
public sealed record DeviceCode(
	[property: JsonPropertyName("device_code")] string DeviceCodeValue,
	[property: JsonPropertyName("user_code")] string UserCode,
	[property: JsonPropertyName("verification_uri")] string VerificationUri,
	[property: JsonPropertyName("verification_uri_complete")] string VerificationUriComplete,
	[property: JsonPropertyName("expires_in")] int ExpiresIn,
	[property: JsonPropertyName("interval")] int Interval);
