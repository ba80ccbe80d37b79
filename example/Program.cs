// Host example: does the game's part with the stand-ins in stubs/. It loads the built mod from
// mods/logistics-2d/ into a load context of its own, builds one small site and reads one command a
// line from standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Godot;
using SiteDirector;
using SiteDirector.Buildings;
using SiteDirector.ModSDK;
using SiteDirector.Render3D;
using SiteDirector.UI;

string modDir = Path.Combine(AppContext.BaseDirectory, "mods", "logistics-2d");
string logPath = Path.Combine(modDir, "logistics2d.txt");
// Counts the lines left by earlier runs, so that the end of the program prints only this run's
// lines; the count is 0 when no log exists yet.
int logStart = File.Exists(logPath) ? File.ReadAllLines(logPath).Length : 0;

// The mod loader: the game's own assemblies (here the stand-ins) come from the default context.
var modAssembly = new AssemblyLoadContext("logistics-2d").LoadFromAssemblyPath(Path.Combine(modDir, "Logistics2D.dll"));
// First throws if no type both implements IMod and carries ModInfoAttribute; if several do, the
// first one GetTypes returns wins.
var modType = modAssembly.GetTypes().First(t => typeof(IMod).IsAssignableFrom(t) && t.GetCustomAttribute<ModInfoAttribute>() != null);
var info = modType.GetCustomAttribute<ModInfoAttribute>();
Console.WriteLine($"mod: {info.Name} {info.Version}");
// Activator.CreateInstance needs the mod type to have a public parameterless constructor.
var mod = (IMod)Activator.CreateInstance(modType);
mod.OnLoad(new ModContext { ModRootPath = modDir, GameVersion = "17.28.0", ApiVersion = 1 });

var game = new GameState();
// The gate's centre, 10 + 3/2 by 0 + 2/2, is the (11.5, 1) the view is placed at.
game.Buildings.Add(new PlacedBuilding { DefId = "gate", X = 10, Y = 0, W = 3, H = 2, IsComplete = true });
game.Buildings.Add(new PlacedBuilding { DefId = "office", X = 6, Y = 6, W = 4, H = 3, IsComplete = true });
game.Buildings.Add(new PlacedBuilding { DefId = "depot", X = 13, Y = 8, W = 5, H = 4, IsComplete = true });
game.SetLogistics(LogisticsKind.Supplies, 40, 100);
game.SetLogistics(LogisticsKind.Consumables, 30, 80);
// 170 of 200 leaves a free share of 30/200 = 0.15, under the 0.25 above which
// Site3DView.MaterialsTripNeeded reports a trip.
game.SetLogistics(LogisticsKind.Materials, 170, 200);
game.SetLogistics(LogisticsKind.Fuel, 10, 50);

// Main's constructor sets Main.Instance, and SetActive finds the map from there at
// World/SiteMapView, so the names set below must keep that path.
var main = new Main();
// The trucks drive in from outside the gate, which stands at tile (11.5, 1).
var view = new Site3DView(game, 2) { Position = new Vector3(11.5f, 0f, 1f) };
main.AddChild(view);
var world = new Node { Name = "World" };
main.AddChild(world);
// The map starts suppressed to match the view, which starts active; SetActive later sets the flag
// to the new active state.
var map = new SiteMapView(game, new Font()) { CanvasSuppressed = true };
world.AddChild(map);

int messagesShown = 0;
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + string.Join(' ', words));
    switch (words[0])
    {
        // With any other word count these commands fall through to the default case. Enum.TryParse
        // also takes numbers: "9" passes it and then fails IsDefined, while "2" gives Materials.
        case "order" or "truck" when words.Length == 3:
            if (!Enum.TryParse(words[1], true, out LogisticsKind kind) || !Enum.IsDefined(kind))
                Console.WriteLine("unknown kind: " + words[1] + " (supplies, consumables, materials, fuel)");
            else if (!int.TryParse(words[2], out int amount) || amount <= 0)
                Console.WriteLine("not a positive number: " + words[2]);
            else if (words[0] == "order")
                game.PlaceSupplyOrder(kind, amount);
            else if (view.Trucks.FirstOrDefault(t => t.WaitingForDispatch) is GateTruck3D truck)
                truck.Dispatch(LogisticsMeta.Name(kind), LogisticsMeta.Key(kind), amount, new Color(1f, 1f, 1f));
            else
                Console.WriteLine("error: no truck waits for dispatch");
            break;
        case "2d": view.SetActive(false); break;
        case "3d": view.SetActive(true); break;
        case "rebuild": view.RebuildStatic(); break;
        // In Site3DView a locked gate holds only trucks in the wash phase, and the others keep
        // driving.
        case "lock": view.GateLocked = true; break;
        case "unlock": view.GateLocked = false; break;
        case "run" when words.Length == 2:
            if (!float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds <= 0f)
            {
                Console.WriteLine("not a positive number: " + words[1]);
                break;
            }
            // Frames are a fixed 1/30 s: run 1.5 gives 45 frames, while run 0.01 rounds to 0
            // frames and advances nothing.
            for (int frame = 0; frame < (int)MathF.Round(seconds * 30f); frame++) view._Process(1.0 / 30.0);
            foreach (var message in game.Messages.Skip(messagesShown)) Console.WriteLine("message: " + message);
            // Only messages added since the last run are printed.
            messagesShown = game.Messages.Count;
            Console.WriteLine("stock: " + game.LogisticsSummary());
            Console.WriteLine("trucks: " + string.Join(", ", view.Trucks.Select(t => t.IsOnTrip ? $"on a trip with {t.Cargo} x{t.CargoAmount}" : "waiting")));
            break;
        case "draw":
            // DrawCalls keeps growing across draws unless it is cleared.
            map.DrawCalls.Clear();
            map._Draw();
            Console.WriteLine(map.DrawCalls.Count == 0 ? "(nothing drawn)" : string.Join(Environment.NewLine, map.DrawCalls));
            break;
        // Unloading does not end the loop, and later commands still act on the host objects.
        case "unload": mod.OnUnload(); break;
        default: Console.WriteLine("unknown command: " + line.Trim()); break;
    }
}

Console.WriteLine("--- logistics2d.txt (this run) ---");
foreach (var logLine in File.ReadAllLines(logPath).Skip(logStart)) Console.WriteLine(logLine);
