// Stand-in for the game's discovery service (README, "Discovery service stand-in"): starts it on
// 127.0.0.1 at the port given as `--port <n>`.
HoverGame.Stubs.Discovery.DiscoveryApp.Create(args).Run();
