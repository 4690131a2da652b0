using Bunit;
using Evvano.Pos.Cameras;
using Evvano.Pos.Ui.Components;
using RtspCamera.Stub;
using static Evvano.Pos.Tests.OrdersTests;
using static Evvano.Pos.Tests.PrintingTests;

namespace Evvano.Pos.Tests;

public class CameraTests
{
    const string Offer = "v=0\r\no=- 1 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\na=recvonly\r\na=rtpmap:96 H264/90000\r\n";

    /// <summary>The cameras are on the register before it pairs, so the agent's first round probes them all.</summary>
    static async Task<Register> WithCameras(Cafe cafe, params string[] urls)
    {
        // go2rtc is taken from the test output folder and given a free port; Pair returns null
        // when pairing succeeds.
        var r = new Register(cafe.Template, cameras: new CameraHostOptions(Path.Combine(AppContext.BaseDirectory, "go2rtc"), FreePort()));
        foreach (var url in urls) r.S.Cameras.Add("كاميرا", url);
        Assert.Null(await r.S.Pair("demo", "123456"));
        return r;
    }

    /// <summary>
    /// With a port where nothing listens, this URL gives a camera that is reported offline.
    /// </summary>
    static string Url(int port) => $"rtsp://admin:pw@127.0.0.1:{port}/Streaming/Channels/101";

    [Fact]
    public async Task Cameras_are_added_tested_renamed_and_removed_and_the_agent_serves_live_view_snapshots_and_clips()
    {
        using var cam = new RtspCameraStub(0);
        await using var cafe = await Cafe.Start();
        using var r = await WithCameras(cafe);
        using var ui = r.Ui();
        var cut = ui.Render<SettingsPanel>();
        var demo = cafe.Demo;
        Task Press(string label) => Tap(cut, () => cut.FindAll("button").FirstOrDefault(b => b.TextContent.Trim() == label));
        // Inputs are found by the start of their placeholder, and a change event is fired as if
        // typed.
        Task Type(string placeholder, string text) => cut.InvokeAsync(() => cut.Find($"input[placeholder^='{placeholder}']").Change(text));

        await Type("اسم الكاميرا", "الكاشير");
        await Type("rtsp://", "http://127.0.0.1/live");
        await Press("إضافة");
        Assert.Equal("الرابط لازم يبدأ بـ rtsp://", cut.Find(".alert").TextContent);
        await Type("rtsp://", Url(cam.Port));
        await Press("اختبار");
        Assert.Equal("الكاميرا ترد ✓", cut.Find(".alert").TextContent);
        await Press("إضافة");
        Assert.Equal("أضيفت الكاميرا", r.S.Notice!.Text);
        // The agent assigns key cam1 and reports the camera online with playback; Wait.Until polls
        // because the report is sent in the background.
        await Wait.Until(() => demo.Cameras.ToArray() is [{ Report: { Key: "cam1", Name: "الكاشير", Online: true, Playback: true } }]);

        // Renaming in the camera's row input is pushed to the cafe on a later report.
        await cut.InvokeAsync(() => cut.Find(".brow input").Change("الصالة"));
        await Wait.Until(() => demo.Cameras.ToArray() is [{ Report.Name: "الصالة" }]);

        await cafe.Panel("cameras/offers", new { key = "cam1", sdp = Offer });
        await cafe.Panel("cameras/snaps", new { key = "cam1" });
        await cafe.Panel("cameras/clips", new { key = "cam1", seconds = 3 });
        // Waits until the offer is answered, one snapshot has arrived and the clip has been
        // uploaded once.
        await Wait.Until(() => demo.Offers[0].Answered && demo.Snaps.Count == 1 && demo.Clips[0].Uploads == 1, 30);
        Assert.True(demo.Offers[0] is { Error: null, Answer: { } sdp } && sdp.Contains("a=sendonly"));
        Assert.True(demo.Snaps[0] is { Key: "cam1", Type: "video/mp4", Size: > 0 });
        Assert.True(demo.Clips[0] is { Error: null, VideoType: "video/mp4", VideoSize: > 0, SnapType: "image/jpeg", FromRecording: false });

        // What discovery finds depends on the machine's network, so both outcomes pass: the
        // not-found message, or a chip that fills the URL field.
        await Press("بحث في الشبكة");
        var found = cut.FindAll(".chips .chip");
        if (found.Count == 0) Assert.Equal("ما لقينا كاميرات على الشبكة", cut.Find(".alert").TextContent);
        else
        {
            await Tap(cut, () => cut.FindAll(".chips .chip")[0]);
            Assert.StartsWith("rtsp://127.0.0.1:", cut.Find("input[placeholder^='rtsp://']").GetAttribute("value"));
        }

        await Press("حذف");
        Assert.Empty(r.S.Cameras.Cameras);
        await Wait.Until(() => demo.Cameras.Count == 0);
    }

    [Fact]
    public async Task A_camera_that_does_not_answer_sends_its_message_a_recorder_clip_comes_from_the_recording_and_no_go2rtc_is_reported()
    {
        using var cam = new RtspCameraStub(0);
        await using var cafe = await Cafe.Start();
        // The second URL points at a free port, so cam2 cannot connect.
        using var r = await WithCameras(cafe, Url(cam.Port), Url(FreePort()));
        var demo = cafe.Demo;
        await Wait.Until(() => demo.Cameras.ToArray() is [{ Report.Online: true }, { Report: { Key: "cam2", Online: false } }]);

        await cafe.Panel("cameras/offers", new { key = "cam2", sdp = Offer });
        await cafe.Panel("cameras/clips", new { key = "cam2", seconds = 3 });
        // A clip two minutes in the past with recording set is served from the recording
        // (FromRecording true).
        await cafe.Panel("cameras/clips", new { key = "cam1", seconds = 3, at = DateTime.UtcNow.AddMinutes(-2), recording = true });
        await Wait.Until(() => demo.Offers[0].Answered && demo.Clips.All(c => c.Uploads == 1), 30);
        Assert.True(demo.Offers[0] is { Answer: null, Error: "الكاميرا غير متصلة بالشبكة" });
        // The offline camera's clip still counts one upload, carrying the error and empty sizes.
        Assert.True(demo.Clips[0] is { Error: "الكاميرا غير متصلة بالشبكة", VideoSize: 0, SnapSize: 0 });
        Assert.True(demo.Clips[1] is { Error: null, FromRecording: true, VideoType: "video/mp4", VideoSize: > 0 });

        // The agent's round may be going through the list while a camera is removed: each change makes a new list.
        foreach (var c in r.S.Cameras.Cameras) r.S.Cameras.Remove(c.Key);
        Assert.Empty(r.S.Cameras.Cameras);

        // A Register built without camera options has no go2rtc, so Discover throws
        // CameraException.
        using var bare = new Register(cafe.Template);
        var ex = await Assert.ThrowsAsync<CameraException>(bare.S.Cameras.Discover);
        Assert.Equal("مكوّن الكاميرات (go2rtc) غير موجود في البرنامج", ex.Message);
    }
}
