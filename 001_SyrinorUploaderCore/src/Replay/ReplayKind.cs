using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Syrinor.Uploader.Core.Replay;

/// <summary>
/// 리플레이(.wowsreplay) 판별 결과.
/// </summary>
public enum ReplayKind { Syrinor, NotSyrinor, Unreadable }
