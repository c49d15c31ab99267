using System.Text.Json;

namespace Syrinor.Uploader.Core.Net;

/// <summary>동의 확인 결과.</summary>
public enum ConsentKind { Ok, AuthLost, Unavailable }

/// <summary>업로드 결과 판정.</summary>
public enum UploadVerdict { Accepted, Rejected, AuthLost, NoConsent, RetryLater }
