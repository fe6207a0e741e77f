/*
 * Enumerates connection lifecycle and data events as fixed numeric codes.
 */
namespace CalleRel.Agent;

/// <summary>事件播报类型。数值为协议 v1 的一部分。</summary>
internal enum CoreEventKind
{
    Opened = 0,
    Accepted = 1,
    Closed = 2,
    Failed = 3,
    Received = 4
}
