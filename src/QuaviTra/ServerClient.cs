using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaviTra
{
    /// <summary>
    /// 与控制端通信。自带 X-Client-Token 认证头。
    /// </summary>
    public sealed class ServerClient : IDisposable
    {
        private readonly HttpClient _http;

        // 会话里最近一次连上的 IP：DNS 整个挂掉时还能直连它
        private static volatile IPAddress? _lastGoodIp;

        public ServerClient(string baseUrl)
        {
#if !NETFRAMEWORK
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                // ConnectTimeout 限制整个 ConnectCallback（解析 + 建连）
                ConnectTimeout = TimeSpan.FromSeconds(9),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
#pragma warning disable CA2000 // Socket 交给 NetworkStream 管理
                ConnectCallback = ConnectAnyAsync,
#pragma warning restore CA2000
            };
#else
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false };
#endif
            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(30)
            };
            // ToString(3) sends major.minor.build, e.g. 1.4.2. It throws if the version has fewer
            // than three parts.
            _http.DefaultRequestHeaders.Add("User-Agent", "QuaviTra/" + AppConfig.ClientVersion.ToString(3));
        }

#if !NETFRAMEWORK
        // 自己解析并建连：解析限时 DnsBudget，所有地址的 TCP 建连共享 TcpBudget；
        // 解析不出地址时退回上次连通的 IP。
        private static readonly TimeSpan DnsBudget = TimeSpan.FromSeconds(3);

        private static readonly TimeSpan TcpBudget = TimeSpan.FromSeconds(4);

#nullable disable warnings

        /// <summary>
        /// Connects to every resolved address in parallel and returns a stream over the first
        /// socket that connects. It throws HttpRequestException with the collected reasons when
        /// none connects.
        /// </summary>
        private async static ValueTask<System.IO.Stream> ConnectAnyAsync(
            SocketsHttpConnectionContext ctx, CancellationToken ct)
        {
            string host = ctx.DnsEndPoint.Host;
            int port = ctx.DnsEndPoint.Port;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var notes = new List<string>(6);
            bool noteworthy = false;

            // 1) 解析。已经是 IP 字面量就不用解析。
            IPAddress[] addrs;
            if (IPAddress.TryParse(host, out IPAddress directIp))
            {
                addrs = new[] { directIp };
            }
            else
            {
                try
                {
                    using var dnsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    dnsCts.CancelAfter(DnsBudget);
                    addrs = await Dns.GetHostAddressesAsync(host, dnsCts.Token).ConfigureAwait(false);

                    long dnsMs = sw.ElapsedMilliseconds;
                    // A lookup only counts as slow at 800 ms or more. Anything noted here means a
                    // success is logged even when the whole connect takes under the 1500 ms slow
                    // threshold.
                    if (dnsMs >= 800)
                    {
                        notes.Add($"解析慢 {dnsMs}ms→{addrs.Length} 个地址");
                        noteworthy = true;
                    }
                    if (addrs.Length == 0)
                    {
                        notes.Add("解析无结果");
                        noteworthy = true;
                    }
                }
                catch (Exception ex)
                {
                    notes.Add($"解析失败 {sw.ElapsedMilliseconds}ms（{Brief(ex)}）");
                    noteworthy = true;
                    // A failed or timed-out lookup is treated like an empty result, so the code
                    // below can fall back to _lastGoodIp.
                    addrs = Array.Empty<IPAddress>();
                }
            }

            // 2) 解析没有结果 → 退回上一轮成功的 IP。
            if (addrs.Length == 0)
            {
                var fallback = _lastGoodIp;
                if (fallback == null)
                {
                    string reason = string.Join("；", notes) + "，且没有可用的备用 IP";
                    Logger.Warn($"连服务器失败：{host} 共 {sw.ElapsedMilliseconds}ms，{reason}");
                    throw new HttpRequestException($"连不上服务器（{host}）：{reason}");
                }
                addrs = new[] { fallback };
                notes.Add($"→ 跳过解析，直连上次成功的 {fallback}");
            }

            // 上次连通的 IP 若在结果里，排到最前
            var last = _lastGoodIp;
            // All addresses are dialed at once. The sort only makes the last working IP the first
            // attempt started and the first task in the list given to WhenAny. A single address
            // needs no sort.
            if (last != null && addrs.Length > 1)
                addrs = addrs.OrderBy(a => a.Equals(last) ? 0 : 1).ToArray();

            // 3) 所有地址同时建连，谁先建成用谁；失败的记下原因，接着等其余的。
            using var tcpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tcpCts.CancelAfter(TcpBudget);
            var pending = addrs.Select(a => (ip: a, task: ConnectOneAsync(a, port, tcpCts.Token))).ToList();
            while (pending.Count > 0)
            {
                var running = pending.Select(p => p.task).ToArray();
                Task<Socket> winner = await Task.WhenAny(running).ConfigureAwait(false);
                // running is built from pending in the same order on every pass, so this index
                // also points at the matching address in pending.
                int idx = Array.IndexOf(running, winner);
                var item = pending[idx];
                pending.RemoveAt(idx);

                try
                {
                    // Awaiting the completed task rethrows its connect failure. The catch below
                    // records why that address failed and the loop keeps waiting on the rest,
                    // until all addresses fail or the shared TcpBudget cancels them.
                    Socket sock = await winner.ConfigureAwait(false);
                    var ip = (sock.RemoteEndPoint as IPEndPoint)?.Address;
                    // The field is static and volatile. Every ServerClient and every concurrent
                    // connect shares one last-good IP, and the latest success always overwrites
                    // it.
                    _lastGoodIp = ip;
                    // Stop every other attempt still running once one socket is connected. Those
                    // attempts then fail with cancellation, and ConnectOneAsync disposes their
                    // sockets, so only the returned socket stays open.
                    tcpCts.Cancel();
                    // Nothing else waits on the losing tasks. This continuation collects them so
                    // their cancellation or socket exceptions are observed and do not surface as
                    // unobserved task exceptions.
                    _ = Task.WhenAll(pending.Select(p => p.task))
                        .ContinueWith(_ => { }, TaskScheduler.Default);
                    long connMs = sw.ElapsedMilliseconds;
                    // Total time includes DNS. For example, 900 ms of lookup plus 700 ms of TCP is
                    // 1600 ms, which is logged as slow.
                    if (connMs >= 1500)
                    {
                        Logger.Warn($"连服务器慢：{host} 共 {connMs}ms，{ip} 建连成功" + (notes.Count > 0 ? $"（{string.Join("；", notes)}）" : ""));
                    }
                    else if (noteworthy)
                    {
                        Logger.Warn($"连服务器绕行成功：{host} 共 {connMs}ms，{ip} 建连成功（{string.Join("；", notes)}）");
                    }
                    // NetworkStream 拥有 Socket，随连接一起释放
                    return new NetworkStream(sock, ownsSocket: true);
                }
                catch (Exception ex)
                {
                    notes.Add($"{item.ip} 不通（{Brief(ex)}）");
                    noteworthy = true;
                }
            }

            string detail = string.Join("；", notes);
            Logger.Warn($"连服务器失败：{host} 共 {sw.ElapsedMilliseconds}ms，全部 {addrs.Length} 个地址：{detail}");
            throw new HttpRequestException($"连不上服务器（{host}）：{detail}");
        }

        /// <summary>
        /// Some of these texts match the English phrases that Friendly searches for ("actively
        /// refused", "No such host"). They end up in the HttpRequestException message, so changing
        /// them changes the advice the user sees.
        /// </summary>
        private static string Brief(Exception ex) => ex switch
        {
            OperationCanceledException => "超时",
            SocketException se => se.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "actively refused",
                SocketError.TimedOut => "超时",
                SocketError.HostNotFound => "No such host",
                var c => c.ToString()
            },
            HttpRequestException hre => hre.Message,
            _ => ex.Message
        };

        /// <summary>
        /// The socket is disposed on any failure, cancellation included. Only a connected socket
        /// ever leaves this method, and ownership passes to the caller.
        /// </summary>
        private static async Task<Socket> ConnectOneAsync(IPAddress addr, int port, CancellationToken ct)
        {
            var sock = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await sock.ConnectAsync(new IPEndPoint(addr, port), ct).ConfigureAwait(false);
                // ConnectAsync can finish just as the budget expires. Throwing here routes a late
                // socket through the catch, where it is disposed, rather than returning it after
                // another address has already won.
                ct.ThrowIfCancellationRequested();
                return sock;
            }
            catch
            {
                sock.Dispose();
                throw;
            }
        }
#nullable restore warnings
#endif

        private HttpRequestMessage NewReq(HttpMethod m, string path, string? body, string? token)
        {
            // A leading slash would make the path resolve from the host root and drop the base
            // path, so it is stripped.
            var req = new HttpRequestMessage(m, path.TrimStart('/'));
            if (body != null)
                req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(token))
                req.Headers.Add("X-Client-Token", token);
            return req;
        }

        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, int timeoutSec)
        {
            // Without a per-call limit, only the 30-second HttpClient.Timeout applies.
            if (timeoutSec <= 0) return await _http.SendAsync(req);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
            return await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token);
        }

        /// <summary>自助注册。</summary>
        public async Task<(bool ok, string token, string user, string msg)> RegisterAsync(string code, string role)
        {
            string body = JsonSerializer.Serialize(new
            {
                code,
                machine = System.Environment.MachineName,
                role,
                version = AppConfig.ClientVersion.ToString(3)
            });
            using var resp = await _http.SendAsync(NewReq(HttpMethod.Post, "api/client/register", body, null));
            string text = await resp.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(text);
                var r = doc.RootElement;
                // Only a boolean "ok" of true counts as success. Otherwise the server's "msg" is
                // used, or the raw body when that is absent.
                if (!(r.TryGetProperty("ok", out var okEl) && okEl.GetBoolean()))
                    return (false, "", "", r.TryGetProperty("msg", out var m) ? m.GetString() ?? text : text);
                return (true, r.GetProperty("token").GetString() ?? "", r.GetProperty("user").GetString() ?? "", "");
            }
            catch { return (false, "", "", "响应解析失败: " + text); }
        }

        /// <summary>主播账号登录。</summary>
        public async Task<LoginResult> LoginAsync(string user, string pwd, string role)
        {
            string body = JsonSerializer.Serialize(new
            {
                user,
                password = pwd,
                role,
                machine = System.Environment.MachineName,
                version = AppConfig.ClientVersion.ToString(3)
            });
            using var resp = await _http.SendAsync(NewReq(HttpMethod.Post, "api/client/login", body, null));
            string text = await resp.Content.ReadAsStringAsync();
            return ParseAccountResult(text);
        }

        /// <summary>开着工具时现核一次账号：账号被禁、到期、被重置就直接退出。</summary>
        public async Task<LoginResult> CheckAsync(string user, string pwd)
        {
            string body = JsonSerializer.Serialize(new
            {
                user,
                password = pwd,
                machine = System.Environment.MachineName,
                version = AppConfig.ClientVersion.ToString(3)
            });
            using var resp = await _http.SendAsync(NewReq(HttpMethod.Post, "api/client/check", body, null));
            string text = await resp.Content.ReadAsStringAsync();
            return ParseAccountResult(text);
        }

        private static LoginResult ParseAccountResult(string text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                var r = doc.RootElement;
                // Non-string values fall back to their raw JSON text, so a number 5 becomes "5". A
                // missing property becomes "".
                string S(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : (r.TryGetProperty(n, out var e2) ? e2.ToString() : "");
                // Missing, non-numeric or out-of-range values all become 0.
                int I(string n) => r.TryGetProperty(n, out var e) && e.TryGetInt32(out int v) ? v : 0;
                // A missing "ok", or "ok": false, counts as failure. A non-boolean "ok" throws and
                // lands in the catch below.
                if (!(r.TryGetProperty("ok", out var okEl) && okEl.GetBoolean()))
                    return new LoginResult(false, "", "", "", 0, 0, S("expireAt"),
                        S("msg") is { Length: > 0 } m ? m : "登录失败",
                        r.TryGetProperty("expired", out var x) && x.ValueKind == JsonValueKind.True);
                return new LoginResult(true, S("token"), S("user"), S("userName"),
                    I("channels"), I("maxChannels"), S("expireAt"), "", false);
            }
            catch { return new LoginResult(false, "", "", "", 0, 0, "", "服务器返回异常：" + text, false); }
        }

        /// <summary>
        /// Failures are only logged, so logging out never throws to the caller.
        /// </summary>
        public async Task LogoutAsync(string token)
        {
            try
            {
                using var resp = await _http.SendAsync(NewReq(HttpMethod.Post, "api/client/logout", "{}", token));
                await resp.Content.ReadAsStringAsync();
            }
            catch (Exception ex) { Logger.Warn("退出登录请求失败: " + ex.Message); }
        }

        /// <summary>上报弹幕。返回服务端实际接收条数。失败抛异常（调用方应保留缓存、暂停采集，禁止误判为「认证已过期」）。</summary>
        public async Task<int> ReportAsync(string token, List<(string Type, string Text)> items, string room = "")
        {
            var payload = JsonSerializer.Serialize(new
            {
                room,
                source = "pc",
                items = items.Select(i => new { type = i.Type, text = i.Text }).ToArray()
            });
            Exception? last = null;
            // The same serialized payload is sent on every attempt. A request whose response was
            // lost can therefore reach the server more than once.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using var resp = await SendAsync(
                        NewReq(HttpMethod.Post, "api/client/danmu", payload, token), timeoutSec: 15);
                    // A 401 is rethrown straight past the retry catch. An expired token is never
                    // retried and never turned into the network-failure exception.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new AuthExpiredException();
                    string text = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException($"服务端返回 {(int)resp.StatusCode}");
                    using var doc = JsonDocument.Parse(text);
                    // A successful response without "accepted" counts as 0 accepted items, not as
                    // an error.
                    return doc.RootElement.TryGetProperty("accepted", out var acc) ? acc.GetInt32() : 0;
                }
                catch (AuthExpiredException) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    if (attempt < 2)
                    {
                        Logger.Warn($"弹幕上报失败（第 {attempt + 1} 次），稍后重试：{Friendly(ex)}");
                        // Back-off is 800 ms after the first failure and 1600 ms after the second.
                        // No wait follows the third attempt, because the loop ends and throws.
                        try { await Task.Delay(800 * (1 << attempt)); } catch { }
                    }
                }
            }
            throw new InvalidOperationException($"弹幕上报连续 3 次失败（{Friendly(last)}）。请检查这台电脑的网络，恢复后重新点「开始采集」。", last);
        }

        private static string Friendly(Exception? ex) => ex switch
        {
            null => "未知原因",
            TaskCanceledException or TimeoutException => "连服务器超时（网络慢或被安全软件拦了）",
            HttpRequestException hre => (hre.Message ?? "") switch
            {
                { } m when m.Contains("502") || m.Contains("503") || m.Contains("504") => "服务器正在重启或繁忙",
                { } m when m.Contains("No such host") || m.Contains("such host is known") => "域名解析失败，检查这台电脑能不能上网",
                { } m when m.Contains("actively refused") || m.Contains("拒绝") => "服务器拒绝连接，可能正在维护",
                { } m when m.Contains("SSL") || m.Contains("certificate") => "与服务器建立安全连接失败（多半是开了 VPN/加速器，先关掉再试）",
                { } m => "网络请求失败：" + m
            },
            System.Text.Json.JsonException => "服务器返回的数据看不懂（可能正在重启）",
            _ => ex.Message
        };

        /// <summary>
        /// 心跳。room 非空时顺带上报当前直播间及其地址；返回服务端下发的通知。
        /// </summary>
        public async Task<HeartbeatResult> HeartbeatAsync(string token, string room = "", string roomUrl = "")
        {
            string body = "{}";
            if (!string.IsNullOrEmpty(room))
            {
                try { body = JsonSerializer.Serialize(new { room, roomUrl = roomUrl ?? "", roomPlatform = "douyin" }); }
                catch { body = "{}"; }
            }
            using var resp = await SendAsync(NewReq(HttpMethod.Post, "api/client/heartbeat", body, token), 8);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new AuthExpiredException();
            // Any status other than 200 or 401 yields an empty notice instead of an error, so a
            // failing heartbeat does not interrupt the caller.
            if (resp.StatusCode != HttpStatusCode.OK) return new HeartbeatResult("", "");
            try
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                string notice = doc.RootElement.TryGetProperty("notice", out var n) ? n.GetString() ?? "" : "";
                string noticeId = doc.RootElement.TryGetProperty("noticeId", out var i) ? i.GetString() ?? "" : "";
                return new HeartbeatResult(notice, noticeId);
            }
            catch { return new HeartbeatResult("", ""); }
        }

        public async Task<byte[]?> PullAsync(string token)
        {
            using var resp = await _http.SendAsync(NewReq(HttpMethod.Get, "api/client/pull", null, token));
            if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new AuthExpiredException();
            // Any status other than 200 or 401, including 204, means there is no clip.
            if (resp.StatusCode != HttpStatusCode.OK) return null;  // 204
            string ct = resp.Content.Headers.ContentType?.MediaType ?? "";
            // A 200 whose content type does not contain "audio" is ignored and yields null.
            if (!ct.Contains("audio")) return null;
            return await resp.Content.ReadAsByteArrayAsync();
        }

        /// <summary>返回 (版本号, 下载地址, 更新说明)。失败时都是空。</summary>
        public async Task<(string latest, string url, string notes)> GetVersionAsync()
        {
            try
            {
                using var resp = await _http.SendAsync(NewReq(HttpMethod.Get, "api/client/version", null, null));
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                return (
                    doc.RootElement.TryGetProperty("latest", out var l) ? l.GetString() ?? "" : "",
                    doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                    doc.RootElement.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : ""
                );
            }
            catch (Exception ex) { Logger.Warn("版本检查失败: " + ex.Message); return ("", "", ""); }
        }

        public void Dispose() => _http.Dispose();

        /// <summary>心跳返回的服务端通知。</summary>
        public sealed record HeartbeatResult(string Notice, string NoticeId);

        /// <summary>账号登录/核验的结果。</summary>
        public sealed record LoginResult(
            bool Ok, string Token, string User, string UserName,
            int Channels, int MaxChannels, string ExpireAt, string Msg, bool Expired);
    }
}
