// A stand-in for the cafe's server: runs it on http://127.0.0.1:8001 (or --urls) with seed.json (or --seed <file>).
Evvano.Pos.CafeServer.CafeServerApp.Build(args).Run();
