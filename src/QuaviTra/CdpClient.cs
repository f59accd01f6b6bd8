/*
 * Talks to a Chrome DevTools endpoint over one WebSocket and pairs each reply with its request by
 * a numeric id. ConnectAsync opens the socket and starts ReceiveLoop, which gathers each
 * frame-split message and passes it to Handle. Handle completes whichever waiting task in _pending
 * has the matching id. SendAsync registers that entry before it sends and removes it itself on
 * timeout; EvalAsync, PingAsync and MoveWindowAsync build on it. The two static helpers query the
 * loopback HTTP /json endpoints directly, and if the receive loop fails, FailAll faults the
 * requests still waiting.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace QuaviTra;

/// <summary>
/// 极简 Chrome DevTools Protocol 客户端（仿 CDP4J/oshi-cdp 思路：不启浏览器进程，
/// 直接连 Chrome 的 --remote-debugging-port 暴露的 WebSocket）。
/// 通过 Runtime.evaluate 跑 JS 拿 EasyClick / 抖音 API 的返回值，并以轮询代替推送/定时器触发。
/// </summary>
public sealed class CdpClient : IAsyncDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Maps a request id to the task its caller awaits; an entry leaves on reply, on timeout in
    /// SendAsync, or in FailAll.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Last id handed out; Interlocked.Increment gives concurrent callers distinct ids starting at
    /// 1.
    /// </summary>
    private int _n;
    private Task? _recv;

    public async Task ConnectAsync(string wsUrl)
    {
        // 每 15 秒发一次 WebSocket ping 保活。
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        await _ws.ConnectAsync(new Uri(wsUrl), _cts.Token);
        // Runs on the thread pool and is not awaited here; it ends on a close frame, on
        // cancellation or on an error.
        _recv = Task.Run(ReceiveLoop);
    }

    private async Task ReceiveLoop()
    {
        // One 1 MiB buffer is reused; a longer message takes several ReceiveAsync calls and is
        // gathered in ms until EndOfMessage.
        var buf = new byte[1024 * 1024];
        // Any failure, including the cancellation DisposeAsync triggers, reaches FailAll.
        try
        {
            while (!_cts.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult res;
                do
                {
                    res = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token);
                    // A close frame ends the loop without FailAll, so requests still waiting
                    // finish through their own timeouts in SendAsync.
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buf, 0, res.Count);
                } while (!res.EndOfMessage);

                // Decoding only the whole message keeps a multi-byte UTF-8 character split across
                // frames intact.
                Handle(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
        catch (Exception ex) { FailAll(ex); }
    }

    private void Handle(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Only a message with an integer id whose entry is still pending completes a task, so
            // a reply arriving after its timeout finds no entry and is dropped. Clone is needed
            // because doc is disposed when Handle returns.
            if (root.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var id)
                && _pending.TryRemove(id, out var tcs))
                tcs.TrySetResult(root.Clone());
            // 事件消息（没有 id）当前不需要，忽略
        }
        catch { /* 忽略非 JSON / 解析错误 */ }
    }

    private void FailAll(Exception ex)
    {
        // TrySetException leaves tasks that already completed untouched.
        foreach (var kv in _pending)
            kv.Value.TrySetException(new CdpException($"CDP 连接中断: {ex.Message}"));
        _pending.Clear();
    }

    /// <summary>发送一条 CDP 命令并等待结果。</summary>
    public async Task<JsonElement> SendAsync(string method, object? parameters = null, int timeoutSec = 30)
    {
        // 连接若已死，绝不能硬等 30 秒 —— 立刻失败，让调用方在下一轮循环顶端走 ConnectAsync 重建连接。
        if (_ws.State != WebSocketState.Open)
            throw new CdpException($"{method} 发不出去：CDP 连接已 {_ws.State}");

        int id = Interlocked.Increment(ref _n);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the send so that even a very fast reply finds its entry in Handle.
        _pending[id] = tcs;

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        // linked fires on this call's timeout or on client shutdown, and bounds the send and the
        // wait for the reply together; with timeoutSec 30 both share one 30-second budget.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, timeout.Token);

        var payload = JsonSerializer.Serialize(new { id, method, @params = parameters });
        var bytes = Encoding.UTF8.GetBytes(payload);
        // 发送本身也加超时，用与接收一致的做法(Task.WhenAny 配 Delay)。
        try
        {
            var send = _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, linked.Token);
            // The Delay task completes as canceled once linked fires, so WhenAny returns it
            // instead of send.
            if (await Task.WhenAny(send, Task.Delay(Timeout.Infinite, linked.Token)) != send)
            { _pending.TryRemove(id, out _); throw new CdpException($"{method} 发送超时"); }
            // Surfaces any send error; a cancellation lands in the catch below.
            await send;
        }
        catch (OperationCanceledException)
        { _pending.TryRemove(id, out _); throw new CdpException($"{method} 发送超时"); }

        // 超时用 Task.Delay 实现，避免 Task.Run 线程池线程在没超时时被卡住 30 秒不释放(导致截屏/采集卡死)
        if (await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, linked.Token)) != tcs.Task)
        {
            // With the entry gone, a late reply is ignored by Handle.
            _pending.TryRemove(id, out _);
            throw new CdpException($"{method} 超时");
        }
        var resp = await tcs.Task;

        // A CDP error object becomes an exception carrying its raw JSON.
        if (resp.TryGetProperty("error", out var err))
            throw new CdpException($"{method} 失败: {err}");
        // A reply without result yields default(JsonElement), whose ValueKind is Undefined.
        return resp.TryGetProperty("result", out var res) ? res.Clone() : default;
    }

    /// <summary>
    /// 执行一段 JS（可 await），返回其 JSON 字符串化后的结果；抛异常表示 JS 报错。
    /// </summary>
    public async Task<string?> EvalAsync(string expression, int timeoutSec = 30)
    {
        // awaitPromise waits for a returned Promise to settle; returnByValue makes Chrome send the
        // value itself as JSON rather than an object reference.
        var resp = await SendAsync("Runtime.evaluate", new
        {
            expression,
            awaitPromise = true,
            returnByValue = true,
            userGesture = true
        }, timeoutSec);

        if (resp.TryGetProperty("exceptionDetails", out var ex))
            throw new CdpException($"JS 异常: {ex}");

        // Strings come back unquoted, JSON null as null, anything else as raw JSON text; for
        // example 1+1 gives "2" and ({a:1}) gives {"a":1}.
        if (resp.TryGetProperty("result", out var r) && r.TryGetProperty("value", out var v))
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Null => null,
                _ => v.GetRawText()
            };
        // A result without a value property also returns null.
        return null;
    }

    /// <summary>轻探活：页面还能不能响应 eval。</summary>
    public async Task<bool> PingAsync(int timeoutSec = 3)
    {
        // The number 1 comes back as the raw text "1", so only a normal reply passes; any
        // exception or timeout counts as not alive.
        try { return await EvalAsync("1", timeoutSec) == "1"; }
        catch { return false; }
    }

    /// <summary>
    /// 让 Chrome 整体退出：经 /json/version 取浏览器级 WebSocket 地址，连上后发 Browser.close。
    /// </summary>
    public static async Task<bool> CloseBrowserAsync(int port, int timeoutMs = 2500)
    {
        try
        {
            string wsUrl;
            // The proxy is turned off so the loopback request goes straight to Chrome.
            using (var http = new HttpClient(new HttpClientHandler { Proxy = null, UseProxy = false })
                { Timeout = TimeSpan.FromSeconds(3) })
            {
                using var doc = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/version"));
                wsUrl = doc.RootElement.TryGetProperty("webSocketDebuggerUrl", out var e) ? e.GetString() ?? "" : "";
            }
            // A missing or empty address leaves no browser target to close.
            if (wsUrl.Length == 0) return false;

            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMs));
            await ws.ConnectAsync(new Uri(wsUrl), cts.Token);
            // Sent once with no wait for a reply, so true means only that the send finished within
            // timeoutMs.
            var bytes = Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"Browser.close\"}");
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// 取要连接的目标(页签)。注意不能按 webSocketDebuggerUrl 存不存在过滤 ——
    /// Chrome 147 起启用 targetfilter(DEPS 491399),页签只有连上去才会填进 json/list,
    /// 未连接前该字段为空,过滤掉会导致永远取不到(现场两次故障皆因此)。
    /// </summary>
    public static async Task<string> PickTargetWsAsync(int port, bool preferDouyin)
    {
        using var http = new HttpClient(new HttpClientHandler { Proxy = null, UseProxy = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        using var doc = JsonDocument.Parse(await http.GetStringAsync("/json/list"));
        string? fallback = null;
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Only targets of type page are considered.
            if (el.GetProperty("type").GetString() != "page") continue;
            // When the field is null, the address is built from the target id in the
            // /devtools/page/{id} form.
            var ws = el.GetProperty("webSocketDebuggerUrl").GetString()
                     ?? $"ws://127.0.0.1:{port}/devtools/page/{el.GetProperty("id").GetString()}";
            var url = el.GetProperty("url").GetString() ?? "";
            // When preferred, the first page whose URL contains the substring wins at once;
            // otherwise the first page seen becomes the fallback.
            if (preferDouyin && url.Contains("douyin")) return ws;
            fallback ??= ws;
        }
        return fallback ?? throw new CdpException("Chrome 没有可用的标签页");
    }

    /// <summary>把浏览器窗口移出屏幕外并调整大小（多开排布用）。</summary>
    public async Task MoveWindowAsync(int left, int top, int width = 1280, int height = 920)
    {
        // Without params, this describes the target this socket is attached to.
        var info = await SendAsync("Target.getTargetInfo", null, 5);
        var targetId = "";
        if (info.TryGetProperty("targetInfo", out var ti) && ti.TryGetProperty("targetId", out var ft)) targetId = ft.GetString() ?? "";

        var win = await SendAsync("Browser.getWindowForTarget", new { targetId }, 5);
        // windowId stays 0 if the reply has no windowId.
        var windowId = win.TryGetProperty("windowId", out var wi) ? wi.GetInt32() : 0;

        // Chrome 要求先 normal(否则最大化窗口无法复位),再设置目标位置
        try { await SendAsync("Browser.setWindowBounds", new { windowId, bounds = new { windowState = "normal" } }, 5); } catch { }
        await SendAsync("Browser.setWindowBounds", new { windowId, bounds = new { left, top, width, height } }, 5);
        // 把当前页提到最上层:多开时新窗口只是放到一边,下层窗口仍会挡住它。
        // 只影响本进程的各 Chrome 之间;真人在别的应用里办公时 Chrome 从不抢前(Windows 焦点窃取保护)
        try { await SendAsync("Page.bringToFront", null, 5); } catch { }
    }

    /// <summary>
    /// CloseAsync gets CancellationToken.None because _cts is cancelled first and would otherwise
    /// abort the close handshake.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // 先唤醒 ReceiveAsync，再尝试正常关闭连接。
        try { _cts.Cancel(); } catch { }
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch { }
        _ws.Dispose();
        _cts.Dispose();
    }
}
