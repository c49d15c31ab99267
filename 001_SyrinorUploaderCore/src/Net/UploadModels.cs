using System.Text.Json;

namespace Syrinor.Uploader.Core.Net;

/// <summary>업로드 결과 판정.</summary>
public enum UploadVerdict { Accepted, Rejected, AuthLost, NoConsent, RetryLater }
