/*
 * Immutable record that pairs a file with a message and a success flag.
 */
namespace Syrinor.Uploader.Core.Service;

public sealed record UploadEvent(string File, string Message, bool Success);
