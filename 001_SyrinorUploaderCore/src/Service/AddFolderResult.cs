using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Core.Service;

/// <summary>
/// 폴더 추가 결과.
/// </summary>
public enum AddFolderResult { Added, AlreadyWatched, NoReplaysFound }
