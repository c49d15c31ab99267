/*
 * Result of a consent query; the flags stay false unless given explicitly.
 */
namespace Syrinor.Uploader.Core.Net;

/// <summary>查询同意状态的结局。Unavailable 必须是三态之一——调用方按旁路保守处理，绝不能从它推算 AuthLost。</summary>
public enum ConsentKind { Ok, AuthLost, Unavailable }
public sealed record ConsentCheck(ConsentKind Kind, bool C1 = false, bool C2 = false, bool C3 = false);
