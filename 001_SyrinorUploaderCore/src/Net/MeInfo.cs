namespace Syrinor.Uploader.Core.Net;

/// <summary>身份与授权情况：显示名与 c1/c2/c3 三个同意位。</summary>
public sealed record MeInfo(string DisplayName, bool C1, bool C2, bool C3);
