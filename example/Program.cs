// Starts the host: builds the world, loads the plugin, then runs one frame for each command read from stdin.
using System;

using var world = new World();
Console.WriteLine("PrecisionMove host ready: " + world.ConfigPath);
for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine("> " + line);
    world.Run(line);
}
