/*
 * A message-only exception type that marks failed CDP operations.
 */
using System.Text.Json;
using System.Net.WebSockets;

namespace QuaviTra
{
    /// <summary>CDP 操作失败（连不上/超时）。Program 按它区分"断开"和"找不到元素"。</summary>
    public sealed class CdpException : System.Exception
    {
        public CdpException(string m) : base(m) { }
    }
}
