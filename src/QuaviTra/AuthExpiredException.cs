/*
 * A sealed exception type with only a parameterless constructor, so it carries no custom message
 * or inner exception.
 */
using System;

namespace QuaviTra;

/// <summary>
/// 抖音登录态失效。
/// </summary>
public sealed class AuthExpiredException : Exception
{
    public AuthExpiredException() { }
}
