/*
 * Runs one capture session for a channel. It picks a browser debugging port and profile, starts a
 * RoomEngine and re-raises its events. Two background loops call the server: a heartbeat every 10
 * s and a reply-clip pull every 3 s. RunAsync waits until cancellation, an auth failure flagged by
 * either loop, or the room task finishing. Its finally block always cancels the token and stops
 * the room before any captured exception is rethrown.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaviTra;

// 单房间采集控制器：管理 RoomEngine 的生命周期、心跳续约与服务端提示。
public sealed class Engine
{
    private readonly AppConfig _cfg;
    private readonly ServerClient _srv;
    private readonly string _token, _channel;

    private RoomEngine _room;

    /// <summary>
    /// Volatile because either background loop writes it while RunAsync polls it.
    /// </summary>
    private volatile bool _authFailed;

    public bool Running { get; private set; }
    public string Role => "feeder";
    public event Action<string> Status;
    public event Action<string> Hint;           // 直播间变更提醒（服务器置的公共 notice）
    public RoomEngine Room { get { lock (_lock) return _room; } }
    public event Action<string> RoomFaulted;          // 采集引擎 Faulted 时触发（携带诊断信息）
    public event Action<string, string> RoomDetected; // 房间号被识别时触发（room, name）
    public event Action<string> DouyinDetected;       // 抖音 nickname 被识别时触发

    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    /// <summary>
    /// Only the heartbeat loop touches this, so each notice id is raised as a hint once.
    /// </summary>
    private string _lastNoticeId = "";

    public Engine(AppConfig cfg, ServerClient srv, string token, string channel)
    { _cfg = cfg; _srv = srv; _token = token; _channel = channel; }

    /// <summary>
    /// Subscriber exceptions are swallowed so the UI can never break a caller.
    /// </summary>
    private void Say(string s) { try { Status?.Invoke(s); } catch { } }

    public async Task RunAsync()
    {
        Running = true;
        Exception fatal = null;
        try
        {
            // 每个通道使用独立的调试端口与 profile。
            var idx = int.TryParse(_channel, out var ci) ? Math.Max(0, ci - 1) : 0;
            var cdpBase = 9222 + idx * 20;
            var cdpPort = cdpBase;
            // If the base port is open but the probe, with a 1500 ms timeout, returns false,
            // another free port is picked instead.
            if (ChromeLauncher.PortOpen(cdpBase) && !(await ChromeLauncher.IsChromeDebugAsync(cdpBase, 1500)))
                cdpPort = ChromeLauncher.PickFreePort(cdpBase);

            var profile = AppConfig.ChannelProfile(_cfg.Account, _channel);
            Logger.Info($"启动采集：账号={_cfg.Account} 通道={_channel} 端口={cdpPort} 直播间=[{_cfg.Room}] profile={profile}");
            var room = new RoomEngine(_cfg, cdpPort, profile, idx, _srv, _token, _cts.Token, _channel == "1");
            // Each forwarded event is wrapped in try/catch so subscriber errors never reach
            // RoomEngine.
            room.Faulted += fault => { try { RoomFaulted?.Invoke(fault); } catch { } };
            room.RoomDetected += (r, n) => { try { RoomDetected?.Invoke(r, n); } catch { } };
            room.DouyinDetected += n => { try { DouyinDetected?.Invoke(n); } catch { } };
            room.Hint += h => { try { Hint?.Invoke(h); } catch { } };
            // Published under the lock before the loops start, so Room and StopRoomAsync can see
            // it.
            lock (_lock) { _room = room; }
            var t = room.RunAsync();
            // Both loops run fire-and-forget and end on cancellation or auth failure; neither is
            // awaited.
            _ = Task.Run(() => HeartbeatLoop(room));
            _ = Task.Run(PullLoop);

            while (!_cts.IsCancellationRequested && !_authFailed && !t.IsCompleted) await Sleep(500);
            // Auth failure is checked before room errors. A room Error only counts when the
            // session was not cancelled by Stop.
            if (_authFailed) throw new InvalidOperationException("这个账号已在其他地方登录，或被新的登录顶掉了（一个账号最多 3 个采集窗口）。\n本窗口已停止采集。");
            if (!_cts.IsCancellationRequested && room.State == RoomEngine.RoomState.Error)
                throw new InvalidOperationException(room.Error ?? "采集出错");
            Say("已停止");
        }
        catch (Exception ex) { fatal = ex; }
        finally
        {
            // Cancelling first stops both loops and the room token, even when an exception brought
            // us here.
            try { _cts.Cancel(); } catch { }
            await StopRoomAsync();
            Running = false;
        }
        // The captured exception is rethrown with its original stack, and only after cleanup and
        // Running = false.
        if (fatal != null) ExceptionDispatchInfo.Capture(fatal).Throw();
    }

    public void Stop() { try { _cts.Cancel(); } catch { } }

    // 显隐当前账号的浏览器调试窗口（不影响采集）
    public async Task ShowWindowAsync(bool show)
    {
        var room = Room ?? throw new InvalidOperationException("还没开始采集，先点「开始采集」");
        await room.ShowWindowAsync(show);
    }

    // 心跳只续约和显示服务端提示，不修改本机采集配置。
    private async Task HeartbeatLoop(RoomEngine room)
    {
        while (!_cts.IsCancellationRequested && !_authFailed)
        {
            try
            {
                var r = await _srv.HeartbeatAsync(_token, room.HeartbeatRoom, room.HeartbeatRoomUrl);
                // A notice is ignored if it is empty or has the same id as the last one shown.
                if (!string.IsNullOrEmpty(r.Notice) && r.NoticeId != _lastNoticeId)
                { _lastNoticeId = r.NoticeId; Logger.Info("直播间变更提醒: " + r.Notice); try { Hint?.Invoke(r.Notice); } catch { } }
            }
            catch (AuthExpiredException) { _authFailed = true; break; }   // 会话失效/顶号：别再空转心跳，走到下面的停止逻辑
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { Logger.Warn("心跳失败（继续重试，不停采集）: " + ex.Message); }
            // Cancellation during the delay throws, which ends the loop.
            try { await Task.Delay(10_000, _cts.Token); } catch { break; }
        }
    }

    // 服务端排队的回复语音：采集中每隔几秒拉一条并播放。
    private async Task PullLoop()
    {
        while (!_cts.IsCancellationRequested && !_authFailed)
        {
            try
            {
                var clip = await _srv.PullAsync(_token);
                // A null clip means nothing is queued on the server.
                if (clip != null) PlayMp3(clip);
            }
            catch (AuthExpiredException) { _authFailed = true; break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { Logger.Warn("拉取回复失败（继续重试）: " + ex.Message); }
            try { await Task.Delay(3_000, _cts.Token); } catch { break; }
        }
    }

    private async Task StopRoomAsync()
    {
        RoomEngine room;
        // The room is swapped out under the lock, so concurrent callers stop it at most once.
        lock (_lock) { room = _room; _room = null; }
        if (room == null) return;
        room.Stop();
        // Waits up to 30 × 200 ms = 6 s for Stopped or Error, then falls back to ForceStop.
        for (int i = 0; i < 30 && room.State is not (RoomEngine.RoomState.Stopped or RoomEngine.RoomState.Error); i++)
            try { await Task.Delay(200); } catch { }
        if (room.State is not (RoomEngine.RoomState.Stopped or RoomEngine.RoomState.Error))
            room.ForceStop();
    }

    /// <summary>
    /// Cancellation ends the sleep quietly so RunAsync's loop re-checks its exit conditions.
    /// </summary>
    private async Task Sleep(int ms) { try { await Task.Delay(ms, _cts.Token); } catch (OperationCanceledException) { } }

    // ---- 播放回复 mp3（mciSendString：无额外依赖）----
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string strCommand, StringBuilder strReturn, int uReturnLength, IntPtr hwndCallback);

    /// <summary>
    /// Returns the MCI code, which is 0 on success, or -1 if the call itself throws.
    /// </summary>
    private static int Mci(string cmd) { try { return mciSendString(cmd, null, 0, IntPtr.Zero); } catch { return -1; } }

    private void PlayMp3(byte[] data)
    {
        try
        {
            // The millisecond timestamp gives each clip its own file, so an earlier clip's file is
            // never overwritten.
            var path = Path.Combine(Path.GetTempPath(), $"teldeza_reply_{DateTime.Now:HHmmssfff}.mp3");
            File.WriteAllBytes(path, data);
            // The alias is closed first so a new clip replaces any clip still playing.
            Mci("close zdbmp3");
            var rc = Mci("open \"" + path + "\" type mpegvideo alias zdbmp3");
            if (rc == 0) rc = Mci("play zdbmp3");
            if (rc != 0) Logger.Warn($"mp3 播放失败（mci {rc}）"); else Logger.Info($"播放回复 mp3（{data.Length / 1024} KB）");
            CleanOldMp3();
        }
        catch (Exception ex) { Logger.Warn("播放异常: " + ex.Message); }
    }

    // 每次播放后顺手扫掉旧的临时 mp3（保留最近 10 个）
    private static void CleanOldMp3()
    {
        try
        {
            // Files are sorted newest first and Skip(10) keeps the ten most recent. Files that
            // fail to delete are left for a later pass.
            foreach (var f in new DirectoryInfo(Path.GetTempPath()).GetFiles("teldeza_reply_*.mp3")
                         .OrderByDescending(f => f.LastWriteTime).Skip(10))
            {
                try { f.Delete(); } catch { }
            }
        }
        catch { }
    }
}
