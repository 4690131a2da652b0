/*
 * Runs a local go2rtc process for the device's RTSP cameras and, once Start supplies a server
 * client factory, polls the server from a background loop. Each Tick probes camera reachability,
 * reports the camera list when its signature changes or a minute has passed, and answers viewing
 * offers. It also starts snapshot and clip tasks without awaiting them, and guards those tasks
 * with busy dictionaries. The camera list is stored as JSON in the secret store. Add, Remove and
 * Rename each persist it and mark the go2rtc config dirty, so the next EnsureRunning rewrites the
 * YAML and restarts the process. Dispose cancels the shared token that ends the loop and any
 * pending waits, then kills the process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Evvano.Pos.Api;
using Evvano.Pos.Cameras;

namespace Evvano.Pos.Ui.Services;

/// <summary>مكان go2rtc والمنفذ اللي تخدم عليه الكاميرات محلياً.</summary>
public record CameraHostOptions(string? Go2RtcPath = null, int ApiPort = 11984);

/// <summary>يشغّل go2rtc ويوصل الكاميرات (RTSP) طبقة الـ WebRTC اللي يشوفها المتصفح، ويبعث اللقطات والمقاطع للسيرفر.</summary>
public sealed class CameraAgent : IDisposable
{
    /// <summary>
    /// Secret-store key under which the camera list is saved as JSON.
    /// </summary>
    private const string SecretKey = "cameras";
    /// <summary>
    /// Used after a tick that reached the server. IdleEvery is returned when there is no API, no
    /// cameras, no running go2rtc, or the server is offline or unpaired.
    /// </summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan IdleEvery = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Forces a report at least once a minute, even when the signature has not changed.
    /// </summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ProbeEvery = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Clip requests are fetched every 4 seconds at most, separately from the 2-second tick.
    /// </summary>
    private static readonly TimeSpan ClipPollEvery = TimeSpan.FromSeconds(4);

    /// <summary>عمر نسخة التسجيلات اللي تُفتح للمشاهدة المباشرة قبل ما نوقفها.</summary>
    private static readonly TimeSpan PlaybackLife = TimeSpan.FromMinutes(11);
    /// <summary>كم يأخر تسجيل الكاميرا عن الوقت الحالي — نسحب المقطع بعد ما يصير محفوظاً.</summary>
    private static readonly TimeSpan RecorderLag = TimeSpan.FromSeconds(30);

    private readonly ISecretStore _secrets;
    private readonly CameraHostOptions _opt;
    private readonly string _dir;
    /// <summary>
    /// Talks to go2rtc's HTTP API on loopback at the configured port, with a 15-second timeout.
    /// </summary>
    private readonly Go2RtcClient _local;
    /// <summary>
    /// Cancelled only by Dispose. Its token stops the loop and aborts recorder waits, clips and
    /// delayed stream removals.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Returns null until Start provides the real factory, which keeps Tick idle.
    /// </summary>
    private Func<PosApi?> _api = () => null;
    private Process? _proc;
    private Task? _loop;
    /// <summary>
    /// MinValue makes the first tick report, probe and poll clips straight away.
    /// </summary>
    private DateTime _lastReport = DateTime.MinValue;
    private DateTime _lastProbe = DateTime.MinValue;
    private DateTime _lastClipPoll = DateTime.MinValue;
    /// <summary>
    /// Clip ids and camera keys currently being handled. TryAdd fails for a request that is already
    /// in progress, and each task removes its entry when it ends.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _clipsBusy = new();
    private readonly ConcurrentDictionary<string, byte> _snapsBusy = new();
    /// <summary>
    /// Starts true so the first EnsureRunning writes the config before launching go2rtc.
    /// </summary>
    private bool _configDirty = true;
    /// <summary>
    /// Set once the server rejects the combined work call. From then on only offers are fetched, so
    /// no snapshot requests arrive.
    /// </summary>
    private bool _legacyWork;
    /// <summary>
    /// Signature of the last list sent. Null forces a report, and an empty string means an empty
    /// list was already reported.
    /// </summary>
    private string? _reportedSig;

    /// <summary>يطلع كل ما تتغير حالة التشغيل أو الربط — للصفحة اللي تسمع عليه.</summary>
    public event Action? Changed;

    /// <summary>
    /// Add and Remove replace the list instead of changing it, and Tick works on a copy taken at
    /// its start.
    /// </summary>
    public List<CameraConfig> Cameras { get; private set; }
    /// <summary>وصول الكاميرات حسب آخر فحص.</summary>
    public ConcurrentDictionary<string, bool> Reachable { get; } = new();
    public bool Running => _proc is { HasExited: false };
    public bool Available => _opt.Go2RtcPath is not null && File.Exists(_opt.Go2RtcPath);
    public string? LastError { get; private set; }
    /// <summary>آخر مرة طلب حد معاينة مباشرة.</summary>
    public DateTime? LastViewAt { get; private set; }
    /// <summary>
    /// Counters since construction: successful offer answers, uploaded clips and uploaded
    /// snapshots.
    /// </summary>
    public int Views { get; private set; }
    public int Clips { get; private set; }
    public int Snaps { get; private set; }

    /// <summary>تدعم الكاميرا استعادة التسجيلات؟ — حسب رابطها.</summary>
    public bool HasPlayback(string key)
    {
        var c = Cameras.FirstOrDefault(c => c.Key == key);
        // An unknown key gives false.
        return c is not null && RtspUrls.SupportsPlayback(c.Url);
    }

    public CameraAgent(ISecretStore secrets, CameraHostOptions opt, string dataDir)
    {
        _secrets = secrets;
        _opt = opt;
        _dir = Path.Combine(dataDir, "go2rtc");
        _local = new Go2RtcClient(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{opt.ApiPort}/"), Timeout = TimeSpan.FromSeconds(15) });
        Cameras = Load();
    }

    private void Notify() => Changed?.Invoke();

    private List<CameraConfig> Load()
    {
        // A missing secret parses as an empty array. Corrupt or null JSON gives an empty list
        // instead of failing construction.
        try { return JsonSerializer.Deserialize<List<CameraConfig>>(_secrets.Get(SecretKey) ?? "[]", PosApi.Json) ?? new(); }
        catch { return new(); }
    }

    /// <summary>نتيجة العملية: null = تمت، أو رسالة الخطأ للعرض على الجلسة.</summary>
    public string? Add(string name, string url)
    {
        // Null input becomes empty, so the length check reports a missing name.
        name = (name ?? "").Trim();
        url = (url ?? "").Trim();
        if (name.Length is < 1 or > 80)
            return "اكتب اسم الكاميرا، مثل: الكاشير أو الصالة";
        if (!RtspUrls.Valid(url))
            return "الرابط لازم يبدأ بـ rtsp://";
        if (Cameras.Count >= 32)
            return "الحد 32 كاميرا للجهاز";
        // Duplicates are detected by exact URL text after trimming.
        if (Cameras.Any(c => c.Url == url))
            return "الكاميرا مضافة";
        // Picks the lowest unused key. With cam1 and cam3 present, n stops at 2 and the new camera
        // becomes cam2, so removed keys are reused.
        var n = 1;
        while (Cameras.Any(c => c.Key == $"cam{n}"))
            n++;
        Cameras = [.. Cameras, new CameraConfig { Key = $"cam{n}", Name = name, Url = url }];
        Persist();
        return null;
    }

    public void Remove(string key)
    {
        // An unknown key leaves the list unchanged, but it is still persisted and go2rtc still
        // restarts.
        Cameras = Cameras.Where(c => c.Key != key).ToList();
        Reachable.TryRemove(key, out _);
        Persist();
    }

    public void Rename(string key, string name)
    {
        var c = Cameras.FirstOrDefault(x => x.Key == key);
        if (c is null || string.IsNullOrWhiteSpace(name))
            return;
        // Keeps at most 80 characters of the trimmed name; a 100-character name keeps its first
        // 80.
        c.Name = name.Trim()[..Math.Min(80, name.Trim().Length)];
        Persist();
    }

    private void Persist()
    {
        _secrets.Set(SecretKey, JsonSerializer.Serialize(Cameras, PosApi.Json));
        _configDirty = true;
        // Clearing these forces a report and a reachability probe on the next tick.
        _reportedSig = null;          // يبعث الجهاز قائمته الجديدة للسيرفر بالدورة الجاية
        _lastProbe = DateTime.MinValue;
        Notify();
    }

    /// <summary>فحص سريع قبل الحفظ: هل الرابط بيوصل؟ go2rtc يسحب بالخلفية، فما بتكون الكاميرا جاهزة وقت الإضافة دايماً.</summary>
    public async Task<bool> Test(string url) => await Go2RtcClient.Reachable(url, TimeSpan.FromSeconds(3));

    /// <summary>يكتشف الكاميرات والـ NVR على الشبكة — عمليات البحث بترجع مباشرة.</summary>
    public async Task<List<DiscoveredCamera>> Discover()
    {
        // Discovery needs the go2rtc API up. Failure throws with the last recorded error.
        if (!await EnsureRunning())
            throw new CameraException(LastError ?? "go2rtc غير متاح");
        return await _local.Discover();
    }

    public void Start(Func<PosApi?> api)
    {
        _api = api;
        // The ??= means a second Start only swaps the factory, and the loop is created once.
        _loop ??= Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (!_life.IsCancellationRequested)
        {
            var wait = IdleEvery;
            // An exception from Tick is stored in LastError, and the loop waits the idle interval
            // before trying again.
            try { wait = await Tick(); }
            catch (Exception ex) { LastError = ex.Message; Notify(); }
            // Dispose cancels the delay, which ends the loop.
            try { await Task.Delay(wait, _life.Token); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>مدة الانتظار للدورة الجاية — سريعة إذا فيه شغل بالانتظار.</summary>
    private async Task<TimeSpan> Tick()
    {
        var api = _api();
        if (api is null)
            return IdleEvery;
        // Snapshot of the list, so concurrent edits do not change this tick's set.
        var cams = Cameras.ToList();
        if (cams.Count == 0)
        {
            // With no cameras, go2rtc is stopped and the empty list is reported once. Report then
            // sets the signature to "" and further reports stop.
            Stop();
            if (_reportedSig != "")
                await Report(api, cams);
            return IdleEvery;
        }
        if (!await EnsureRunning())
            return IdleEvery;

        // فحص اتصال كل كاميرا — كل 30 ثانية
        if (DateTime.UtcNow - _lastProbe > ProbeEvery)
        {
            _lastProbe = DateTime.UtcNow;
            var changed = false;
            // Probes run one after another, each with a 2-second limit.
            foreach (var c in cams)
            {
                var ok = await Go2RtcClient.Reachable(c.Url, TimeSpan.FromSeconds(2));
                // Only a new key or a flipped value counts as a change, so Notify fires on real
                // changes alone.
                if (!Reachable.TryGetValue(c.Key, out var was) || was != ok)
                {
                    Reachable[c.Key] = ok;
                    changed = true;
                }
            }
            if (changed)
                Notify();
        }

        // The signature includes reachability, so a camera dropping offline is reported before the
        // minute is up.
        if (Sig(cams) != _reportedSig || DateTime.UtcNow - _lastReport > ReportEvery)
            await Report(api, cams);

        IReadOnlyList<string> snaps = [];
        List<CameraOffer> offers;
        try
        {
            if (!_legacyWork)
            {
                try
                {
                    var work = await api.CameraWork();   // طلبات المشاهدة واللقطات بطلب واحد
                    offers = work.Offers ?? [];
                    snaps = work.Snaps ?? [];
                }
                catch (PosApiException ex) when (ex.Kind == PosApiErrorKind.Rejected)
                {
                    // A rejection is taken to mean an older server. The switch is permanent, and
                    // snaps stays empty.
                    _legacyWork = true;                  // سيرفر قديم: طلبات المشاهدة لحالها
                    offers = await api.CameraOffers();
                }
            }
            else
                offers = await api.CameraOffers();
        }
        catch (PosApiException ex) when (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.DeviceUnpaired)
        {
            // Offline or unpaired means skipping the rest of the tick. Other API errors propagate
            // to Loop and land in LastError.
            return IdleEvery;
        }
        foreach (var o in offers)
            _ = Serve(api, o);
        foreach (var k in snaps)
            if (Cameras.Any(c => c.Key == k) && _snapsBusy.TryAdd(k, 0))
                _ = Snap(api, k);
        if (DateTime.UtcNow - _lastClipPoll > ClipPollEvery)
        {
            _lastClipPoll = DateTime.UtcNow;
            try
            {
                // Errors while fetching the clip list are ignored, and the next poll retries after
                // 4 seconds.
                foreach (var c in await api.CameraClips())
                    if (_clipsBusy.TryAdd(c.Id, 0))
                        _ = Record(api, c);
            }
            catch (PosApiException) { }
        }
        // A tick that gets this far clears any earlier error.
        if (LastError is not null)
        {
            LastError = null;
            Notify();
        }
        return PollEvery;
    }

    /// <summary>المقطع: من تسجيل الكاميرا لو الوقت فيه (وبيمتد شوي بعد اللحظة)، غير هيك نأخذه مع اللقطة من التقديم الحالي.</summary>
    private async Task Record(PosApi api, ClipRequest c)
    {
        byte[]? snap = null;
        byte[]? video = null;
        string? err = null;
        var fromRecording = false;
        try
        {
            var cam = Cameras.FirstOrDefault(x => x.Key == c.Key);
            // Clamped to 3..30 seconds; 45 becomes 30 and 1 becomes 3.
            var seconds = Math.Clamp(c.Seconds, 3, 30);
            if (cam is null)
                err = "الكاميرا انحذفت من الجهاز";
            else
            {
                var tooLate = false;
                if (c.Recording && c.At is { } atRaw)
                {
                    // A time with unspecified kind is taken as UTC; any other kind is converted to
                    // UTC.
                    var atUtc = atRaw.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(atRaw, DateTimeKind.Utc) : atRaw.ToUniversalTime();
                    (video, err) = await FromRecording(cam, c.Id, atUtc, Math.Clamp(c.Pre, 0, 15), seconds);
                    fromRecording = video is not null;
                    // فات الوقت: المقطع المباشر ما بيطابق اللحظة، نبعث الخطأ كما هو
                    tooLate = video is null && DateTime.UtcNow - atUtc > TimeSpan.FromMinutes(3);
                }
                // If the recorder gave nothing and the requested moment is over 3 minutes old, no
                // live clip is taken and the recorder's error is sent.
                if (!tooLate)
                {
                    if (video is null)
                    {
                        // A failed snapshot is ignored. The live clip still runs, and its success
                        // clears err.
                        try { snap = await _local.Snapshot(c.Key, _life.Token); } catch { }
                        // On failure, ??= keeps an earlier recorder error ahead of the live-clip
                        // message.
                        try { video = await _local.Clip(c.Key, seconds, _life.Token); err = null; }
                        catch (Exception ex) { err ??= ex.Message; }
                    }
                    // Unknown reachability defaults to true, so the message says the camera did
                    // not respond.
                    if (snap is null && video is null)
                        err = Reachable.GetValueOrDefault(c.Key, true)
                            ? "الكاميرا ما ردت: " + err
                            : "الكاميرا غير متصلة بالشبكة";
                }
            }
            // Up to three upload attempts. Offline or unpaired waits 10, 20, then 30 seconds, and
            // other API errors stop. Error text is sent only when both video and snapshot are
            // missing.
            for (var i = 0; i < 3; i++)
                try { await api.UploadClip(c.Id, video, snap, video is null && snap is null ? err : null, fromRecording); Clips++; break; }
                catch (PosApiException ex) when (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.DeviceUnpaired)
                { await Task.Delay(TimeSpan.FromSeconds(10 * (i + 1)), _life.Token); }
                catch (PosApiException) { break; }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Freeing the id lets a later poll pick the same request up again if the server still
            // lists it.
            _clipsBusy.TryRemove(c.Id, out _);
            Notify();
        }
    }

    /// <summary>المقطع من تسجيل الكاميرا — يمتد شوي بعد اللحظة حتى يلحق يتسجّل محتواه.</summary>
    private async Task<(byte[]? Video, string? Error)> FromRecording(CameraConfig cam, long id, DateTime atUtc, int pre, int seconds)
    {
        // Example: at 12:00:00 with pre 5 and seconds 10, the start is 11:59:55, the length 25 s,
        // and the wait lasts until 12:00:40 UTC.
        var startUtc = atUtc.AddSeconds(-pre);
        var length = TimeSpan.FromSeconds(seconds + pre + 10);
        var wait = atUtc.AddSeconds(seconds) + RecorderLag - DateTime.UtcNow;
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, _life.Token);
        // The playback URL receives the start both in local time and in UTC.
        var url = RtspUrls.Playback(cam.Url, TimeZoneInfo.ConvertTimeFromUtc(startUtc, TimeZoneInfo.Local), startUtc, length);
        if (url is null)
            return (null, "جهاز التسجيل غير معروف");
        // Stream name unique per clip id. The finally block removes it even after a failure.
        var name = $"clip{id}";
        try
        {
            await _local.AddStream(name, url, _life.Token);
            // Records seconds plus pre; the extra 10 seconds in length leaves margin in the
            // playback window.
            var video = await _local.Clip(name, seconds + pre, _life.Token);
            return video is null
                ? (null, "جهاز التسجيل ما رجع مقطع لهالوقت")
                : (video, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (null, "تعذر السحب من التسجيلات: " + ex.Message); }
        finally { await _local.RemoveStream(name); }
    }

    /// <summary>لقطة بطلب من الإدارة (صفحة المراقبة) — لكاميرا لسه ما صار إلها لقطة.</summary>
    private async Task Snap(PosApi api, string key)
    {
        try
        {
            // The frame is uploaded as video/mp4. A null result uploads nothing, and every error
            // is ignored.
            var snap = await _local.Frame(key, _life.Token);
            if (snap is not null)
            {
                await api.UploadSnap(key, snap, "video/mp4");
                Snaps++;
            }
        }
        catch { }
        finally { _snapsBusy.TryRemove(key, out _); }
    }

    /// <summary>
    /// Answers one WebRTC offer from the server with go2rtc's SDP, or with an error message.
    /// </summary>
    private async Task Serve(PosApi api, CameraOffer o)
    {
        string? sdp = null;
        string? err = null;
        string? temp = null;
        try
        {
            // الاستعادة: نفتح نسخة من التسجيل لهالوقت وحده ونشيلها بعدين
            var stream = o.Key;
            // An offer with a time asks for recorded playback instead of the live stream.
            if (o.At is { } atRaw)
            {
                var cam = Cameras.FirstOrDefault(c => c.Key == o.Key)
                    ?? throw new CameraException("الكاميرا انحذفت من الجهاز");
                var atUtc = atRaw.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(atRaw, DateTimeKind.Utc) : atRaw.ToUniversalTime();
                var playback = RtspUrls.Playback(cam.Url,
                    TimeZoneInfo.ConvertTimeFromUtc(atUtc, TimeZoneInfo.Local), atUtc, PlaybackLife)
                    ?? throw new CameraException("هالكاميرا ما تدعم التسجيلات");
                // Temporary stream named per offer id, so concurrent playbacks do not collide.
                temp = $"pb{o.Id}";
                await _local.AddStream(temp, playback, _life.Token);
                stream = temp;
            }
            sdp = await _local.Answer(stream, o.Sdp, _life.Token);
            Views++;
            LastViewAt = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            err = Reachable.GetValueOrDefault(o.Key, true)
                ? "الكاميرا ما ردت: " + ex.Message
                : "الكاميرا غير متصلة بالشبكة";
        }
        try
        {
            // Exactly one of sdp and err is non-null here. A failure to deliver is ignored.
            await api.CameraAnswer(o.Id, sdp, err);
        }
        catch { }
        Notify();
        // Without continuation options, the removal also runs when Dispose cancels the 11-minute
        // delay early.
        if (temp is not null)
        {
            // النسخة المؤقتة: تنشال فوراً لو فشل الربط، وبعد عمرها لو نجح
            if (sdp is null)
                await _local.RemoveStream(temp);
            else
                _ = Task.Delay(PlaybackLife, _life.Token).ContinueWith(_ => _local.RemoveStream(temp));
        }
    }

    /// <summary>
    /// Example: "cam1:Till:True|cam2:Hall:False". A camera that has not been probed shows False.
    /// </summary>
    private string Sig(List<CameraConfig> cams)
        => string.Join("|", cams.Select(c => $"{c.Key}:{c.Name}:{Reachable.GetValueOrDefault(c.Key)}"));

    /// <summary>يبعث قائمة الكاميرات وحالتها وهل تدعم استعادة التسجيلات.</summary>
    private async Task Report(PosApi api, List<CameraConfig> cams)
    {
        try
        {
            // An API failure leaves the signature and timestamp untouched, so the next tick
            // retries.
            await api.ReportCameras(cams.Select(c => new CameraReport(
                c.Key, c.Name, Reachable.GetValueOrDefault(c.Key), RtspUrls.SupportsPlayback(c.Url))));
            _reportedSig = cams.Count == 0 ? "" : Sig(cams);
            _lastReport = DateTime.UtcNow;
        }
        catch (PosApiException) { }
    }

    private async Task<bool> EnsureRunning()
    {
        if (!Available)
        {
            LastError = "مكوّن الكاميرات (go2rtc) غير موجود في البرنامج";
            return false;
        }
        // A running process is reused only while no camera edit has marked the config dirty.
        if (Running && !_configDirty)
            return true;
        // The old process is stopped before its config file is rewritten.
        Stop();
        Directory.CreateDirectory(_dir);
        var cfg = Path.Combine(_dir, "go2rtc.yaml");
        _configDirty = false;
        await File.WriteAllTextAsync(cfg, Go2RtcConfig.Yaml(_opt.ApiPort, Cameras));
        // The config path is quoted so a directory containing spaces stays one argument.
        var psi = new ProcessStartInfo(_opt.Go2RtcPath!, "-c \"" + cfg + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = _dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        try
        {
            _proc = Process.Start(psi) ?? throw new CameraException("ما اشتغل go2rtc");
            // Redirected output and error are read and discarded so the pipes keep draining.
            _proc.OutputDataReceived += (_, _) => { };
            _proc.ErrorDataReceived += (_, _) => { };
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            LastError = "تعذر تشغيل go2rtc: " + ex.Message;
            Notify();
            return false;
        }
        // نحتاج يرد على الـ API قبل ما نعتبره شغّال — الـ RTSP بيوصل بالخلفية
        for (var i = 0; i < 20; i++)
        {
            if (await _local.Alive())
            {
                LastError = null;
                Notify();
                return true;
            }
            if (_proc.HasExited)
                break;
            await Task.Delay(250);
        }
        LastError = "go2rtc ما اشتغل (ممكن المنفذ مستخدم)";
        Notify();
        return false;
    }

    private void Stop()
    {
        if (_proc is null)
            return;
        // Kill(true) ends the whole process tree, and errors from an already-exiting process are
        // ignored.
        try { if (!_proc.HasExited) _proc.Kill(true); } catch { }
        _proc.Dispose();
        _proc = null;
    }

    public void Dispose()
    {
        // Cancelling first stops the loop from restarting go2rtc after it is killed.
        _life.Cancel();
        Stop();
    }
}
