/*
 * Tests that build a Site, which sets every kind to 10 of 100 and loads the mod, then drive its
 * Site3DView in fixed 1/30 s frames and check stock, supply orders, messages, trucks and map draw
 * calls. Site.Send dispatches a native truck directly. Most tests first call
 * View.SetActive(false), which also clears the map's CanvasSuppressed, because SetActive reaches
 * the map through Main.Instance. In Site3DView's own code a truck unloads after 13/4.2 + 4.6 +
 * 2.4/4.2, about 8.3 s of unlocked running. Disposing each Site unloads the mod and frees the
 * view.
 */
using System.Linq;
using SiteDirector;
using SiteDirector.Render3D;
using Xunit;
using static SiteDirector.LogisticsKind;

namespace Logistics2D.Tests
{
    public class LoadTests
    {
        [Fact]
        public void OnLoadPatchesTheSiteViewAndLogsReady()
        {
            using var site = new Site();
            Assert.Equal(4, site.Log.Split('\n').Count(l => l.Contains("patch ok")));
            Assert.Contains("ready.", site.Log);
            site.View.SetActive(false);
            site.Game.PlaceSupplyOrder(Supplies, 5);
            site.View._Process(0.1);
            // One 0.1 s frame in 2D is already enough to take the order off the queue.
            Assert.Equal(0, site.Game.SupplyOrderCount);
        }
    }

    public class Logistics2DTests
    {
        [Fact]
        public void SupplyOrderIsCommittedUsesFuelAndArrivesAfterItsEta()
        {
            using var site = new Site();
            site.Game.PlaceSupplyOrder(Supplies, 20);
            site.View.SetActive(false);
            // After 240 frames the order is committed and announced and fuel has gone from 10 to
            // 9, yet supplies are still 10 before the arrival.
            site.Run(8f);
            Assert.Equal(0, site.Game.SupplyOrderCount);
            Assert.Contains(site.Game.Messages, m => m.Contains("采购的补给 20"));
            Assert.Equal(9, site.Stock(Fuel));
            Assert.Equal(10, site.Stock(Supplies));
            site.Run(0.5f);
            Assert.Equal(30, site.Stock(Supplies));
        }

        [Fact]
        public void LockedGateFreezesTheTrip()
        {
            using var site = new Site();
            site.Game.PlaceSupplyOrder(Supplies, 20);
            site.View.SetActive(false);
            site.Run(1f);
            site.View.GateLocked = true;
            // The 1 s before the lock plus the 7.6 s after it make 8.6 s of running, past the
            // arrival that the test above puts between 8 and 8.5 s, so the 600 locked frames must
            // not count.
            site.Run(20f);
            Assert.Equal(10, site.Stock(Supplies));
            site.View.GateLocked = false;
            site.Run(7.6f);
            Assert.Equal(30, site.Stock(Supplies));
        }

        [Fact]
        public void ZeroFuelStillDispatchesAndAnnouncesIt()
        {
            using var site = new Site();
            site.Game.SetLogistics(Fuel, 0, 100);
            site.Game.PlaceSupplyOrder(Supplies, 20);
            site.View.SetActive(false);
            site.Run(9f);
            Assert.Contains(site.Game.Messages, m => m.Contains("燃料见底"));
            Assert.Equal(30, site.Stock(Supplies));
        }

        [Fact]
        public void FullWarehouseAnnouncesTheShortfall()
        {
            using var site = new Site();
            site.Game.SetLogistics(Supplies, 95, 100);
            site.Game.PlaceSupplyOrder(Supplies, 20);
            site.View.SetActive(false);
            site.Run(9f);
            // Room is 100 − 95 = 5, so stock stops at 100 and the message reports 5 of the 20.
            Assert.Equal(100, site.Stock(Supplies));
            Assert.Contains(site.Game.Messages, m => m.Contains("只卸下 5/20"));
        }

        [Fact]
        public void NewGameInstanceDropsTheOldTrip()
        {
            using var site = new Site();
            site.Game.PlaceSupplyOrder(Supplies, 20);
            site.View.SetActive(false);
            site.Run(1f);
            var game = new GameState();
            game.SetLogistics(Supplies, 10, 100);
            // Main.Instance is still the first site's Main, so this view's SetActive reaches that
            // site's map.
            var view = new Site3DView(game, 2);
            view.SetActive(false);
            // Only the new view runs here, for 300 frames or 10 s, and the old order must land in
            // neither warehouse.
            for (int frame = 0; frame < 300; frame++) view._Process(1.0 / 30.0);
            Assert.Equal(10, game.GetLogistics(Supplies));
            Assert.Equal(10, site.Stock(Supplies));
        }
    }

    public class SwitchTests
    {
        [Fact]
        public void To2DTakesOverTheFirstTruckAndSettlesTheOthersOnce()
        {
            using var site = new Site();
            site.Send(0, Fuel, 15);
            site.Send(1, Supplies, 10);
            site.Run(1f);
            // Both trucks are now 4.2 of their 13 approach units in. The switch lands truck 1's 10
            // supplies at once and requests one redraw, while truck 0's fuel only comes later.
            site.View.SetActive(false);
            Assert.Equal(20, site.Stock(Supplies));
            Assert.Equal(10, site.Stock(Fuel));
            Assert.Equal(1, site.Map.RedrawRequests);
            site.Run(9f);
            Assert.Equal(25, site.Stock(Fuel));
            site.View.SetActive(true);
            // 30 s back in 3D must change nothing, so no cargo is delivered twice.
            site.Run(30f);
            Assert.Equal(25, site.Stock(Fuel));
            Assert.Equal(20, site.Stock(Supplies));
        }

        [Fact]
        public void To3DHandsTheTripToAWaitingTruck()
        {
            using var site = new Site();
            site.Game.PlaceSupplyOrder(Supplies, 20);
            site.View.SetActive(false);
            site.Run(1f);
            site.View.SetActive(true);
            Assert.True(site.View.Trucks[0].IsOnTrip);
            Assert.Equal(20, site.View.Trucks[0].CargoAmount);
            Assert.Equal(10, site.Stock(Supplies));
            site.Run(15f);
            Assert.Equal(30, site.Stock(Supplies));
        }

        [Fact]
        public void To3DWithNoWaitingTruckDeliversAtOnce()
        {
            using var site = new Site();
            site.Send(0, Fuel, 15);
            site.Send(1, Supplies, 10);
            site.View.SetActive(false);
            // No frame runs between the two switches, so fuel reaches 10 + 15 = 25 through the
            // switches alone.
            site.View.SetActive(true);
            Assert.Equal(25, site.Stock(Fuel));
        }
    }

    public class RebuildTests
    {
        [Fact]
        public void InFlightCargoRidesARebuiltTruckFromItsOldPosition()
        {
            using var site = new Site();
            site.Send(0, Supplies, 20);
            site.Run(2f);
            // 60 frames of 0.14 units each move truck 0 from z = −13 to about −4.6, while a truck
            // that RebuildStatic creates starts at −13.
            var position = site.View.Trucks[0].Position;
            site.View.RebuildStatic();
            Assert.Equal(20, site.View.Trucks[0].CargoAmount);
            Assert.Equal(position, site.View.Trucks[0].Position);
            site.Run(30f);
            Assert.Equal(30, site.Stock(Supplies));
        }

        [Fact]
        public void InFlightCargoWithNoRebuiltTruckGoesIntoTheWarehouse()
        {
            using var site = new Site();
            site.Send(0, Supplies, 20);
            site.Run(2f);
            site.View.GateTruckCount = 0;
            site.View.RebuildStatic();
            // With no truck left, the 20 must be stored during RebuildStatic itself: 10 + 20 = 30.
            Assert.Equal(30, site.Stock(Supplies));
        }
    }

    public class MarkerTests
    {
        [Fact]
        public void MapDrawsTheTripMarkerOnlyWhileItShowsFloorZero()
        {
            using var site = new Site();
            site.Game.PlaceSupplyOrder(Supplies, 20);
            site.View.SetActive(false);
            site.Run(1f);
            // SetActive(false) cleared CanvasSuppressed, so this draw may show the marker, and
            // "S20" pairs the initial of Supplies with the 20 ordered.
            site.Map._Draw();
            Assert.Contains(site.Map.DrawCalls, c => c.StartsWith("rect "));
            Assert.Contains(site.Map.DrawCalls, c => c.StartsWith("string \"S20\""));
            site.Map.DrawCalls.Clear();
            site.Game.CurrentFloor = 1;
            site.Map._Draw();
            site.Game.CurrentFloor = 0;
            site.Map.CanvasSuppressed = true;
            site.Map._Draw();
            // Neither the floor-1 draw nor the suppressed one may add anything to the cleared
            // list.
            Assert.Empty(site.Map.DrawCalls);
        }

        [Fact]
        public void MapDrawsANativeTruckOnATripAtItsWorldPosition()
        {
            using var site = new Site();
            site.Send(0, Supplies, 20);
            site.Run(1f);
            site.View.SetActive(false);
            site.Map._Draw();
            var truck = site.View.Trucks[0].GlobalPosition;
            // The site leaves the view at the origin, so the truck sits at x 0 and z −13 + 30 ×
            // 0.14 = −8.8. At 32 per tile, the 24 × 14 card centred there starts at (−12, −281.6 −
            // 7 = −288.6).
            var card = new Godot.Rect2(new Godot.Vector2(truck.X * 32f - 12f, truck.Z * 32f - 7f), new Godot.Vector2(24f, 14f));
            Assert.Contains($"rect {card} rgba(0.16, 0.17, 0.19, 0.96)", site.Map.DrawCalls);
        }
    }

    public class UnloadTests
    {
        [Fact]
        public void AfterUnloadNothingIsDispatchedOrDelivered()
        {
            using var site = new Site();
            site.Mod.OnUnload();
            site.Game.PlaceSupplyOrder(Supplies, 20);
            site.View.SetActive(false);
            site.Run(10f);
            Assert.Equal(1, site.Game.SupplyOrderCount);
            Assert.Equal(10, site.Stock(Supplies));
        }
    }
}
