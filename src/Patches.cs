/*
 * Harmony patches that take over site logistics while the 3D site view is inactive and the 2D plan
 * is shown. Apply resolves private fields and methods by reflection, then patches four methods:
 * Site3DView._Process, SetActive and RebuildStatic, and SiteMapView._Draw. Every patch does
 * nothing until _ready is set. In 2D, the _Process postfix runs Tick2D, which drives the native
 * dispatch countdowns, keeps at most one Trip as a set of countdowns, and deposits its cargo into
 * GameState when it arrives. Entering 2D turns in-transit native trucks into that Trip, while
 * leaving 2D hands an undelivered Trip back to a waiting native truck. A rebuild captures
 * in-transit cargo and re-dispatches it afterwards, and the map postfix draws a marker for either
 * a native truck or the Trip's synthesized position.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Godot;
using SiteDirector;
using SiteDirector.Autoload;
using SiteDirector.Buildings;
using SiteDirector.Render3D;
using SiteDirector.UI;

namespace Logistics2D
{
    /// <summary>
    /// 把物流搬到 2D 图纸层：2D 激活时由本类按原生节奏派车、到货入库。
    ///
    /// 设计边界：
    ///   - 3D 激活时原生物流照常，本类不插手；
    ///   - 切到 2D 时在途原生车被接管为 Trip（原生车 _delivered 挡住其入库）；
    ///   - 切回 3D 时 Trip 余量交还给等待派车的原生车，无车则直接入库；
    ///   - 重建场景时在途货物抄录并续运，绝不丢。
    /// 运输车标志直接画在 SiteMapView 上。
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// Shutdown unpatches by this id, so only the patches registered under it are removed.
        /// </summary>
        private const string HarmonyId = "council.logistics-2d";

        // ---- 反射缓存 ----
        private static AccessTools.FieldRef<Site3DView, GameState> _gameField;
        /// <summary>
        /// Both dispatch countdowns live on Site3DView itself; Tick2D reads and writes them in
        /// place, so 3D resumes from whatever values 2D left.
        /// </summary>
        private static AccessTools.FieldRef<Site3DView, float> _truckTimerField;
        private static AccessTools.FieldRef<Site3DView, float> _matsTimerField;
        private static AccessTools.FieldRef<Site3DView, List<GateTruck3D>> _trucksField;
        /// <summary>
        /// Setting this flag on a native truck is how the class stops that truck from depositing
        /// its cargo itself; both the handoff into 2D and the rebuild capture set it.
        /// </summary>
        private static AccessTools.FieldRef<GateTruck3D, bool> _deliveredField;
        /// <summary>
        /// Kept as a FieldInfo rather than a typed ref; PhaseOf converts the boxed value with
        /// Convert.ToInt32, so the field's exact type does not matter.
        /// </summary>
        private static FieldInfo _phaseField;
        private static AccessTools.FieldRef<SiteMapView, GameState> _mapGameField;
        /// <summary>
        /// Optional: stays null when the lookup fails, and DrawTruckMarker then skips the cargo
        /// label.
        /// </summary>
        private static AccessTools.FieldRef<SiteMapView, Font> _mapFontField;
        /// <summary>
        /// Optional: stays null when the lookup fails, and TruckSpeed then falls back to a default
        /// speed.
        /// </summary>
        private static AccessTools.FieldRef<GateTruck3D, float> _speedField;
        /// <summary>
        /// Filled and revalidated by ViewOf for map drawing, which has no Site3DView instance of
        /// its own.
        /// </summary>
        private static Site3DView _cachedView;

        // 每 tick 过门逻辑需要的 3D 私有方法。
        private static Func<Site3DView, bool> _cycleAllowed;
        private static MethodInfo _matsNeeded;  // (out int amount, out float demand)
        private static MethodInfo _demand;      // (out LogisticsKind kind, out int amount)

        /// <summary>
        /// Stays null when Apply aborts during reflection; Shutdown tolerates that with a
        /// null-conditional call.
        /// </summary>
        private static Harmony _harmony;
        // turbo-logistics 是否加载：首次真正接管时探测并缓存。
        private static bool _turbo;
        /// <summary>
        /// Makes EnsureTurbo probe only once; Shutdown does not reset it.
        /// </summary>
        private static bool _turboChecked;
        /// <summary>
        /// Set only at the very end of Apply, and cleared by Shutdown; every patched method returns
        /// immediately while it is false.
        /// </summary>
        private static bool _ready;

        // ---- 自管物流状态（2D 激活时使用）----
        private sealed class Trip
        {
            public LogisticsKind Kind;
            public int Amount;
            public float ToDeliver;   // 距离"到货入库"的剩余秒数
            public float ToFree;      // 距离"物流计时解控"的剩余秒数
            /// <summary>
            /// Set once the cargo has been deposited; the Trip then stays alive until ToFree runs
            /// out, so the marker can drive away and no new dispatch starts meanwhile.
            /// </summary>
            public bool Delivered;
            public float Elapsed;     // 已走过的秒数
            public float Approach;    // 场内 → 大门
            public float Wait;        // 洗车停留
            public float Cross;       // 穿门 → 工位
            public float Leave;       // 工位 → 场外
            /// <summary>
            /// Leave is excluded because only these three legs precede arrival; HandoffRealTrucks
            /// uses this to derive Elapsed from the time still remaining.
            /// </summary>
            public float Duration => Approach + Wait + Cross;   // 完整进场时长（切回 3D 用）
        }
        /// <summary>
        /// Tick2D starts a new dispatch only while this is null; any further in-transit trucks
        /// found at handoff are delivered at once instead.
        /// </summary>
        private static Trip _trip;           // 同一时刻最多一辆在途车
        /// <summary>
        /// Cargo and Key are copied from the native truck and passed back unchanged to Dispatch;
        /// for a direct delivery, the kind is recovered from Key through KindOf.
        /// </summary>
        private sealed class Saved
        {
            public string Cargo;
            public string Key;
            public int Amount;
            /// <summary>
            /// Restored onto the replacement truck, so the re-dispatched truck continues from where
            /// the old one was.
            /// </summary>
            public Vector3 Pos;
        }
        /// <summary>
        /// Filled by RebuildPrefix and consumed by RebuildPostfix, which always clears it; Rebind
        /// and Shutdown clear it too.
        /// </summary>
        private static readonly List<Saved> _captured = new List<Saved>();

        /// <summary>
        /// The view/game pair the 2D state belongs to; Rebind compares against it by reference.
        /// </summary>
        private static Site3DView _boundView;
        private static GameState _boundGame;
        /// <summary>
        /// Not reset by Shutdown, so the snapshot is written once per process.
        /// </summary>
        private static bool _firstTickLogged;       // 首次接管时打一行快照

        /// <summary>
        /// Required lookups come first and abort without creating a Harmony instance. That leaves
        /// nothing patched and _ready false. Optional pieces only log when missing.
        /// </summary>
        public static void Apply()
        {
            try
            {
                // FieldRefAccess throws on a missing field; the outer catch turns any such throw
                // into an abort before anything is patched.
                _gameField = AccessTools.FieldRefAccess<Site3DView, GameState>("_game");
                _truckTimerField = AccessTools.FieldRefAccess<Site3DView, float>("_truckDispatchTimer");
                _matsTimerField = AccessTools.FieldRefAccess<Site3DView, float>("_matsDispatchTimer");
                _trucksField = AccessTools.FieldRefAccess<Site3DView, List<GateTruck3D>>("_gateTrucks");
                _deliveredField = AccessTools.FieldRefAccess<GateTruck3D, bool>("_delivered");
                _phaseField = AccessTools.Field(typeof(GateTruck3D), "_phase");
                _mapGameField = AccessTools.FieldRefAccess<SiteMapView, GameState>("_game");
                // Nested try so a missing optional field is logged without aborting the required
                // ones.
                try { _mapFontField = AccessTools.FieldRefAccess<SiteMapView, Font>("_font"); }
                catch { Log.Write("note: SiteMapView._font 缺失，2D 车标不写货量文字"); }
                // 速度常量并非对所有版本存在，缺了就用默认（仅影响 2D 的车到位时点）
                try { _speedField = AccessTools.FieldRefAccess<GateTruck3D, float>("_speed"); }
                catch { Log.Write("note: GateTruck3D._speed 缺失，车速按默认值估算"); }
            }
            catch (Exception e) { Log.Write("ABORT: 反射取字段失败（游戏版本变了？）：" + e.Message); return; }

            // Compiled into an open-instance delegate, with the view as first argument, because it
            // is called on every 2D frame and on every map draw.
            var cycle = AccessTools.Method(typeof(Site3DView), "GateCycleAllowed", Type.EmptyTypes);
            if (cycle == null) { Log.Write("ABORT: GateCycleAllowed 找不到"); return; }
            _cycleAllowed = cycle.CreateDelegate<Func<Site3DView, bool>>();

            // These stay as MethodInfo because their out parameters are read back through Invoke's
            // argument array.
            _matsNeeded = AccessTools.Method(typeof(Site3DView), "MaterialsTripNeeded");
            _demand = AccessTools.Method(typeof(Site3DView), "TruckDemand");
            if (_matsNeeded == null || _demand == null) { Log.Write("ABORT: MaterialsTripNeeded / TruckDemand 找不到"); return; }

            // Only logged here; the _turbo value Tick2D uses is set later by EnsureTurbo.
            Log.Write("turbo-logistics detected (at load) = " + TurboLoaded());
            _harmony = new Harmony(HarmonyId);
            var process = AccessTools.Method(typeof(Site3DView), "_Process", new[] { typeof(double) });
            if (process == null) { Log.Write("ABORT: Site3DView._Process 找不到"); return; }
            // A postfix, so the native _Process runs first each frame; the postfix then returns at
            // once while the view is Active.
            _harmony.Patch(original: process, postfix: new HarmonyMethod(typeof(Patches), nameof(ProcessPostfix)));
            Log.Write("patch ok: Site3DView._Process (2D 接管)");

            // 切换结算：3D->2D 把在途车的货当场刷进 2D Trip；2D->3D 把 Trip 余量交还给原生车。
            var setActive = AccessTools.Method(typeof(Site3DView), "SetActive", new[] { typeof(bool) });
            // The remaining patches are optional: a missing target is logged, and only that
            // feature is lost.
            if (setActive == null) Log.Write("patch: SetActive not found");
            else
            {
                // A prefix, so it runs before the native SetActive changes Active and the native
                // trucks.
                _harmony.Patch(original: setActive, prefix: new HarmonyMethod(typeof(Patches), nameof(SetActivePrefix)));
                Log.Write("patch ok: Site3DView.SetActive (切换结算)");
            }

            // 重建场景前把在途货物抄成备忘录，重建后续到新车（或直发），整批补给绝不静默消失。
            var rebuild = AccessTools.Method(typeof(Site3DView), "RebuildStatic", Type.EmptyTypes);
            if (rebuild == null) Log.Write("patch: RebuildStatic not found");
            else
            {
                // The prefix captures cargo before the rebuild replaces the trucks; the postfix
                // re-dispatches onto the rebuilt truck list.
                _harmony.Patch(original: rebuild,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(RebuildPrefix)),
                    postfix: new HarmonyMethod(typeof(Patches), nameof(RebuildPostfix)));
                Log.Write("patch ok: Site3DView.RebuildStatic (在途续运)");
            }

            // 2D 车标：SiteMapView._Draw 后缀在大地图上画车。
            var mapDraw = AccessTools.Method(typeof(SiteMapView), "_Draw", Type.EmptyTypes);
            if (mapDraw == null) Log.Write("patch: SiteMapView._Draw not found");
            else
            {
                // A postfix, so the truck marker is drawn over the native map contents.
                _harmony.Patch(original: mapDraw, postfix: new HarmonyMethod(typeof(Patches), nameof(MapDrawPostfix)));
                Log.Write("patch ok: SiteMapView._Draw (2D 运输车标志)");
            }

            // Reached only when every required lookup and the _Process patch succeeded.
            _ready = true;
            Log.Write("ready. 2D 图纸下物流照常；切换不丢货；2D 车标已开。");
        }

        /// <summary>拆掉补丁、清运行态。</summary>
        public static void Shutdown()
        {
            // Any failure to unpatch is logged, and the static state below is cleared regardless.
            try { _harmony?.UnpatchAll(HarmonyId); } catch (Exception e) { Log.Write("FAILED: UnpatchAll: " + e.Message); }
            _harmony = null;
            // _turboChecked, _firstTickLogged, _cachedView and _statusClock are left as they are.
            _ready = false;
            _trip = null;
            _captured.Clear();
            _boundView = null;
            _boundGame = null;
        }

        /// <summary>首次真正接管（2D 激活）时才探测 turbo 旗标并缓存。</summary>
        private static void EnsureTurbo()
        {
            // The probe runs on the first Tick2D call, not at Apply; the result is cached for
            // every later tick and draw.
            if (_turboChecked) return;
            _turboChecked = true;
            _turbo = TurboLoaded();
            Log.Write("turbo-logistics (lazy) = " + _turbo);
        }

        /// <summary>turbo-logistics 的 dll 程序集名可能是 "TurboLogistics.Mod" 或 "turbo-logistics"，两者都匹配。</summary>
        private static bool TurboLoaded()
        {
            try
            {
                // Matches on assembly names only; any exception during the scan yields false.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string n = a.GetName().Name;   // 只看真实程序集名，不扫类型
                    if (n == "TurboLogistics.Mod" || n == "turbo-logistics") return true;
                }
            }
            catch { }
            return false;
        }

        // ================================================================
        //  门卡每帧
        // ================================================================

        private static void ProcessPostfix(Site3DView __instance, double delta)
        {
            // Every step is wrapped so an exception is logged once under the "process" key and
            // never escapes into the native frame.
            if (!_ready) return;
            try
            {
                if (__instance == null || !GodotObject.IsInstanceValid(__instance)) return;
                // Active true means the 3D view is current, so native logistics run untouched.
                if (__instance.Active) return;          // 3D 当前：原生照常，2D 睡眠
                var game = _gameField(__instance);
                if (game == null) return;
                // Rebinding first means a changed view or save resets the Trip before Tick2D can
                // advance it.
                Rebind(__instance, game);
                Tick2D(__instance, game, (float)delta);
            }
            catch (Exception e) { Log.Once("process", e); }
        }

        /// <summary>3D->2D：把在途原生车接管为 2D Trip；2D->3D：把 Trip 余量交给原生车。</summary>
        private static void SetActivePrefix(Site3DView __instance, bool on)
        {
            // `on` true means returning to 3D; because this is a prefix, the native switch has not
            // happened yet.
            if (!_ready) return;
            try
            {
                if (on)
                {
                    // 返回 3D：2D 自管的在途车交还给原生车（绝不丢货）。
                    if (_trip != null)
                    {
                        var game = _gameField(__instance);
                        // A delivered Trip has only its exit leg left, so it is simply dropped; an
                        // undelivered one is handed over.
                        if (game != null && !_trip.Delivered)
                        {
                            // Passing a null position lets the native truck start from where it
                            // is. When no truck is waiting for dispatch, the cargo is deposited
                            // directly.
                            if (!HandToRealTruck(__instance, game, LogisticsMeta.Name(_trip.Kind), LogisticsMeta.Key(_trip.Kind), _trip.Amount, null))
                                Deliver(game, _trip.Kind, _trip.Amount, "切回 3D（无车可派，直接入库）");
                        }
                        _trip = null;
                    }
                    Log.Write("退出 2D 图纸：原生车接管");
                }
                else
                {
                    // 进入 2D 图纸：接管物流调度。把已经在途的原生车当场刷成 2D Trip。
                    HandoffRealTrucks(__instance);
                    Log.Write("进入 2D 图纸：接管物流调度");
                }
                // Queuing a redraw makes the map drop the old marker immediately.
                ClearMapDraw(__instance);   // 切换瞬间让地图重画，清掉旧的车标
            }
            catch (Exception e) { Log.Once("setactive", e); }
        }

        /// <summary>重建场景前抄下在途车的货物。</summary>
        private static void RebuildPrefix(Site3DView __instance)
        {
            if (!_ready) return;
            // Cleared first so cargo captured for an earlier rebuild can never be re-sent.
            _captured.Clear();
            try
            {
                if (!__instance.Active) return;   // 2D 自管的 Trip 不在 _gateTrucks 里，重建后由 2D Tick 续接
                var trucks = _trucksField(__instance);
                if (trucks == null) return;
                for (int i = 0; i < trucks.Count; i++)
                {
                    var t = trucks[i];
                    if (t == null || !GodotObject.IsInstanceValid(t)) continue;
                    // Same filter as HandoffRealTrucks: only valid trucks on a trip carrying a
                    // non-empty key and a positive amount.
                    if (!t.IsOnTrip || string.IsNullOrEmpty(t.CargoKey) || t.CargoAmount <= 0) continue;
                    if (_deliveredField(t)) continue;                       // 已到货入库，无需续运
                    _captured.Add(new Saved { Cargo = t.Cargo, Key = t.CargoKey, Amount = t.CargoAmount, Pos = t.Position });
                    _deliveredField(t) = true;                              // 旧卡不再入库，只等释放
                }
                if (_captured.Count > 0) Log.Write("重建前抄下在途货物 x" + _captured.Count);
            }
            catch (Exception e) { Log.Once("rebuild-pre", e); }
        }

        /// <summary>重建完成后把抄录的货物续运（有车派车、无车直发）。</summary>
        private static void RebuildPostfix(Site3DView __instance)
        {
            // Nothing to do unless the prefix captured something, which happens only when the view
            // was Active.
            if (!_ready || _captured.Count == 0) return;
            try
            {
                var game = _gameField(__instance);
                // Each captured load goes to the first truck waiting for dispatch; if none is
                // waiting, or the handover fails, it is deposited directly under its KindOf kind.
                foreach (var c in _captured)
                {
                    if (game != null && HandToRealTruck(__instance, game, c.Cargo, c.Key, c.Amount, c.Pos))
                        Log.Write("重建续运 " + c.Cargo + " x" + c.Amount);
                    else if (game != null)
                        Deliver(game, KindOf(c.Key), c.Amount, "重建无车改直入");
                }
            }
            catch (Exception e) { Log.Once("rebuild-post", e); }
            finally { _captured.Clear(); }
        }

        /// <summary>
        /// A new view or game instance, meaning a new scene or save, discards the Trip and
        /// captures, which belonged to the old pair; the first bind logs nothing.
        /// </summary>
        private static void Rebind(Site3DView view, GameState game)
        {
            if (ReferenceEquals(_boundView, view) && ReferenceEquals(_boundGame, game)) return;
            if (_boundView != null) Log.Write("场景/存档切换：重置 2D 物流状态");
            _boundView = view;
            _boundGame = game;
            // 备忘录是瞬时的，换场景即归零，不存档
            _trip = null;
            // Captures are transient and never saved, so they go with the old binding.
            _captured.Clear();
        }

        /// <summary>2D 模式下跑一遍原生 Site3DView._Process 的物流部分。</summary>
        private static void Tick2D(Site3DView view, GameState game, float dt)
        {
            // A zero or negative delta advances nothing.
            if (dt <= 0f) return;
            // Caps a frame at 0.25 s, so a 1 s hitch moves countdowns by only 0.25 s.
            if (dt > 0.25f) dt = 0.25f;
            EnsureTurbo();   // 首次接管时再探测 turbo-logistics

            bool allowed = false;
            // If the gate check throws, the gate is treated as closed.
            try { allowed = _cycleAllowed(view); }
            catch (Exception e) { Log.Once("gate", e); }
            // One-shot snapshot of gate state, both countdowns, native truck count and stock on
            // the first 2D tick.
            if (!_firstTickLogged)
            {
                _firstTickLogged = true;
                try { var trucks = _trucksField(view); Log.Write($"[2D] 首次接管：gateOk={allowed} 轮询计时 truckT={_truckTimerField(view):F1}s matsT={_matsTimerField(view):F1}s 真车={(trucks == null ? 0 : trucks.Count)} 物流={game.LogisticsSummary()}"); } catch { }
            }

            // While a Trip exists, the dispatch countdowns are not touched, so they pause until
            // the Trip is freed.
            if (_trip != null)
            {
                // This return also skips StatusTick, so status lines stop while the truck is held.
                if (!allowed) return;                 // 被工位锁定：车停在大门外，等解锁再走（绝不漏到货）
                if (!_trip.Delivered)
                {
                    _trip.Elapsed += dt;
                    _trip.ToDeliver -= dt;
                    // Delivered is set right after Deliver, so the cargo is deposited exactly once
                    // even as ToDeliver keeps falling.
                    if (_trip.ToDeliver <= 0f) { Deliver(game, _trip.Kind, _trip.Amount, "2D 到货"); _trip.Delivered = true; }
                }
                _trip.ToFree -= dt;
                // The Trip is freed only after the exit leg; the next dispatch can then start on a
                // later tick.
                if (_trip.ToFree <= 0f) _trip = null;
                StatusTick(view, allowed, dt);
                return;
            }
            // With no Trip and the gate closed, the countdowns are not even decremented.
            if (!allowed) { StatusTick(view, allowed, dt); return; }   // 门控不放行：不计时也不派车

            // Working copies: the branches below adjust them, and they are written back to the
            // native fields at the end.
            float nextTruck = _truckTimerField(view) - dt;
            float nextMats = _matsTimerField(view) - dt;

            // 把原生的 3D 轮询节奏直接移植到 2D：
            //   ① 采购单一次只拿一单，直接遵从；
            //   ② 否则建材计时到点 -> 建材车；
            //   ③ 否则按缺口优先级派一车。
            // 在途车只发一辆。
            LogisticsKind orderKind = default; int orderAmount = 0;
            // A supply order is only peeked first, and committed only once StartTrip accepted it.
            // If StartTrip refuses, for example when amount is 0, control falls through to the
            // materials and regular checks.
            if (game.TryPeekSupplyOrder(ref orderKind, ref orderAmount) && StartTrip(view, game, orderKind, orderAmount, out var orderFuelStarved))
            {
                game.CommitSupplyOrder(orderKind, orderAmount);
                game.NotifyLogistics($"采购的{LogisticsMeta.Name(orderKind)} {orderAmount} 已装车，正在送往大门。");
                // A fuel-starved dispatch pushes both countdowns back by 15 s.
                if (orderFuelStarved) { nextTruck += 15f; nextMats += 15f; }
                // After an order, the regular-truck countdown is kept at no less than 6 s.
                if (nextTruck < 6f) nextTruck = 6f;
                Log.Write($"2D 发车[采购] {LogisticsMeta.Name(orderKind)} x{orderAmount} eta={_trip.ToDeliver:F1}s");
            }
            else if (nextMats <= 0f)
            {
                if (MatsNeeded(view, out var needAmount, out var demand) &&
                    StartTrip(view, game, LogisticsKind.Materials, needAmount, out var matsFuelStarved))
                {
                    // The higher the demand, the shorter the interval: demand 0.5 gives
                    // Lerp(70,16,0.5)=43 s plus 0 to 6 s of jitter.
                    nextMats = Mathf.Lerp(70f, 16f, demand) + GD.Randf() * 6f;
                    // The fuel penalty is added after the reset so that it delays both timers.
                    if (matsFuelStarved) { nextTruck += 15f; nextMats += 15f; }
                    Log.Write($"2D 发车[建材] x{needAmount} demand={demand:F2} next<={Shown(nextMats, 8f):F1}s");
                }
                else nextMats = 6f;   // 材料充足或没车可派：不空转
            }
            else if (nextTruck <= 0f)
            {
                // Falls back to Supplies, amount 0 and demand 0.1 when the reflected call fails.
                float demand = Demand(view, out var kind, out var amount);
                // If StartTrip refuses, nextTruck stays at or below zero, so this branch is tried
                // again on the next tick.
                if (StartTrip(view, game, kind, amount, out var fuelStarved))
                {
                    // Demand 0.5 gives Lerp(60,12,0.5)=36 s plus 0 to 8 s of jitter.
                    nextTruck = Mathf.Lerp(60f, 12f, demand) + GD.Randf() * 8f;
                    if (fuelStarved) { nextTruck += 15f; nextMats += 15f; }
                    Log.Write($"2D 发车[{LogisticsMeta.Name(kind)}] x{amount} demand={demand:F2} next<={Shown(nextTruck, 5f):F1}s");
                }
            }

            // turbo-logistics 在时把两个倒计时钳到较短的轮询周期内。
            if (_turbo)
            {
                // With turbo the countdowns are capped at 5 s and 8 s, so a 43 s materials
                // interval becomes 8 s.
                if (nextTruck > 5f) nextTruck = 5f;
                if (nextMats > 8f) nextMats = 8f;
            }

            // Written back to the native fields, so 3D continues from these values.
            _truckTimerField(view) = nextTruck;
            _matsTimerField(view) = nextMats;
            StatusTick(view, allowed, dt);
        }

        /// <summary>日志显示用：turbo 下把下次倒计时按轮询上限钳住，与实际等待一致。</summary>
        private static float Shown(float seconds, float cap) => _turbo ? Mathf.Min(seconds, cap) : seconds;

        /// <summary>低频排障打点：证明 2D tick 真的在跑、判定门/取值是否卡死、在途车状态。
        /// 15s 一行，不刷屏。</summary>
        private static float _statusClock;
        /// <summary>
        /// Only accumulates on ticks that call it; one line per 15 s of accumulated time.
        /// </summary>
        private static void StatusTick(Site3DView view, bool allowed, float dt)
        {
            _statusClock += dt;
            if (_statusClock < 15f) return;
            _statusClock = 0f;
            try
            {
                var trucks = _trucksField(view);
                Log.Write($"[2D] allowed={allowed} truckT={_truckTimerField(view):F1} " +
                          $"matsT={_matsTimerField(view):F1} trip={(_trip != null ? $"{LogisticsMeta.Name(_trip.Kind)}x{_trip.Amount} 到货{_trip.ToDeliver:F1}s" : "-")} " +
                          $"trucks={(trucks == null ? 0 : trucks.Count)}");
            }
            catch { }
        }

        /// <summary>自行起一辆"送货车"（2D Trip）。</summary>
        private static bool StartTrip(Site3DView view, GameState game, LogisticsKind kind, int amount, out bool fuelStarved)
        {
            fuelStarved = false;
            // A zero or negative amount starts nothing, and callers treat false as no dispatch.
            if (amount <= 0) return false;
            // 非燃料车每趟耗 1 燃料；燃料见底时照样发车，但由调用方推迟下次派车。
            if (kind != LogisticsKind.Fuel)
            {
                // Only non-fuel trips spend fuel, one unit when any is in stock; with none in
                // stock the trip still starts, and fuelStarved reports it.
                if (game.GetLogistics(LogisticsKind.Fuel) > 0) game.TryConsumeLogistics(LogisticsKind.Fuel, 1);
                else
                {
                    fuelStarved = true;
                    game.NotifyLogistics("燃料见底，补给车只能压低出车频率。");
                }
            }

            // With the default speed of 4.2: approach ≈ 3.10 s, cross ≈ 0.57 s, leave ≈ 3.10 s, so
            // arrival comes at ≈ 8.27 s and the Trip is freed at ≈ 11.36 s.
            float speed = TruckSpeed(view);
            float approach = 13f / speed;     // 2D：场内 → 大门
            float wait = 4.6f;                // 2D：洗车停留
            float cross = 2.4f / speed;       // 2D：穿门 → 工位
            float leave = 13f / speed;        // 2D：工位 → 场外
            float eta = wait + approach + cross;
            // ToFree counts down alongside ToDeliver, so once delivered it still holds about
            // `leave` seconds.
            _trip = new Trip { Kind = kind, Amount = amount, ToDeliver = eta, ToFree = eta + leave, Delivered = false, Elapsed = 0f,
                               Approach = approach, Wait = wait, Cross = cross, Leave = leave };
            return true;
        }

        /// <summary>
        /// Reads the speed of the first native truck in the list as a sample for all trips.
        /// </summary>
        private static float TruckSpeed(Site3DView view)
        {
            try
            {
                var trucks = _trucksField(view);
                if (trucks != null && trucks.Count > 0)
                {
                    var t = trucks[0];
                    if (t != null && GodotObject.IsInstanceValid(t) && _speedField != null)
                    {
                        float sp = _speedField(t);
                        // Values of 0.5 or less, or any failure to read, fall through to the
                        // defaults.
                        if (sp > 0.5f) return sp;
                    }
                }
            }
            catch { }
            // _speed 取不到时按默认估算：turbo 下 12.6 u/s，否则 4.2 u/s
            return _turbo ? 12.6f : 4.2f;
        }

        /// <summary>2D 接管瞬间把在途中的原生车当场刷成 Trip，原生车不再自行入库。</summary>
        private static void HandoffRealTrucks(Site3DView view)
        {
            try
            {
                // The native truck list can hold trucks already mid-trip when 2D takes over.
                var trucks = _trucksField(view);
                var game = _gameField(view);
                if (trucks == null || game == null) return;
                Rebind(view, game);   // bind before taking over, so the first 2D frame keeps the trip
                for (int i = 0; i < trucks.Count; i++)
                {
                    var t = trucks[i];
                    if (t == null || !GodotObject.IsInstanceValid(t)) continue;
                    if (!t.IsOnTrip || string.IsNullOrEmpty(t.CargoKey) || t.CargoAmount <= 0) continue;
                    if (_deliveredField(t)) continue;
                    // An unrecognized key is treated as Materials by KindOf.
                    var kind = KindOf(t.CargoKey);
                    float speed = TruckSpeed(view);
                    float approach = 13f / speed, wait = 4.6f, cross = 2.4f / speed, leave = 13f / speed;
                    // 按原生 phase 推算剩余到货时间
                    float phaseLeft;
                    // Phase 1 at speed 4.2 leaves wait+cross = 4.6+0.57 ≈ 5.17 s; phases 3 and
                    // above take the default and settle after 0.6 s.
                    switch (PhaseOf(t))
                    {
                        case 0: phaseLeft = approach + wait + cross; break;   // 还在场内，整段都剩
                        case 1: phaseLeft = wait + cross; break;               // 正在洗车停留
                        case 2: phaseLeft = cross; break;                      // 已穿门，正往工位走
                        default: phaseLeft = 0.6f; break;                      // 已在工位或已到，立刻结算
                    }
                    // Set before the branch below, so even a truck delivered directly here never
                    // deposits its cargo a second time.
                    _deliveredField(t) = true;   // 把原生车关掉，2D 这边自己接管"到货入库"
                    // Only the first eligible truck becomes the Trip; any other in-transit truck
                    // is deposited immediately.
                    if (_trip == null)
                    {
                        _trip = new Trip { Kind = kind, Amount = t.CargoAmount, ToDeliver = phaseLeft, ToFree = phaseLeft + leave, Delivered = false,
                                           Approach = approach, Wait = wait, Cross = cross, Leave = leave };
                        // Phase 1 gives Duration−5.17 ≈ 3.10 s, equal to Approach, so the
                        // synthesized marker starts at the gate.
                        _trip.Elapsed = Mathf.Max(0f, _trip.Duration - phaseLeft);
                        Log.Write($"接手在途车 {LogisticsMeta.Name(kind)} x{t.CargoAmount} phase={PhaseOf(t)} 剩余约 {phaseLeft:F1}s");
                    }
                    else
                    {
                        Deliver(game, kind, t.CargoAmount, "第二辆在途，直接结算");
                    }
                }
            }
            catch (Exception e) { Log.Once("handoff", e); }
        }

        /// <summary>把货物交给一辆等待派车的原生车。</summary>
        private static bool HandToRealTruck(Site3DView view, GameState game, string cargo, string key, int amount, Vector3? pos)
        {
            // Any exception is logged once and reported as false, so callers deposit the cargo
            // directly.
            try
            {
                var trucks = _trucksField(view);
                if (trucks == null) return false;
                for (int i = 0; i < trucks.Count; i++)
                {
                    var t = trucks[i];
                    if (t == null || !GodotObject.IsInstanceValid(t)) continue;
                    if (!t.WaitingForDispatch) continue;  // 可能有多辆在等派车，第一辆即可
                    // The marker color is derived from the key, not from the cargo name.
                    t.Dispatch(cargo, key, amount, CargoColor(KindOf(key)));
                    // Only re-dispatch after a rebuild passes a position; the switch back to 3D
                    // passes null.
                    if (pos.HasValue) t.Position = pos.Value;
                    return true;
                }
            }
            catch (Exception e) { Log.Once("hand-to-truck", e); }
            return false;
        }

        /// <summary>
        /// On failure this returns 0, which the handoff treats as the full trip still remaining.
        /// </summary>
        private static int PhaseOf(GateTruck3D truck)
        {
            try { return Convert.ToInt32(_phaseField.GetValue(truck)); }
            catch { return 0; }
        }

        /// <summary>
        /// Amounts of zero or less are ignored. A partial unload notifies the player about storage
        /// capacity, and the shortfall is not retried.
        /// </summary>
        private static void Deliver(GameState game, LogisticsKind kind, int amount, string tag)
        {
            try
            {
                if (amount <= 0) return;
                int delivered = game.DeliverLogistics(kind, amount, out int room);
                if (delivered < amount) game.NotifyLogistics($"{LogisticsMeta.Name(kind)}只卸下 {delivered}/{amount}，仓库容量不足。");
                Log.Write($"{tag}: {LogisticsMeta.Name(kind)} x{delivered}/{amount} room={room}");
            }
            catch (Exception e) { Log.Once("deliver", e); }
        }

        /// <summary>反射调用原生 MaterialsTripNeeded（amount/demand 走 out 参数）。</summary>
        private static bool MatsNeeded(Site3DView view, out int amount, out float demand)
        {
            // The outs are zeroed first, so failure returns false with amount 0 and demand 0.
            amount = 0; demand = 0f;
            try
            {
                // Boxed placeholders of the exact parameter types; reflection writes the out
                // values back into this array.
                object[] args = { 0, 0f };
                object r = _matsNeeded.Invoke(view, args);
                amount = (int)args[0]; demand = (float)args[1];
                // The pattern is false for null or any non-bool result.
                return r is true;
            }
            catch (Exception e) { Log.Once("matsneeded", e); return false; }
        }

        /// <summary>反射调用原生 TruckDemand，返回需求度（取不到按 0.1）。</summary>
        private static float Demand(Site3DView view, out LogisticsKind kind, out int amount)
        {
            kind = LogisticsKind.Supplies; amount = 0;
            try
            {
                // Placeholders match the out parameter types LogisticsKind and int.
                object[] args = { LogisticsKind.Supplies, 0 };
                object r = _demand.Invoke(view, args);
                kind = (LogisticsKind)args[0];
                amount = (int)args[1];
                // A non-float result also yields the default demand of 0.1.
                return r is float f ? f : 0.1f;
            }
            catch (Exception e) { Log.Once("demand", e); return 0.1f; }
        }

        /// <summary>按货物 key 反查物流种类；找不到时按建材处理。</summary>
        private static LogisticsKind KindOf(string key)
        {
            // 先匹配内置 key
            if (!string.IsNullOrEmpty(key))
            {
                // Compares the key against every enum value's key, ignoring case; an empty or
                // unmatched key falls through to Materials.
                foreach (LogisticsKind k in Enum.GetValues(typeof(LogisticsKind)))
                {
                    if (string.Equals(LogisticsMeta.Key(k), key, StringComparison.OrdinalIgnoreCase))
                        return k;
                }
            }
            return LogisticsKind.Materials;
        }

        /// <summary>
        /// Shared by native re-dispatch and the 2D marker, so both show the same color per kind.
        /// </summary>
        private static Color CargoColor(LogisticsKind kind)
        {
            switch (kind)
            {
                case LogisticsKind.Supplies: return new Color(0.62f, 0.90f, 0.45f, 1f);
                case LogisticsKind.Consumables: return new Color(0.45f, 0.95f, 0.85f, 1f);
                case LogisticsKind.Materials: return new Color(1f, 0.78f, 0.25f, 1f);
                case LogisticsKind.Fuel: return new Color(1f, 0.55f, 0.22f, 1f);
                // Covers kinds without a color of their own.
                default: return new Color(0.55f, 0.70f, 1f, 1f);
            }
        }

        // ================================================================
        //  2D 运输车标志（SiteMapView._Draw 后缀，复用原生绘制原语）
        // ================================================================

        private static void MapDrawPostfix(SiteMapView __instance)
        {
            if (!_ready || __instance == null || !GodotObject.IsInstanceValid(__instance)) return;
            try
            {
                // The map canvas is suppressed while the 3D scene is shown.
                if (__instance.CanvasSuppressed) return;          // 3D 场景下那张图是藏着的
                var game = _mapGameField(__instance);
                // Markers appear only on floor 0, where the gate route is computed.
                if (game == null || game.CurrentFloor != 0) return;
                var view = ViewOf();
                if (view == null) return;
                // In 3D the native trucks are visible on their own.
                if (view.Active) return;                          // 3D 模式：原生车自己可见

                // 正在跑的真实运输车：世界坐标 -> 2D 场景坐标（×32）
                GateTruck3D truck = null;
                // A valid native truck still on a trip with cargo takes precedence over the Trip;
                // only the first one in the list is drawn.
                var trucks = _trucksField(view);
                if (trucks != null)
                    for (int i = 0; i < trucks.Count; i++)
                    {
                        var t = trucks[i];
                        if (t == null || !GodotObject.IsInstanceValid(t)) continue;
                        if (!t.IsOnTrip || t.CargoAmount <= 0) continue;
                        truck = t;
                        break;
                    }

                // If the gate check throws, the marker is drawn as blocked.
                bool allowed = false; try { allowed = _cycleAllowed(view); } catch { }

                if (truck != null)
                {
                    var worldPos = truck.GlobalPosition;
                    // World X and Z are scaled by 32 into map pixels, with Z becoming the 2D y
                    // axis.
                    DrawTruckMarker(__instance, new Vector2(worldPos.X * 32f, worldPos.Z * 32f), KindOf(truck.CargoKey),
                        truck.CargoAmount, PhaseOf(truck) >= 3, truck.Paused || !allowed);
                    return;
                }

                // 2D 自管的替身车（路线：场外-大门-工位-场外）
                if (_trip == null) return;
                // Without a completed gate on floor 0 there is no route, and nothing is drawn.
                if (!TrySynthesizePos(game, out var px, out bool unloading)) return;
                // A delivered Trip keeps the thicker outline while it drives out.
                DrawTruckMarker(__instance, px, _trip.Kind, _trip.Amount, unloading || _trip.Delivered, !allowed);
            }
            catch (Exception e) { Log.Once("draw2d", e); }
        }

        /// <summary>
        /// Returns the cached view while it is still valid, otherwise looks up the World3D node
        /// under Main again.
        /// </summary>
        private static Site3DView ViewOf()
        {
            try
            {
                var main = Main.Instance;
                if (main == null || !GodotObject.IsInstanceValid(main)) { _cachedView = null; return null; }
                if (_cachedView != null && GodotObject.IsInstanceValid(_cachedView)) return _cachedView;   // 同一 3D 图实例可能被重建，失效后重查
                _cachedView = main.GetNodeOrNull<Site3DView>("World3D");
                return _cachedView;
            }
            catch { return null; }
        }

        private static void ClearMapDraw(Site3DView view)
        {
            try
            {
                // Each step tolerates a missing Main or map node; a failed lookup just skips the
                // redraw.
                Main.Instance?.GetNodeOrNull<SiteMapView>("World/SiteMapView")?.QueueRedraw();
            }
            catch { }
        }

        /// <summary>备忘录车的"假位置"：按门→工位的路线做插值 + 门口停顿。
        /// 仅用于 2D 图纸上的视觉，游戏逻辑全靠倒计时，不依赖这里。</summary>
        private static bool TrySynthesizePos(GameState game, out Vector2 px, out bool unloading)
        {
            px = Vector2.Zero; unloading = false;
            // Position is derived from the same countdowns the logic uses, never stored.
            if (!TryGateRoute(game, out var outside, out var gate, out var inside)) return false;

            var trip = _trip;
            // 到货前：场外开向门 → 门口停留 → 穿门到工位；到货后：工位开去场外。
            if (!trip.Delivered)
            {
                // At speed 4.2 the truck moves to the gate for the first 3.10 s, sits there until
                // 7.70 s, then crosses inward over 0.57 s. During the crossing it counts as
                // unloading.
                float elapsed = trip.Elapsed;
                if (elapsed < trip.Approach) px = outside.Lerp(gate, Mathf.Clamp(elapsed / Mathf.Max(0.01f, trip.Approach), 0f, 1f));
                else if (elapsed < trip.Approach + trip.Wait) px = gate;   // 洗车停留（2D 里停在门口待命）
                else { px = gate.Lerp(inside, Mathf.Clamp((elapsed - trip.Approach - trip.Wait) / Mathf.Max(0.01f, trip.Cross), 0f, 1f)); unloading = true; }
            }
            else
            {
                // ToFree equals Leave at delivery, giving fraction 0 at the inside point; it
                // reaches 1 at the outside point as ToFree hits 0.
                float leftFrac = 1f - Mathf.Clamp(trip.ToFree / Mathf.Max(0.01f, trip.Leave), 0f, 1f);
                px = inside.Lerp(outside, leftFrac);
            }
            return true;
        }

        /// <summary>门在 2D 图上的进出路线：从首层已完工建筑群中心指向门中心的方向，
        /// 打到门矩形边界，取场外 / 门口 / 场内三个点（×32 像素）。</summary>
        private static bool TryGateRoute(GameState game, out Vector2 outside, out Vector2 gate, out Vector2 inside)
        {
            outside = gate = inside = Vector2.Zero;
            PlacedBuilding gateB = null;
            float sx = 0f, sy = 0f; int n = 0;
            // Sums the centers of completed floor-0 buildings, gate included; if several gates
            // exist, the last one found is used.
            foreach (var b in game.Buildings)
            {
                if (b.Floor != 0 || !b.IsComplete) continue;
                sx += b.X + b.W * 0.5f; sy += b.Y + b.H * 0.5f; n++;
                if (b.DefId == "gate") gateB = b;
            }
            // No completed floor-0 gate means no route, and no marker.
            if (gateB == null) return false;
            Vector2 gateCenter = new Vector2(gateB.X + gateB.W * 0.5f, gateB.Y + gateB.H * 0.5f);
            Vector2 centroid = n > 0 ? new Vector2(sx / n, sy / n) : new Vector2(24f, 18f);
            var dirV = gateCenter - centroid;
            if (dirV.LengthSquared() < 0.01f) dirV = new Vector2(0f, 1f);   // 门在建群正中央：退化成 +Z
            var dir = dirV.Normalized();

            // 门矩形 AABB；从矩形中心沿 dir 打到边界
            float left = gateB.X, right = gateB.X + gateB.W, top = gateB.Y, bottom = gateB.Y + gateB.H;
            // Ray from the rectangle center to its edge: the smaller positive hit distance on the
            // X or Y side wins.
            float tExit = float.MaxValue;
            if (Mathf.Abs(dir.X) > 1e-4f) tExit = Mathf.Min(tExit, ((dir.X > 0f ? right : left) - gateCenter.X) / dir.X);
            if (Mathf.Abs(dir.Y) > 1e-4f) tExit = Mathf.Min(tExit, ((dir.Y > 0f ? bottom : top) - gateCenter.Y) / dir.Y);
            // If neither axis gave a usable hit, half the shorter side is used instead.
            if (tExit == float.MaxValue || tExit <= 0f) tExit = Mathf.Min(gateB.W, gateB.H) * 0.5f;
            Vector2 onRing = gateCenter + dir * tExit;
            // Gate at X=10,Y=0,W=4,H=2 with centroid (12,10): dir=(0,−1) and onRing=(12,0). That
            // gives outside (384,−192), gate (384,−14.4) and inside (384,28.8).
            outside = (onRing + dir * 6f) * 32f;
            gate = (onRing + dir * 0.45f) * 32f;
            inside = (onRing - dir * 0.9f) * 32f;
            return true;
        }

        /// <summary>运输车标志：深色实心卡片 + 货种色描边（一眼可辨货种）。
        /// unloading/blocked 控制外圈脉动/灰化。</summary>
        private static void DrawTruckMarker(SiteMapView map, Vector2 c, LogisticsKind kind, int amount, bool unloading, bool blocked)
        {
            // A 24×14 card centered on c, drawn with a shadow, a dark frame, a fill and a
            // cargo-colored outline.
            var tint = CargoColor(kind);
            var size = new Vector2(24f, 14f);
            var rect = new Rect2(c - size * 0.5f, size);
            // 阴影 + 外框
            map.DrawRect(new Rect2(rect.Position + new Vector2(1.5f, 2f), size), new Color(0f, 0f, 0f, 0.35f));
            map.DrawRect(rect.Grow(1f), new Color(0f, 0f, 0f, 0.55f));
            map.DrawRect(rect, blocked ? new Color(0.22f, 0.22f, 0.24f, 0.95f) : new Color(0.16f, 0.17f, 0.19f, 0.96f));
            // The unfilled rect is the outline, 2.6 px wide while unloading and 1.6 px otherwise;
            // blocked trucks use grey instead of the cargo color.
            map.DrawRect(rect, blocked ? new Color(0.62f, 0.62f, 0.64f, 0.95f) : tint, false, unloading ? 2.6f : 1.6f);
            // 轮胎示意
            map.DrawCircle(c + new Vector2(-6f, 5f), 2.2f, new Color(0.06f, 0.06f, 0.07f, 1f));
            map.DrawCircle(c + new Vector2(6f, 5f), 2.2f, new Color(0.06f, 0.06f, 0.07f, 1f));
            // 卸货时的脉冲外圈
            if (unloading && !blocked)
            {
                // t swings between 0 and 1 about every 0.7 s, growing the ring radius from 13 to
                // 15.5 and raising its alpha.
                float t = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() * 0.009f);
                map.DrawCircle(c, 13f + t * 2.5f, new Color(tint.R, tint.G, tint.B, 0.12f + 0.22f * t), false, 1.2f);
            }
            // 货量文字（取 SiteMapView 的 _font）
            var font = _mapFontField != null ? _mapFontField(map) : null;
            if (font != null && amount > 0)
            {
                // The theme-scaled size is never allowed below 8 px.
                int fontSize = Math.Max(8, SiteTheme.ScaleFont(9));
                string label = LogisticsMeta.Short(kind) + amount;
                var col = blocked ? new Color(0.72f, 0.72f, 0.74f, 0.95f) : tint.Lightened(0.3f);
                // The label background width is an estimate of (fontSize − 2) px per character plus
                // 6 px of padding, not a measured string width.
                map.DrawRect(new Rect2(c + new Vector2(13f, -7f), new Vector2(6f + label.Length * (fontSize - 2), fontSize + 3f)), new Color(0f, 0f, 0f, 0.45f));
                // Text starts 2 px inside the background rect; the +5 y offset is the baseline.
                map.DrawString(font, c + new Vector2(15f, 5f), label, HorizontalAlignment.Left, fontSize: fontSize, modulate: col);
            }
        }
    }
}
