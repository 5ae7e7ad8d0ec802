// Stand-in for the game's executable with BepInEx's preloader (neither is on this machine): the
// host's part only. BepInEx lives under ./BepInEx, the plug-in is loaded onto the manager object,
// the world starts, and each line of standard input is run as a console command until input ends.
using System;
using System.IO;
using BepInEx.Bootstrap;

Chainloader.Initialize(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
Chainloader.Load(typeof(TelneRex.Plugin).Assembly);
World.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    World.Run(line);
}
