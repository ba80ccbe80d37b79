// Stand-in for the host game's 3D site view and its gate trucks: no 3D scene, only the trucks'
// trip through the gate (approach, wash, cross, unload, leave) and the view's own bookkeeping.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using SiteDirector.UI;

namespace SiteDirector.Render3D
{
    public class Site3DView : Node3D
    {
        private GameState _game;
#pragma warning disable CS0414 // the dispatch timers are read and written by the mod
        private float _truckDispatchTimer = 12f;
        private float _matsDispatchTimer = 20f;
#pragma warning restore CS0414
        private List<GateTruck3D> _gateTrucks = new List<GateTruck3D>();

        public bool Active { get; private set; } = true;
        public bool GateLocked { get; set; }
        public IReadOnlyList<GateTruck3D> Trucks => _gateTrucks;
        /// <summary>How many trucks a rebuilt scene has: as many as before unless the host changes it.</summary>
        public int GateTruckCount { get; set; }

        public Site3DView(GameState game, int trucks) { Name = "World3D"; _game = game; GateTruckCount = trucks; AddTrucks(trucks); }

        private void AddTrucks(int count)
        {
            for (int i = 0; i < count; i++)
            {
                var truck = new GateTruck3D { Name = "GateTruck" + i };
                _gateTrucks.Add(truck);
                AddChild(truck);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _Process(double delta)
        {
            if (!Active) return;
            foreach (var truck in _gateTrucks) truck.Advance((float)delta, GateLocked, _game);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool on)
        {
            Active = on;
            var map = Main.Instance?.GetNodeOrNull<SiteMapView>("World/SiteMapView");
            if (map != null) map.CanvasSuppressed = on;
        }

        /// <summary>Frees the trucks and puts GateTruckCount new waiting ones in their place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildStatic()
        {
            foreach (var truck in _gateTrucks) { RemoveChild(truck); truck.Free(); }
            _gateTrucks = new List<GateTruck3D>();
            AddTrucks(GateTruckCount);
        }

        private bool GateCycleAllowed() => !GateLocked;

        private float FreeShare(LogisticsKind kind, out int free)
        {
            free = _game.GetCapacity(kind) - _game.GetLogistics(kind);
            return _game.GetCapacity(kind) > 0 ? (float)free / _game.GetCapacity(kind) : 0f;
        }

        /// <summary>A materials trip is needed once the materials stock is below three quarters of capacity.</summary>
        private bool MaterialsTripNeeded(out int amount, out float demand)
        {
            demand = FreeShare(LogisticsKind.Materials, out amount);
            return demand > 0.25f;
        }

        /// <summary>The other kind with the largest free share of its capacity, and the room it has.</summary>
        private float TruckDemand(out LogisticsKind kind, out int amount)
        {
            var kinds = new[] { LogisticsKind.Supplies, LogisticsKind.Consumables, LogisticsKind.Fuel };
            kind = kinds.OrderByDescending(k => FreeShare(k, out _)).First();
            return FreeShare(kind, out amount);
        }
    }

    public class GateTruck3D : Node3D
    {
        private static readonly Vector3 Home = new Vector3(0f, 0f, -13f);
        // 0 approach, 1 wash at the gate, 2 cross to the work position, 3 at work, 4 leave.
        private int _phase;
        private float _left;
        private bool _delivered;
        private float _speed = 4.2f;

        public bool IsOnTrip { get; private set; }
        public bool WaitingForDispatch => !IsOnTrip;
        public bool Paused { get; private set; }
        public string Cargo { get; private set; }
        public string CargoKey { get; private set; }
        public int CargoAmount { get; private set; }

        public GateTruck3D() { Position = Home; }

        public void Dispatch(string cargo, string key, int amount, Color color)
        {
            Cargo = cargo; CargoKey = key; CargoAmount = amount;
            _phase = 0; _left = 13f; _delivered = false; IsOnTrip = true;
            Position = Home;
        }

        internal void Advance(float dt, bool gateLocked, GameState game)
        {
            if (!IsOnTrip) return;
            Paused = _phase == 1 && gateLocked;
            if (Paused) return;
            bool driving = _phase == 0 || _phase == 2 || _phase == 4;
            float step = driving ? _speed * dt : dt;
            _left -= step;
            if (driving) Position += new Vector3(0f, 0f, _phase == 4 ? -step : step);
            if (_left > 0f) return;
            switch (++_phase)
            {
                case 1: _left = 4.6f; break;
                case 2: _left = 2.4f; break;
                case 3:
                    if (!_delivered) game.DeliverLogistics(LogisticsMeta.FromKey(CargoKey), CargoAmount, out _);
                    _delivered = true;
                    _left = 1f;
                    break;
                case 4: _left = 13f; break;
                default:
                    IsOnTrip = false; Cargo = CargoKey = null; CargoAmount = 0;
                    Position = Home;
                    break;
            }
        }
    }
}
