// Stand-in for the host game's state and 2D site map: a plain warehouse, supply orders, messages and
// buildings, doing the real bookkeeping; the map records its draw calls instead of rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using SiteDirector.Buildings;

namespace SiteDirector
{
    public enum LogisticsKind { Supplies, Consumables, Materials, Fuel }

    public static class LogisticsMeta
    {
        private static readonly string[] Names = { "补给", "耗材", "建材", "燃料" };
        public static string Name(LogisticsKind kind) => Names[(int)kind];
        public static string Key(LogisticsKind kind) => kind.ToString().ToLowerInvariant();
        public static string Short(LogisticsKind kind) => kind.ToString().Substring(0, 1);
        public static LogisticsKind FromKey(string key) => Enum.Parse<LogisticsKind>(key, ignoreCase: true);
    }

    public sealed class GameState
    {
        public readonly List<PlacedBuilding> Buildings = new List<PlacedBuilding>();
        public int CurrentFloor { get; set; }
        public readonly List<string> Messages = new List<string>();
        private readonly int[] _stock = new int[4];
        private readonly int[] _capacity = new int[4];
        private readonly List<(LogisticsKind Kind, int Amount)> _orders = new List<(LogisticsKind, int)>();

        public void SetLogistics(LogisticsKind kind, int stock, int capacity) { _stock[(int)kind] = stock; _capacity[(int)kind] = capacity; }
        public int GetLogistics(LogisticsKind kind) => _stock[(int)kind];
        public int GetCapacity(LogisticsKind kind) => _capacity[(int)kind];

        /// <summary>Stores what fits; room is the free room before storing.</summary>
        public int DeliverLogistics(LogisticsKind kind, int amount, out int room)
        {
            room = _capacity[(int)kind] - _stock[(int)kind];
            int stored = Math.Clamp(amount, 0, room);
            _stock[(int)kind] += stored;
            return stored;
        }

        public bool TryConsumeLogistics(LogisticsKind kind, int n)
        {
            if (n < 0 || _stock[(int)kind] < n) return false;
            _stock[(int)kind] -= n;
            return true;
        }

        public void PlaceSupplyOrder(LogisticsKind kind, int amount) => _orders.Add((kind, amount));
        public int SupplyOrderCount => _orders.Count;

        public bool TryPeekSupplyOrder(ref LogisticsKind kind, ref int amount)
        {
            if (_orders.Count == 0) return false;
            (kind, amount) = _orders[0];
            return true;
        }

        public void CommitSupplyOrder(LogisticsKind kind, int amount)
        {
            if (_orders.Count > 0 && _orders[0] == (kind, amount)) _orders.RemoveAt(0);
        }

        public void NotifyLogistics(string message) => Messages.Add(message);

        public string LogisticsSummary() =>
            string.Join(" ", Enum.GetValues<LogisticsKind>().Select(k => $"{LogisticsMeta.Name(k)} {GetLogistics(k)}/{GetCapacity(k)}"));
    }

    public class Main : Node
    {
        public static Main Instance { get; private set; }
        public Main() { Name = "Main"; Instance = this; }
    }
}

namespace SiteDirector.Autoload
{
    public static class SiteTheme
    {
        public static float Scale { get; set; } = 1f;
        public static int ScaleFont(int size) => (int)MathF.Round(size * Scale);
    }
}

namespace SiteDirector.Buildings
{
    public sealed class PlacedBuilding
    {
        public string DefId { get; set; }
        public int Floor { get; set; }
        public bool IsComplete { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }
}

namespace SiteDirector.UI
{
    public class SiteMapView : CanvasItem
    {
        private GameState _game;
        private Font _font;
        public bool CanvasSuppressed { get; set; }

        public SiteMapView(GameState game, Font font) { Name = "SiteMapView"; _game = game; _font = font; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _Draw() { }
    }
}
