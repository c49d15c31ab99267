namespace Syrinor.Uploader.Core.Storage;

/// <summary>
/// 로컬 리플레이 목록의 업로드 상태.
/// </summary>
public enum EntryState { Uploaded, NotSyrinor, Rejected, Pending }
