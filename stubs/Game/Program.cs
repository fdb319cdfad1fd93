// Stand-in for the game with BepInEx: loads the plug-ins and runs the frame loop.
Console.WriteLine("game stand-in: not written yet");
