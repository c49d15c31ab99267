/*
 * Upload result: a verdict plus optional id, detail and retry delay.
 */
namespace Syrinor.Uploader.Core.Net;

public sealed record UploadOutcome(
    UploadVerdict Verdict,
    int? UploadId = null,
    string? Detail = null,
    TimeSpan? RetryAfter = null);
