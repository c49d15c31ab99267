using System.Text.Json;

namespace Syrinor.Uploader.Core.Net;

/// <summary>서버 연결 결과.</summary>
public sealed record LinkResult(bool Success, string Message);
