/*
 * Runs a 20-second match between two bots and prints each player's state once per simulated
 * second. A map file named by the first argument is loaded first, if one is given. At the end it
 * writes a snapshot of the final world and rebuilds it on a fresh client world. The exit code is 1
 * when the map fails to load and 0 otherwise.
 */
using System.Numerics;
using GameSim;

var world = new SimWorld();
var p1 = world.AddPlayer(1, new Vector3(-3f, 0f, 0f));
var p2 = world.AddPlayer(2, new Vector3(3f, 0f, 0f));
if (args.Length > 0 && VoxWorld.Apply(world, args[0]) == null)
{
    Console.WriteLine($"cannot load map {args[0]}");
    return 1;
}

var inputs = new Dictionary<int, InputCommand>();
for (int second = 1; second <= 20; second++)
{
    for (int i = 0; i < SimConfig.TickRate; i++)
    {
        // Both bots decide from the same pre-step state, then a single Step applies both inputs.
        inputs[1] = SimpleBot.Think(world, p1, p2);
        inputs[2] = SimpleBot.Think(world, p2, p1);
        world.Step(inputs);
    }
    var line = $"tick {world.Tick}";
    foreach (var p in new[] { p1, p2 })
        line += $" | p{p.Id} pos ({p.Position.X:F1}, {p.Position.Y:F1}, {p.Position.Z:F1}) hp {p.Hp:F0} sp {p.Sp:F0} deaths {p.Deaths}";
    if (world.Touchdown is { } td)
        line += $" | score {string.Join(", ", td.Score.Select(s => $"p{s.Key}: {s.Value}"))}";
    Console.WriteLine(line);
}

var snapshot = NetProtocol.WriteWorld(world);
var client = new SimWorld();
NetProtocol.ApplyWorld(client, snapshot);
Console.WriteLine($"snapshot {snapshot.Length} bytes, client world holds players {string.Join(", ", client.Players.Keys)}");
return 0;
