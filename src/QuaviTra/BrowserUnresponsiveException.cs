/*
 * A sealed exception type whose only constructor takes a message and hands it to the base
 * Exception.
 */
using System;

namespace QuaviTra;

/// <summary>
/// 浏览器标签页远程调试通道出问题。
/// </summary>
public sealed class BrowserUnresponsiveException : Exception
{
    public BrowserUnresponsiveException(string message) : base(message) { }
}
