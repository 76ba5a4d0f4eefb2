// Start of the platform stand-in: see PlatformStandIn.cs.
Blacksmith.Platform.StandIn.PlatformStandIn.Create(args).Run();
