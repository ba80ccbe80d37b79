using System;
using System.IO;
using Godot;
using Logistics2D;
using SiteDirector;
using SiteDirector.Buildings;
using SiteDirector.ModSDK;
using SiteDirector.Render3D;
using SiteDirector.UI;
using Xunit;

// The mod keeps static state and patches the host's methods: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logistics2D.Tests
{
    /// <summary>A small site as the game builds it, with the mod loaded through Entry.OnLoad; disposing unloads it.</summary>
    public sealed class Site : IDisposable
    {
        public readonly GameState Game = new GameState();
        public readonly Site3DView View;
        public readonly SiteMapView Map;
        public readonly Entry Mod = new Entry();
        private readonly string _root = Directory.CreateTempSubdirectory("logistics2d-").FullName;

        public Site()
        {
            Game.Buildings.Add(new PlacedBuilding { DefId = "gate", X = 10, Y = 0, W = 3, H = 2, IsComplete = true });
            Game.Buildings.Add(new PlacedBuilding { DefId = "depot", X = 8, Y = 8, W = 6, H = 4, IsComplete = true });
            foreach (var kind in Enum.GetValues<LogisticsKind>()) Game.SetLogistics(kind, 10, 100);
            var main = new Main();
            View = new Site3DView(Game, 2);
            main.AddChild(View);
            var world = new Node { Name = "World" };
            main.AddChild(world);
            Map = new SiteMapView(Game, new Font()) { CanvasSuppressed = true };
            world.AddChild(Map);
            Mod.OnLoad(new ModContext { ModRootPath = _root, GameVersion = "17.28.0", ApiVersion = 1 });
        }

        public string Log => File.ReadAllText(Path.Combine(_root, "logistics2d.txt"));
        public int Stock(LogisticsKind kind) => Game.GetLogistics(kind);

        public void Run(float seconds)
        {
            for (int frame = 0; frame < (int)MathF.Round(seconds * 30f); frame++) View._Process(1.0 / 30.0);
        }

        public void Send(int truck, LogisticsKind kind, int amount) =>
            View.Trucks[truck].Dispatch(LogisticsMeta.Name(kind), LogisticsMeta.Key(kind), amount, new Color(1f, 1f, 1f));

        public void Dispose()
        {
            Mod.OnUnload();
            View.Free();   // as the game frees its scene, so no later site sees this view
            Directory.Delete(_root, true);
        }
    }
}
