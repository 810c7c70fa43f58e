// Runs the plug-in for a few seconds of frames in a single-player world and prints what the player's record holds.
var plugin = Host.Load(System.IO.Path.Combine(System.AppContext.BaseDirectory, "BepInEx", "config"));
var player = Host.Enter(1001, "Astrid");
Host.Frames(100);
player.Save(new ZPackage());
System.Console.WriteLine("Record of " + player.GetPlayerName() + ": " + player.m_customData[VikingMastery.Plugin.Id]);
