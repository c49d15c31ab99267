using System.IO.Compression;
using System.Net.Http;
using Syrinor.Uploader.Core.Net;

namespace Syrinor.Uploader.Core.Service;

/// <summary>
/// 업로더 서비스 상태.
/// </summary>
public enum ServiceState { NotLinked, Watching, Paused, NeedsConsent, NeedsRelink, NoFolders }
