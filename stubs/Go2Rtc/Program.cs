// A stand-in for go2rtc: start as `go2rtc -c config.yaml`; see Go2RtcStub.
Go2Rtc.Stub.Go2RtcStub.Build(args).Run();
