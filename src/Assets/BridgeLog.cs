/*
 * Prefixes each message with a tag and local time to milliseconds, then writes it to Unity's
 * console.
 */
using System;
using UnityEngine;

/// <summary>
/// 日志开关：调用处定义了 BRIDGE_LOG 才会写日志。
/// </summary>
public static class BridgeLog
{
    [System.Diagnostics.Conditional("BRIDGE_LOG")]
    public static void Write(string text)
    {
        Debug.Log($"[Bridge] {DateTime.Now:HH:mm:ss.fff} {text}");
    }
}
