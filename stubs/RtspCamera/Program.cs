// A stand-in for an RTSP camera: `RtspCamera [port]` listens on 127.0.0.1 (8554 by default) until stopped.
using RtspCamera.Stub;

using var cam = new RtspCameraStub(args.Length > 0 ? int.Parse(args[0]) : 8554);
Console.WriteLine($"RTSP camera stand-in on rtsp://127.0.0.1:{cam.Port}/");
Thread.Sleep(Timeout.Infinite);
