/*
 * Abstracts one client connection so callers can send text or binary frames.
 */
using System.Text.Json.Nodes;

namespace CalleRel.Agent;

/// <summary>一个客户端连接。</summary>
internal interface IPeer
{
    string Id { get; }
    Task SendTextAsync(string json);
    Task SendBinaryAsync(byte[] frame);
}
