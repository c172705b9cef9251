/*
 * Runs a real-time battle between two lists of Soldier records, from spawning their models to
 * handing the surviving rosters back through a callback. Build must run first; until it sets the
 * camera, Update does nothing. Each frame Update feeds unscaled time into AdvanceBattle, which
 * runs fixed 0.025 s steps of StepCombat: morale, trails, delayed missile hits, per-soldier Fight,
 * separation, damage, and collection of fled units. The route budget, the pending Impact list and
 * each soldier's IncomingDamage are shared across these calls, so a step's damage lands together.
 * An IMGUI owner calls DrawTroopLabels, DrawSelection and ReadMouse, and Finish reports losses
 * once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    public sealed class SandboxBattlefield : MonoBehaviour
    {
        /// <summary>
        /// A missile hit in flight: Attack queues it with Remaining set to the same flight time as
        /// the visible trail, and StepImpacts applies Damage when Remaining runs out, using the
        /// fortification factor for the target's position at arrival.
        /// </summary>
        private struct Impact
        {
            public Soldier Target;
            public float Remaining;
            public float Damage;
        }

        /// <summary>
        /// Missile hits not yet landed. StepCombat will not finish the battle while this list is
        /// non-empty, so arrows already in the air still count toward the result.
        /// </summary>
        private readonly List<Impact> _impacts = new(30);
        /// <summary>
        /// At most four FindRoute calls per simulation step. StepCombat resets the counter each
        /// step and TryRoute spends it; a unit that finds it spent keeps its Repath at or below
        /// zero or its PendingMove set, and so plans on a later step.
        /// </summary>
        private const int RouteBudget = 4;
        private int _routesLeft;

        /// <summary>
        /// Starts true. While true, ReadMouse, SelectAllTroops and HaltSelected return at once and
        /// friendly units run the same close-order logic in Fight as the enemy side.
        /// </summary>
        public bool Delegated { get; private set; } = true;
        public int BattleSpeed { get; private set; } = 1;
        /// <summary>
        /// Scaled real time not yet consumed by fixed 0.025 s steps; AdvanceBattle carries the
        /// leftover into the next frame.
        /// </summary>
        private float _stepRemainder;
        private readonly List<Soldier> _friendly = new(15);
        private readonly List<Soldier> _enemies = new(15);
        private readonly List<Material> _materials = new(5);
        private readonly List<Mesh> _scenery = new(2);
        /// <summary>
        /// A fixed pool of 24 trails. When all are busy LaunchShot draws nothing, but the matching
        /// Impact is still queued, so damage never depends on a free trail.
        /// </summary>
        private readonly Shot[] _shots = new Shot[24];
        /// <summary>
        /// Soldiers already removed from their army by ApplyDamage; StepFalling animates them and
        /// destroys their GameObject after 0.72 s.
        /// </summary>
        private readonly List<Soldier> _falling = new(30);
        /// <summary>
        /// Screen rectangles of labels already drawn in the current repaint, so later labels can
        /// look for a free slot.
        /// </summary>
        private readonly List<Rect> _labelPositions = new(30);
        /// <summary>
        /// Half extents of the field in battlefield-local units; IssueOrder clamps formations
        /// inside them and GroundUnderPointer accepts hits within them plus 0.5.
        /// </summary>
        private const float HalfWidth = 14f;
        private const float HalfDepth = 8f;
        /// <summary>
        /// In screen pixels: a left-button release closer than this to the press is a click,
        /// anything farther is a box selection.
        /// </summary>
        private const float DragThreshold = 8f;
        /// <summary>
        /// Minimum planar spacing Separate keeps between two soldiers, widened by 0.19 when either
        /// is mounted.
        /// </summary>
        private const float Separation = 0.82f;
        /// <summary>
        /// Distance along x from the centre: a soldier of the fortified side counts as inside the
        /// works when x times its side is at least 4.8.
        /// </summary>
        private const float FortificationLine = 4.8f;
        /// <summary>
        /// Height in GUI pixels of the strip at the top of the screen that is never treated as
        /// battlefield by input, hover or label placement.
        /// </summary>
        public const float ToolbarHeight = 112f;
        private GUIStyle _troopBadgeLabel;
        private MaterialPropertyBlock _flash;
        private Color _friendlyColor;
        private Color _enemyColor;
        private TacticalTerrain _terrain;
        private Camera _camera;
        private Mesh _ring;
        private GameObject _destination;
        private bool _selecting;
        private bool _engaged;
        private Vector2 _anchor;
        private Vector2 _cursor;
        /// <summary>
        /// Invoked once by Finish with the friendly remainder (on the field plus escaped), the
        /// enemy remainder and whether the player won.
        /// </summary>
        private System.Action<TroopRoster, TroopRoster, bool> _resolve;
        /// <summary>
        /// Rosters at the start, kept so Finish can report losses per kind.
        /// </summary>
        private TroopRoster _initialFriendly;
        private TroopRoster _initialEnemies;
        private string _friendlyLosses;
        private string _enemyLosses;
        /// <summary>
        /// True when the player defends or the defenders sortie; it marks the enemy side as
        /// advancing to meet, and Build sets _engaged so the enemy fights from the first step.
        /// </summary>
        private bool _enemyAdvances;
        /// <summary>
        /// Technology masks stored as long and cast to TechBits by HasTech; Fight picks the
        /// attacker mask for friendly soldiers and the defender mask for the enemy side.
        /// </summary>
        private long _attackerTechnology;
        private long _defenderTechnology;
        private ProvinceDevelopment.Fortification _fortification;
        private ProvinceAssault _assault;
        /// <summary>
        /// Side value (-1 friendly, +1 enemy) whose soldiers benefit from the fortification: -1
        /// when the player defends, otherwise +1.
        /// </summary>
        private int _fortifiedSide;
        /// <summary>
        /// Morale at or below 20 makes StepMorale start a rout.
        /// </summary>
        private const float RoutThreshold = 20f;
        /// <summary>
        /// A routing unit whose morale recovers to 40 rallies and takes orders again.
        /// </summary>
        private const float RallyThreshold = 40f;
        /// <summary>
        /// Below 45 a unit is shaken: Attack cuts its damage to 82%, and the label shows the shaken
        /// mark and a brass morale bar.
        /// </summary>
        private const float ShakenThreshold = 45f;
        /// <summary>
        /// Troops of units that fled off the field; they are added back to the survivors in reports
        /// and in the result passed to the callback.
        /// </summary>
        private TroopRoster _escapedFriendly;
        private TroopRoster _escapedEnemies;
        private ParticleSystem _dust;
        private ParticleSystem _splashes;
        private ParticleSystem _shieldChips;

        /// <summary>
        /// Status line shown by the owning UI; orders, routs, rallies and the end of the battle
        /// overwrite it.
        /// </summary>
        public string Status { get; private set; } = "AI 自动交战";
        /// <summary>
        /// Simulated seconds, advanced only by fixed steps, so it grows faster at higher
        /// BattleSpeed and stops while paused.
        /// </summary>
        public float Elapsed { get; private set; }

        public string StrengthReport
        {
            // Totals come from each soldier's health rounded up, so a unit with 0.2 left still
            // counts as 1k on the field.
            get
            {
                var allies = Survivors(_friendly);
                var enemies = Survivors(_enemies);
                return $"我军 {allies.Total}k 在阵 / {_escapedFriendly.Total}k 撤离 · 敌军 {enemies.Total}k 在阵 / {_escapedEnemies.Total}k 撤离";
            }
        }

        public string LossReport => _friendlyLosses + "\n" + _enemyLosses;

        /// <summary>
        /// Hands all friendly units back to the close-order AI: orders, routes and timers are
        /// cleared and Target is set to the current position so no stale move resumes. Delegated
        /// always ends true and each unit's Pursue is set so it chases whatever target
        /// ResolveTarget picks.
        /// </summary>
        public void SetDelegated(bool value)
        {
            value = true;
            Delegated = true;
            _selecting = false;
            _stepRemainder = 0f;
            foreach (var soldier in _friendly)
            {
                soldier.OrderedEnemy = soldier.CombatTarget = null;
                soldier.Moving = soldier.PendingMove = false;
                soldier.Route.Clear();
                soldier.Target = soldier.Root.localPosition;
                // Zeroing the think and repath timers makes ResolveTarget and the route planner
                // act on the very next step instead of waiting out a stagger.
                soldier.ContactTime = soldier.ThinkTime = soldier.Repath = soldier.GuardTime = 0f;
                soldier.Pursue = value;
            }

            if (!Finished)
            {
                Status = "AI 自动交战 · 战果由实际战斗结算";
            }
        }

        /// <summary>
        /// Has no effect once the battle is finished, and cancels any drag selection in progress so
        /// a release after unpausing does not select.
        /// </summary>
        public void TogglePause()
        {
            if (!Finished)
            {
                Paused = !Paused;
                _selecting = false;
            }
        }

        public void CycleSpeed()
        {
            // Cycles through 1, 2 and 4 times speed, then back to 1.
            BattleSpeed = BattleSpeed == 1 ? 2 : BattleSpeed == 2 ? 4 : 1;
        }

        /// <summary>
        /// Converts frame time into fixed 0.025 s steps. Input is clamped to 0.1 s and multiplied
        /// by BattleSpeed, and at most 16 steps run per call; for example 0.1 s at speed 4
        /// accumulates 0.4 s, exactly 16 steps. Once finished only the falling animation keeps
        /// running, at real speed.
        /// </summary>
        internal void AdvanceBattle(float seconds)
        {
            if (Paused)
            {
                return;
            }

            if (Finished)
            {
                // After the end no combat steps run, but soldiers still falling finish their
                // animation and are destroyed.
                StepFalling(Mathf.Clamp(seconds, 0f, 0.1f));
                return;
            }

            _stepRemainder += Mathf.Clamp(seconds, 0f, 0.1f) * BattleSpeed;
            int guard = 16;
            // Stops early if a step finishes the battle, leaving any remainder unused.
            while (_stepRemainder >= 0.025f && guard-- > 0 && !Finished)
            {
                _stepRemainder -= 0.025f;
                Elapsed += 0.025f;
                // Falling runs before combat so soldiers killed in this step start their animation
                // on the next one.
                StepFalling(0.025f);
                StepCombat(0.025f);
            }

            // After 900 simulated seconds the attack ends as a loss for the player through
            // Retreat.
            if (!Finished && Elapsed >= 900f)
            {
                Retreat();
                Status += " · 交战超时，攻势结束";
            }
        }

        /// <summary>
        /// Selects every friendly unit that is neither routing nor withdrawn and recounts
        /// SelectedCount from scratch rather than adjusting it.
        /// </summary>
        public void SelectAllTroops()
        {
            if (Delegated)
            {
                return;
            }

            SelectedCount = 0;
            foreach (var soldier in _friendly)
            {
                soldier.Selected = !soldier.Routing && !soldier.Withdrawn;
                if (soldier.Ring != null)
                {
                    soldier.Ring.SetActive(soldier.Selected);
                }

                if (soldier.Selected)
                {
                    SelectedCount++;
                }
            }
        }

        /// <summary>
        /// Stops selected, non-routing units where they stand: routes and orders are cleared and
        /// Pursue set false, so without close orders they only strike enemies that come into range.
        /// </summary>
        public void HaltSelected()
        {
            if (Delegated)
            {
                return;
            }

            foreach (var soldier in _friendly)
            {
                if (soldier.Selected && !soldier.Routing)
                {
                    soldier.Moving = soldier.PendingMove = soldier.Pursue = false;
                    soldier.OrderedEnemy = soldier.CombatTarget = null;
                    soldier.Route.Clear();
                    soldier.Target = soldier.Root.localPosition;
                    soldier.ContactTime = 0f;
                    soldier.Repath = soldier.ThinkTime = 0f;
                }
            }

            // _destination is created in Build, so this requires Build to have run.
            _destination.SetActive(false);
            Status = "所选部队停止追击，就地迎战";
        }

        /// <summary>
        /// One fixed step. Morale runs first so a unit that breaks now flees in Fight; shots and
        /// impacts before Fight so landed arrows join this step's damage. Friendly units act first
        /// and may set _engaged, which lets the enemy act in the same step. Separation follows all
        /// movement, and damage is applied only after every attack so both sides hit
        /// simultaneously.
        /// </summary>
        private void StepCombat(float dt)
        {
            _routesLeft = RouteBudget;
            StepMorale(_friendly, _enemies, dt);
            StepMorale(_enemies, _friendly, dt);
            StepShots(dt);
            StepImpacts(dt);
            // Remembers whether contact existed before the friendly pass, so the contact message
            // is posted only on the step contact first happens.
            var attackerStarted = _engaged;
            foreach (var soldier in _friendly)
            {
                Fight(soldier, _friendly, _enemies, false, dt);
            }

            if (_engaged && !attackerStarted)
            {
                Status = "交战中 · 右键地面调整站位，右键敌军改换目标";
            }
            if (_engaged)
            {
                foreach (var soldier in _enemies)
                {
                    Fight(soldier, _enemies, _friendly, true, dt);
                }
            }
            else
            {
                // Until contact the enemy side stands still and accumulates Brace, so legionaries
                // that wait are braced when the first charge arrives.
                foreach (var soldier in _enemies)
                {
                    soldier.Brace += dt;
                }
            }
            // Pairs within one army use sameSide true so each pair is handled once; the cross-army
            // pass checks every pair.
            Separate(_friendly, _friendly, true);
            Separate(_enemies, _enemies, true);
            Separate(_friendly, _enemies, false);
            ApplyDamage(_friendly);
            ApplyDamage(_enemies);
            CollectWithdrawn(_friendly, ref _escapedFriendly);
            CollectWithdrawn(_enemies, ref _escapedEnemies);
            // The battle ends when a side is empty and no missile is still in flight; it counts as
            // won only if the enemy is gone and friendly units remain, so mutual destruction is a
            // loss.
            if ((_friendly.Count == 0 || _enemies.Count == 0) && _impacts.Count == 0)
            {
                Finish(_enemies.Count == 0 && _friendly.Count > 0);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. Impact is a struct, so the
        /// decremented copy must be written back to keep the countdown.
        /// </summary>
        private void StepImpacts(float dt)
        {
            for (var i = _impacts.Count - 1; i >= 0; i--)
            {
                var impact = _impacts[i];
                impact.Remaining -= dt;
                // An impact is kept while time remains and its target lives; once the target dies
                // it falls through and is removed without dealing damage.
                if (impact.Remaining > 0f && impact.Target.Health > 0.001f)
                {
                    _impacts[i] = impact;
                    continue;
                }

                if (impact.Target.Health > 0.001f && !impact.Target.Withdrawn)
                {
                    // Ranged damage is reduced by the fortification factor of the target's side at
                    // the position it occupies when the arrow lands.
                    impact.Target.IncomingDamage += impact.Damage * FortificationFactor(
                        impact.Target.Side, impact.Target.Root.localPosition, true);
                    if (impact.Target.Kind == TroopKind.RomanLegionary)
                    {
                        ShieldEffect(impact.Target);
                    }
                }

                _impacts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Per-step behaviour of one soldier: counts down its timers, flees if routing, resolves a
        /// target, then attacks in range, follows a player route, or approaches the target, and
        /// finally updates brace, charge state and pose. Timers are reduced before the early
        /// returns, so dead or withdrawn soldiers still clear their hit flash.
        /// </summary>
        private void Fight(Soldier soldier, List<Soldier> allies, List<Soldier> opponents, bool defending, float dt)
        {
            soldier.Cooldown = Mathf.Max(0, soldier.Cooldown - dt);
            soldier.Animation = Mathf.Max(0, soldier.Animation - dt);
            soldier.ChargeStopped = Mathf.Max(0f, soldier.ChargeStopped - dt);
            if (soldier.Hit > 0)
            {
                soldier.Hit = Mathf.Max(0, soldier.Hit - dt);
                // When the hit flash has just expired, removing the property block returns the
                // renderers to their shared team material.
                if (soldier.Hit == 0)
                {
                    foreach (var renderer in soldier.ModelRenderers)
                    {
                        renderer.SetPropertyBlock(null);
                    }
                }
            }

            // Repath counts down here for every soldier, including routing ones whose Flee waits
            // for it to reach zero.
            soldier.Repath -= dt;
            if (soldier.Withdrawn || soldier.Health <= 0.001f)
            {
                return;
            }

            if (soldier.Routing)
            {
                Flee(soldier, allies, defending ? _defenderTechnology : _attackerTechnology, dt);
                return;
            }

            // closeOrdersActive marks AI-controlled behaviour: always for the enemy side, for
            // friendly units only while delegated. meetingPhase is _enemyAdvances for the enemy
            // side and true for the friendly side unless the player defends.
            var closeOrdersActive = defending || Delegated;
            var meetingPhase = defending ? _enemyAdvances : !_assault.PlayerDefends;
            var profile = TroopCatalog.Get(soldier.Kind);
            var position = soldier.Root.localPosition;
            // closeOrdersActive is passed as ResolveTarget's defending flag, so ordered targets
            // count only for player-controlled units and weighted target scoring only for
            // AI-controlled ones.
            var target = ResolveTarget(
                soldier, allies, opponents, profile, closeOrdersActive, dt);
            if (closeOrdersActive)
            {
                soldier.GuardTime += dt;
            }
            // A move ordered by IssueOrder is planned here; if the route budget is spent TryRoute
            // returns false and PendingMove stays set to retry next step.
            if (soldier.PendingMove && TryRoute(soldier, soldier.Target))
            {
                soldier.PendingMove = false;
            }

            var mounted = soldier.Kind == TroopKind.MongolHorseArchers;
            var technology = defending ? _defenderTechnology : _attackerTechnology;
            var hasTarget = target != null;
            // An AI unit meant to advance that has no target and whose contact timer has expired
            // marches toward a staging point at x = -Side times 9. Rows come from the slot: slot%5
            // of 0 to 4 gives z of -2.6, -1.3, 0, 1.3 and 2.6. ContactTime 1.6 holds that goal
            // before it is picked again.
            if (closeOrdersActive && meetingPhase && !hasTarget && soldier.ContactTime <= 0f)
            {
                // 未接触前先向敌方一侧推进择位，发现敌军后再转向迎击。
                var stagingRow = (soldier.Slot % 5 - 2) * 1.3f;
                soldier.Contact = _terrain.NearestWalkable(
                    new Vector3(-soldier.Side * 9.0f, 0f, stagingRow));
                soldier.ContactTime = 1.6f;
            }
            // With a target, AI units head for Contact, the target position captured at the last
            // think, while player units follow the target's live position; without a target the
            // goal is Contact.
            var movementGoal = hasTarget ? closeOrdersActive
                ? soldier.Contact
                : target.Root.localPosition : soldier.Contact;
            // Only mounted archers may strike while on a route; every other unit must stop moving
            // before an enemy in reach counts as in range.
            var inRange = hasTarget && InRange(position, target.Root.localPosition, profile) &&
                          (!soldier.Moving || mounted);
            // Aim eases toward 1 at six units per second while a missile unit has a target in
            // range, reaching full aim in about 1/6 s, and back to 0 otherwise.
            soldier.Aim = Mathf.MoveTowards(soldier.Aim, inRange && profile.Ranged ? 1f : 0f,
                dt * 6f);
            // Only the non-defending pass sets _engaged, either in range or within 3.1 with a
            // clear line; this is what wakes the enemy side in StepCombat.
            if (!defending && hasTarget && (inRange ||
                (TacticalTerrain.PlanarDistance(position, target.Root.localPosition) < 3.1f &&
                 _terrain.ClearSegment(position, target.Root.localPosition, false))))
            {
                _engaged = true;
            }
            var stepping = false;
            if (inRange)
            {
                // Mounted archers keep shooting while they continue along their route.
                Face(soldier.Root, target.Root.localPosition - position, dt);
                // A strike happens only when the cooldown has run out; Attack sets the next
                // cooldown.
                if (soldier.Cooldown <= 0f) Attack(soldier, target, profile, technology);
                if (mounted && soldier.Moving)
                {
                    // Mounted archers keep moving along their route while shooting; Moving drops
                    // to false when the route is used up.
                    stepping = FollowRoute(soldier, allies, technology, dt, false);
                    soldier.Moving = stepping;
                }
            }
            else if (soldier.Moving && !soldier.PendingMove)
            {
                // A player-ordered move proceeds with pursuing false, so riders get no charge
                // bonus and legionaries no slowdown on it.
                stepping = FollowRoute(soldier, allies, technology, dt, false);
                soldier.Moving = stepping;
            }
            else if (!soldier.PendingMove && ((hasTarget && soldier.Pursue) ||
                                              (closeOrdersActive && soldier.ContactTime > 0f)))
            {
                var contactDistance = TacticalTerrain.PlanarDistance(position, movementGoal);
                // An AI legionary that is not advancing to meet holds its ground while the goal is
                // more than 3.2 away, for 9 s of guard time inside the fortification or 4.5 s
                // outside, only turning to face.
                var heavyDefender = closeOrdersActive && !meetingPhase &&
                                    soldier.Kind == TroopKind.RomanLegionary &&
                                    soldier.GuardTime < (WithinFortification(soldier.Side, position) ? 9f : 4.5f);
                if (heavyDefender && contactDistance > 3.2f)
                {
                    // Heavy foot holds its ground for a while, but keeps the file oriented
                    // toward the approaching enemy.
                    Face(soldier.Root, movementGoal - position, dt);
                }
                else
                {
                    // AI melee cavalry with a target more than 3.6 away, within their first 5.5 s
                    // of guard time and outside narrow ground, aim for a flanking point instead of
                    // a frontal approach.
                    var flankAid = closeOrdersActive && profile.Mounted && !profile.Ranged &&
                                   hasTarget &&
                                   contactDistance > 3.6f && soldier.GuardTime < 5.5f &&
                                   !_terrain.Narrow(position);
                    // Replans only when the stagger timer has expired and budget remains, and then
                    // only if the route is used up, the flanking choice changed, or the goal moved
                    // more than 0.85 since the last plan.
                    if (soldier.Repath <= 0f && _routesLeft > 0 && (soldier.PathIndex >= soldier.Route.Count ||
                        soldier.Flanking != flankAid ||
                        TacticalTerrain.PlanarDistance(soldier.LastEnemyPosition, movementGoal) > 0.85f))
                    {
                        // The goal and flank state are recorded before routing so the checks above
                        // compare against the plan just made.
                        var goal = ApproachPosition(soldier, allies, movementGoal, profile, flankAid);
                        soldier.LastEnemyPosition = movementGoal;
                        soldier.Flanking = flankAid;
                        TryRoute(soldier, goal);
                    }
                    stepping = FollowRoute(soldier, allies, technology, dt, true);
                }
            }
            if (!stepping)
            {
                // Standing still bleeds off the charge run at 2.7 per second and builds brace; any
                // step resets Brace to 0, so a legion loses its brace as soon as it moves.
                soldier.ChargeRun = Mathf.Max(0, soldier.ChargeRun - dt * 2.7f);
                soldier.Brace += dt;
            }
            else
            {
                soldier.Brace = 0f;
            }
            soldier.Holding = !stepping;
            // Charging needs at least 2.6 units of run built up by FollowRoute on charge ground,
            // and only mounted melee units can charge.
            soldier.Charging = profile.Mounted && !profile.Ranged && soldier.ChargeRun >= 2.6f;
            var aimYaw = 0f;
            if (stepping && inRange && mounted)
            {
                // For a mounted archer shooting on the move, the target's bearing relative to its
                // facing turns the weapon, clamped to 62 degrees either side.
                var localDirection = Quaternion.Inverse(soldier.Root.localRotation) *
                                     (target.Root.localPosition - position);
                aimYaw = Mathf.Clamp(Mathf.Atan2(localDirection.x, localDirection.z) * Mathf.Rad2Deg,
                    -62f, 62f);
            }
            // Displacement is measured before Separate runs, so only the soldier's own stepping
            // drives the walking animation.
            var moved = (soldier.Root.localPosition - position).sqrMagnitude > 0.00001f;
            Pose(
                soldier, moved, defending || soldier.Pursue, aimYaw, dt);
        }

        /// <summary>
        /// Missile range and line of fire are delegated to the terrain. Melee needs planar distance
        /// within reach plus 0.06, a height difference under 0.95 and a clear segment.
        /// </summary>
        private bool InRange(Vector3 position, Vector3 target, TroopCatalog.Profile profile)
        {
            if (profile.Ranged)
            {
                return _terrain.WithinShot(position, target, profile.Reach);
            }

            // Combat contact is horizontal, with enough vertical tolerance to straddle
            // ordinary obstacle height changes.
            return TacticalTerrain.PlanarDistance(position, target) <= profile.Reach + 0.06f &&
                   Mathf.Abs(position.y - target.y) < 0.95f && _terrain.ClearSegment(position, target, false);
        }

        /// <summary>
        /// Returns the soldier's target. A live ordered enemy wins outright but only for
        /// player-controlled units. Otherwise the cached CombatTarget is kept until ThinkTime
        /// expires, dead or withdrawn targets are dropped at once, and a fresh choice comes from
        /// NearestEnemy.
        /// </summary>
        private Soldier ResolveTarget(
            Soldier soldier, List<Soldier> allies, List<Soldier> opponents, TroopCatalog.Profile profile,
            bool defending, float dt)
        {
            if (!defending && soldier.OrderedEnemy != null && soldier.OrderedEnemy.Health > 0.001f &&
                !soldier.OrderedEnemy.Withdrawn)
            {
                return soldier.OrderedEnemy;
            }

            // These countdowns are skipped while an ordered enemy is honoured above, so they
            // resume only once the order ends.
            soldier.ThinkTime -= dt;
            soldier.ContactTime -= dt;
            if (soldier.CombatTarget != null)
            {
                if (soldier.CombatTarget.Health <= 0.001f || soldier.CombatTarget.Withdrawn)
                {
                    soldier.CombatTarget = null;
                    soldier.ContactTime = 0f;
                    soldier.ThinkTime = 0f;
                    // A stationary unit that loses its target replans at once; a moving one keeps
                    // its current route.
                    if (!soldier.Moving)
                    {
                        soldier.Repath = 0f;
                    }
                }
            }

            if (soldier.ThinkTime > 0f)
            {
                return soldier.CombatTarget;
            }

            // The next decision is staggered by slot: slot 3 waits 0.24 + 3 times 0.037 = 0.351 s,
            // so neighbouring units do not all rethink on the same step.
            soldier.ThinkTime = 0.24f + (soldier.Slot % 5) * 0.037f;
            var position = soldier.Root.localPosition;
            var target = NearestEnemy(position, opponents, allies, soldier, profile, defending);
            if (target != null)
            {
                // Contact stores the target's position at decision time and stays the approach
                // goal for AI units for 3.5 s.
                soldier.Contact = target.Root.localPosition;
                soldier.ContactTime = 3.5f;
            }

            // Switching to a different target while standing forces a route to it on the next
            // planning chance.
            if (!ReferenceEquals(target, soldier.CombatTarget) && target != null && !soldier.Moving)
            {
                soldier.Repath = 0f;
            }
            soldier.CombatTarget = target;
            return target;
        }

        /// <summary>
        /// Picks the opponent with the lowest score, which is plain planar distance for
        /// player-controlled units. For AI units the score is adjusted: for example AI cavalry 5.0
        /// from an archer scores 5.0 - 1.65 = 3.35, and if two allies already target it, 3.35 +
        /// 0.84 = 4.19. Targets without a clear lane within 9.8 are skipped.
        /// </summary>
        private Soldier NearestEnemy(
            Vector3 position, List<Soldier> opponents, List<Soldier> allies, Soldier seeker,
            TroopCatalog.Profile profile, bool defending)
        {
            Soldier best = null;
            var bestDistance = float.PositiveInfinity;
            foreach (var enemy in opponents)
            {
                if (enemy.Withdrawn || enemy.Health <= 0.001f)
                {
                    continue;
                }

                var enemyPosition = enemy.Root.localPosition;
                var distance = TacticalTerrain.PlanarDistance(position, enemyPosition);
                if (defending)
                {
                    // A defensive line only chooses targets it has a clear lane to.
                    if (_terrain.Obstruction(position, enemyPosition, 9.8f) !=
                        TacticalTerrain.ShotObstruction.None)
                    {
                        continue;
                    }

                    var enemyProfile = TroopCatalog.Get(enemy.Kind);
                    if (profile.Mounted && !profile.Ranged && enemyProfile.Ranged)
                    {
                        // Melee cavalry prefer missile troops, legionaries prefer cavalry, and
                        // missile units prefer enemies they can already shoot.
                        distance -= 1.65f;
                    }
                    if (seeker.Kind == TroopKind.RomanLegionary && enemyProfile.Mounted)
                    {
                        distance -= 0.85f;
                    }

                    if (profile.Ranged && InRange(position, enemyPosition, profile))
                    {
                        distance -= 1.3f;
                    }

                    // Spread defenders over targets that allies are not already engaging.
                    foreach (var ally in allies)
                    {
                        if (!ReferenceEquals(ally, seeker) && ReferenceEquals(ally.CombatTarget, enemy))
                        {
                            distance += 0.42f;
                        }
                    }

                    // A small persistence bonus avoids switching between two equally close targets.
                    if (ReferenceEquals(enemy, seeker.CombatTarget))
                    {
                        distance -= 0.95f;
                    }
                }
                // Ties keep the earlier enemy in the list because the comparison is strict.
                if (distance < bestDistance)
                {
                    best = enemy;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Chooses where to stand to engage a target. A flanking rider first tries a lane beside
        /// it; otherwise eight candidate points around the target at striking distance are scored
        /// and the lowest wins. If none is walkable and in range, the nearest walkable point to the
        /// target itself is returned.
        /// </summary>
        private Vector3 ApproachPosition(
            Soldier soldier, List<Soldier> allies, Vector3 target, TroopCatalog.Profile profile, bool flank)
        {
            // Side -1 starts at angle PI, which places the point on the soldier's own side of the
            // target; slots spread around it by 0.52 rad for slot%9 from 0 to 8.
            var baseAngle = (soldier.Side < 0 ? Mathf.PI : 0f) + (soldier.Slot % 9 - 4) * 0.52f;
            var position = soldier.Root.localPosition;
            var sourceFortified = WithinFortification(soldier.Side, position);
            // Missile troops stand at 72% of their reach, melee at 1.16, just inside contact
            // range.
            var distance = profile.Ranged ? profile.Reach * 0.72f : 1.16f;
            var bestScore = float.PositiveInfinity;
            var fallback = _terrain.NearestWalkable(target);
            // A flanking rider heads for a clear charge lane beside the target.
            if (flank)
            {
                // Parity of the slot picks the flank; the lane lies 4.1 plus 0.37 per slot%3 from
                // the target in z, so slot 4 goes to +4.47, and 1.2 toward the rider's own side in
                // x, clamped to the field.
                var side = soldier.Slot % 2 == 0 ? 1 : -1;
                var sweep = new Vector3(
                    Mathf.Clamp(target.x + soldier.Side * 1.2f, -13f, 13f), 0f,
                    Mathf.Clamp(target.z + side * (4.1f + (soldier.Slot % 3) * 0.37f), -7.2f, 7.2f));
                var ground = _terrain.OnGround(sweep);
                if (_terrain.Walkable(ground) && _terrain.ChargeGround(ground) &&
                    TacticalTerrain.PlanarDistance(position, ground) > 1.4f)
                {
                    return ground;
                }
            }

            for (var attempt = 0; attempt < 8; attempt++)
            {
                // Offsets alternate around the base angle: 0, +0.48, -0.48, +0.96, -0.96, +1.44,
                // -1.44, +1.92.
                var offset = attempt == 0
                    ? 0f
                    : ((attempt + 1) / 2) * (attempt % 2 == 1 ? 0.48f : -0.48f);
                var direction = baseAngle + offset;
                var candidate = _terrain.OnGround(target + new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)) * distance);
                if (!_terrain.Walkable(candidate) || !InRange(candidate, target, profile))
                {
                    continue;
                }

                // Turning away from the preferred bearing costs 2 per radian and travel costs 0.12
                // per unit, so nearby points close to the base angle win.
                var score = Mathf.Abs(offset) * 2f + TacticalTerrain.PlanarDistance(position, candidate) * 0.12f;
                if (profile.Ranged)
                {
                    // Archers avoid shooting from woods and do not leave their fortification.
                    if (_terrain.At(candidate) == TacticalTerrain.Zone.Woods)
                    {
                        score += 1.9f;
                    }

                    if (sourceFortified && !WithinFortification(soldier.Side, candidate))
                    {
                        score += 3.2f;
                    }
                }

                if (profile.Mounted && !_terrain.ChargeGround(candidate))
                {
                    // Cavalry may still use ground unfit for a charge, but only as a last resort.
                    score += 1.3f;
                }
                // Any other ally standing at, or routing toward, a point within 1.04 of the
                // candidate adds FortificationLine (4.8) to its score, spreading units over
                // different spots.
                foreach (var ally in allies)
                {
                    if (!ReferenceEquals(ally, soldier) &&
                        TacticalTerrain.PlanarDistance(ally.PathIndex < ally.Route.Count
                                ? ally.RouteGoal
                                : ally.Root.localPosition, candidate) < 1.04f)
                    {
                        // Avoid spots that an ally already occupies or heads for.
                        score += FortificationLine;
                    }
                }

                if (score < bestScore)
                {
                    bestScore = score;
                    fallback = candidate;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Spends one unit of the step's route budget and fills soldier.Route through the terrain's
        /// planner, resetting progress. Returns false without touching the soldier when the budget
        /// is gone.
        /// </summary>
        private bool TryRoute(Soldier soldier, Vector3 goal)
        {
            if (_routesLeft <= 0)
            {
                return false;
            }
            _routesLeft -= 1;
            soldier.RouteGoal = goal;
            soldier.PathIndex = 0;
            // A slight stagger prevents an entire mob or rank adjusting on the same frame.
            soldier.Repath = 0.34f + (soldier.Slot % 5) * 0.045f;
            _terrain.FindRoute(soldier.Root.localPosition, goal,
                TroopCatalog.Get(soldier.Kind).Mounted, soldier.Route);
            return true;
        }

        /// <summary>
        /// Advances a soldier one step along Route and returns whether it is still travelling;
        /// false means no route remains. A unit blocked in a defile still returns true so it stays
        /// Moving. pursuing enables charge speed and the legion's slower advance.
        /// </summary>
        private bool FollowRoute(
            Soldier soldier, List<Soldier> allies, long technology, float dt, bool pursuing)
        {
            if (soldier.PathIndex >= soldier.Route.Count)
            {
                return false;
            }

            var profile = TroopCatalog.Get(soldier.Kind);
            var position = soldier.Root.localPosition;
            var index = soldier.PathIndex;
            // With a clear path there is no need to wait until an earlier corner is reached;
            // skip ahead rather than pausing at each grid point.
            for (var candidate = Mathf.Min(index + 3, soldier.Route.Count - 1); candidate > index; candidate--)
            {
                if (_terrain.ClearSegment(position, soldier.Route[candidate], true))
                {
                    index = candidate;
                    break;
                }
            }
            // Within 0.58 of a corner with a clear line to the next point, the unit moves on
            // without touching the corner.
            if (index + 1 < soldier.Route.Count && TacticalTerrain.PlanarDistance(position, soldier.Route[index]) < 0.58f &&
                _terrain.ClearSegment(position, soldier.Route[index + 1], false))
            {
                index++;
            }
            soldier.PathIndex = index;

            var delta = soldier.Route[index] - position;
            delta.y = 0f;
            var distance = delta.magnitude;
            // Within 0.11 the waypoint counts as reached; the soldier does not move on this step.
            if (distance < 0.11f)
            {
                soldier.PathIndex++;
                return soldier.PathIndex < soldier.Route.Count;
            }

            var direction = delta / distance;
            var sample = _terrain.OnGround(position + direction * Mathf.Min(distance, 0.55f));
            // Speed is the troop speed times the terrain factor sampled up to 0.55 ahead. For
            // example speed 2 on ground with factor 0.8 for a pursuing legionary gives 2 times 0.8
            // times 0.87 = 1.392, about 0.035 per 0.025 s step.
            var speed = profile.Speed * _terrain.TravelSpeed(position, sample, profile.Mounted);
            if (profile.Mounted && HasTech(technology, TechId.Riding))
            {
                speed *= 1.05f;
            }
            var charging = profile.Mounted && !profile.Ranged && pursuing &&
                           _terrain.ChargeGround(position);
            // The 16% charge bonus applies only after the run has built up to 2.6 units.
            if (charging && soldier.ChargeRun >= 2.6f)
            {
                speed *= 1.16f;
            }
            if (soldier.Kind == TroopKind.RomanLegionary && pursuing)
            {
                // Heavy kit slows the legion while driving into contact.
                speed *= 0.87f;
            }

            var step = Mathf.Min(distance, speed * dt);
            // advance is the x direction toward the route goal; the defile queueing below applies
            // only when the step heads mostly along x, which is how defiles run.
            var advance = Mathf.Sign(soldier.RouteGoal.x - position.x);
            if (direction.x * advance > 0.6f &&
                (_terrain.Narrow(position) || _terrain.Narrow(sample)))
            {
                // In a defile, do not walk into an ally ahead that moves the same way;
                // close up behind it and stop if necessary.
                foreach (var ally in allies)
                {
                    if (ReferenceEquals(ally, soldier) || ally.PathIndex >= ally.Route.Count)
                    {
                        continue;
                    }

                    var relation = ally.Root.localPosition - position;
                    var ahead = relation.x * advance;
                    // Only an ally 0.12 to 1.28 ahead along x, within 0.54 across, and itself
                    // still moving forward by more than 0.15 holds this soldier back.
                    if (ahead <= 0.12f || ahead > 1.28f ||
                        Mathf.Abs(relation.z) > 0.54f ||
                        (ally.RouteGoal.x - ally.Root.localPosition.x) * advance <= 0.15f)
                    {
                        continue;
                    }

                    // The step is cut so a gap of 0.94 (mounted) or 0.78 (foot) remains to that
                    // ally.
                    step = Mathf.Min(step, Mathf.Max(0f, ahead -
                        (profile.Mounted ? 0.94f : 0.78f)));
                }
                // Queued behind an ally, the unit loses its charge run but reports itself as still
                // travelling.
                if (step <= 0.002f)
                {
                    soldier.ChargeRun = 0f;
                    return true;
                }
            }

            var destination = _terrain.OnGround(position + delta * (step / distance));
            if (!_terrain.ClearSegment(position, destination, false))
            {
                // Never step partly through a corner or crate. Fall back toward the centre of
                // the current cell and let the next frame continue from there.
                destination = _terrain.OnGround(Vector3.MoveTowards(
                    position, _terrain.CellCenter(position), step));
                delta = destination - position;
            }
            // If even the fallback toward the cell centre is blocked, the soldier stays put this
            // step but still returns true so it tries again.
            if (_terrain.ClearSegment(position, destination, false))
            {
                soldier.Root.localPosition = destination;
                Face(soldier.Root, delta, dt);
                // The stride phase advances with distance, faster for rigs with IK feet (5.3) than
                // for hooves (3.9) or simple legs (3.5), matching each animation's step length.
                soldier.Stride += dt * speed * (soldier.Feet[0] != null ? 5.3f :
                    soldier.Hooves[0] != null ? 3.9f : 3.5f);
                // Charge run accumulates travelled distance up to 5 on charge ground and resets to
                // zero on any other step.
                soldier.ChargeRun = charging ? Mathf.Min(5f, soldier.ChargeRun + step) : 0f;
                if (step > 0.002f)
                {
                    FootEffect(soldier, destination, direction, dt, charging);
                }
            }
            return true;
        }

        /// <summary>
        /// Pushes overlapping soldiers apart in pairs. Each soldier moves at most 0.035 per step,
        /// or 0.13 when both hold, and at most 44% of the overlap. When only one holds it stays put
        /// and the other moves 1.65 times as far: an overlap of 0.2 gives min(0.035, 0.088) =
        /// 0.035, and the mover shifts 0.058.
        /// </summary>
        private void Separate(List<Soldier> first, List<Soldier> second, bool sameSide)
        {
            for (var i = 0; i < first.Count; i++)
            {
                for (var j = sameSide ? i + 1 : 0; j < second.Count; j++)
                {
                    var a = first[i];
                    var b = second[j];
                    var apart = a.Root.localPosition - b.Root.localPosition;
                    apart.y = 0f;
                    var desired = Separation;
                    if (TroopCatalog.Get(a.Kind).Mounted || TroopCatalog.Get(b.Kind).Mounted)
                    {
                        desired += 0.19f;
                    }

                    var distance = apart.magnitude;
                    if (distance >= desired)
                    {
                        continue;
                    }

                    // Two soldiers at the same spot are pushed apart along forward so the
                    // direction is never zero.
                    var direction = distance > 0.001f ? apart / distance : Vector3.forward;
                    // In a defile, two soldiers of one side that are both travelling are pushed
                    // apart across the corridor instead of along it, so the file keeps moving.
                    if (sameSide && (_terrain.Narrow(a.Root.localPosition) ||
                                     _terrain.Narrow(b.Root.localPosition)) &&
                        a.PathIndex < a.Route.Count && b.PathIndex < b.Route.Count)
                    {
                        // In a defile running along x, push the pair apart along z only.
                        var corridor = a.Route[a.PathIndex] - a.Root.localPosition;
                        corridor.y = 0f;
                        if (Mathf.Abs(corridor.x) > Mathf.Abs(corridor.z))
                        {
                            direction = direction.z < 0f ? Vector3.back : Vector3.forward;
                        }
                    }
                    var deficit = desired - distance;
                    // A holding unit keeps its place while a moving one absorbs the overlap.
                    var movement = Mathf.Min(a.Holding && b.Holding ? 0.13f : 0.035f, deficit * 0.44f);
                    var anchorA = a.Holding && !b.Holding;
                    var anchorB = b.Holding && !a.Holding;
                    var firstPosition = _terrain.OnGround(a.Root.localPosition +
                        direction * (anchorA ? 0f : movement * (anchorB ? 1.65f : 1f)));
                    var secondPosition = _terrain.OnGround(b.Root.localPosition -
                        direction * (anchorB ? 0f : movement * (anchorA ? 1.65f : 1f)));
                    // Each half of the push is applied only if it does not cross an obstacle, so
                    // one soldier may move while the other does not.
                    if (_terrain.ClearSegment(a.Root.localPosition, firstPosition, false))
                    {
                        a.Root.localPosition = firstPosition;
                    }
                    if (_terrain.ClearSegment(b.Root.localPosition, secondPosition, false))
                    {
                        b.Root.localPosition = secondPosition;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves one strike. Damage per strike is effective strength times power, technology and
        /// shaken factors, times the strike interval, times the kind matchup, divided by armour and
        /// cover. Melee damage is queued at once; missile damage waits for the flight time. A
        /// braced, facing legion turns a cavalry charge back onto the riders.
        /// </summary>
        private void Attack(Soldier source, Soldier target, TroopCatalog.Profile profile, long technology)
        {
            var choicePosition = source.Root.localPosition;
            var targetPosition = target.Root.localPosition;
            var toSource = choicePosition - targetPosition;
            toSource.y = 0f;
            // The target is facing the attacker when the attacker lies within about 66 degrees of
            // its forward direction (dot product at least 0.4).
            var facing = Vector3.Dot(target.Root.localRotation * Vector3.forward,
                toSource.normalized) >= 0.4f;
            var charging = profile.Mounted && !profile.Ranged &&
                           source.ChargeRun >= 2.6f && _terrain.ChargeGround(choicePosition);
            // A legion braces after holding still for 0.42 s, and only counts as braced against an
            // attacker it faces.
            var braced = target.Kind == TroopKind.RomanLegionary && target.Brace >= 0.42f &&
                         facing;
            // A shaken unit strikes with less weight.
            var damage = profile.Power * (source.Morale < ShakenThreshold ? 0.82f : 1f);
            if (!profile.Mounted && !profile.Ranged && HasTech(technology, TechId.Formations))
            {
                // Formations strengthen the ordinary foot line.
                damage *= 1.05f;
            }
            if (HasTech(technology, TechId.MilitaryAcademy))
            {
                // The military academy improves every unit.
                damage *= 1.08f;
            }
            // Damage scales with the strike interval while the cooldown equals it, so damage per
            // second does not depend on how often a kind strikes; the crossbow mechanism shortens
            // only the cooldown, adding about 11%.
            var interval = StrikeInterval(source.Kind);
            var protection = _terrain.Protection(choicePosition, targetPosition, profile.Ranged) *
                             TroopCatalog.Get(target.Kind).Armor *
                             (target.Kind == TroopKind.RomanLegionary && facing ? 1.2f : 1f);
            // A depleted unit still strikes as if it had 46% of its starting strength: strength 10
            // with 3 left hits as 4.6.
            var sourceStrength = Mathf.Max(source.Health, source.Strength * 0.46f);
            var type = AttackFactor(source.Kind, target.Kind);
            var hit = sourceStrength * damage * interval * type / protection;

            if (charging)
            {
                // A braced legion blunts a charge and hurts the riders.
                hit *= braced ? 0.42f : 1.63f;
                if (!braced && HasTech(technology, TechId.CavalrySignals))
                {
                    hit *= 1.08f;
                }

                if (braced)
                {
                    source.IncomingDamage += hit * 1.25f;
                    source.ChargeStopped = 1.2f;
                }

                if (braced)
                {
                    MoraleLoss(source, 8, "冲锋遭长枪迎击");
                }
                // Every delivered charge uses up the run, so a rider must build it again before
                // charging once more.
                source.ChargeRun = 0f;
            }

            source.Cooldown = source.Kind == TroopKind.SongCrossbow &&
                HasTech(technology, TechId.CrossbowMechanism) ? interval * 0.9f : interval;
            // A charge strike plays a longer animation (0.4 s) than a normal one (0.29 s); Pose
            // and PoseRig read this timer for the strike arc.
            source.Animation = charging ? 0.4f : 0.29f;
            if (charging)
            {
                source.ChargePose = 1f;
            }
            if (profile.Ranged)
            {
                if (source.Muzzle != null)
                {
                    // Turn the weapon toward the target before releasing.
                    var relative = Quaternion.Inverse(source.Root.localRotation) *
                                   (targetPosition - choicePosition);
                    source.ShotYaw = Mathf.Clamp(
                        Mathf.Atan2(relative.x, relative.z) * Mathf.Rad2Deg, -62f, 62f);
                    PoseEquipment(source, source.ShotYaw, 1f, true);
                }

                var muzzle = source.Muzzle != null ? source.Muzzle : source.Weapon;
                // The missile starts at the muzzle or weapon, converted into battlefield-local
                // space, or at a fixed height above the soldier if the model has neither.
                var from = muzzle != null
                    ? transform.InverseTransformPoint(muzzle.position)
                    : choicePosition + Vector3.up * (profile.Mounted ? 1.9f : 1.38f);
                // Flight time is planar distance over 16, at least 0.12 s: a target 8 away is hit
                // after 0.5 s.
                var flight = Mathf.Max(0.12f,
                    TacticalTerrain.PlanarDistance(choicePosition, targetPosition) / 16f);
                _impacts.Add(new Impact { Target = target, Remaining = flight, Damage = hit });
                LaunchShot(from, target, flight);
            }
            else
            {
                // A melee blow from the flank or rear costs the target 4 morale, or 8 if it came
                // from a charge.
                if (!facing)
                {
                    MoraleLoss(target, charging ? 8 : 4, charging ? "侧后遭骑兵冲锋" : "侧后受击");
                }
                target.IncomingDamage += hit * FortificationFactor(
                    target.Side, targetPosition, false);
                if (facing && target.Kind == TroopKind.RomanLegionary)
                {
                    ShieldEffect(target);
                }
            }
        }

        // Seconds between two strikes of a unit.
        internal static float StrikeInterval(TroopKind kind)
        {
            // Crossbows reload slowly; longbows shoot quickly.
            if (kind == TroopKind.SongCrossbow) return 1.72f;
            if (kind == TroopKind.EnglishLongbow) return 0.91f;
            return TroopCatalog.Get(kind).Ranged ? 1.09f : 0.74f;
        }

        /// <summary>
        /// Matchup multiplier; the first rule that fits wins: legionaries against any mounted unit,
        /// melee cavalry against foot missile troops, crossbows against armour above 1.1; every
        /// other pairing is 1.
        /// </summary>
        internal static float AttackFactor(TroopKind attacker, TroopKind defender)
        {
            var attack = TroopCatalog.Get(attacker);
            var guarded = TroopCatalog.Get(defender);
            if (attacker == TroopKind.RomanLegionary && guarded.Mounted) return 1.19f;
            if (attack.Mounted && !attack.Ranged && guarded.Ranged && !guarded.Mounted) return 1.31f;
            if (attacker == TroopKind.SongCrossbow && guarded.Armor > 1.1f) return 1.36f;
            return 1f;
        }

        /// <summary>
        /// Technology masks are stored as long and cast to TechBits for the lookup.
        /// </summary>
        private static bool HasTech(long mask, TechId id) => TechnologyTree.Has((TechBits)mask, id);

        /// <summary>
        /// Turns a model toward a planar direction at up to 520 degrees per second, 13 degrees per
        /// 0.025 s step; near-zero directions leave it unchanged.
        /// </summary>
        private static void Face(Transform model, Vector3 direction, float dt)
        {
            direction.y = 0;
            if (direction.sqrMagnitude > 0.0001f)
            {
                model.localRotation = Quaternion.RotateTowards(model.localRotation,
                    Quaternion.LookRotation(direction), 520f * dt);
            }
        }

        /// <summary>
        /// Animates one soldier from its movement and combat timers. Gait eases to 1 while stepping
        /// at 7 per second and ChargePose toward the charge state at 4 per second. Models with IK
        /// arms go through PoseRig; older rigs swing leg transforms directly here.
        /// </summary>
        private void Pose(Soldier soldier, bool stepping, bool advancing, float aimYaw, float dt)
        {
            var mounted = TroopCatalog.Get(soldier.Kind).Mounted;
            soldier.Gait = Mathf.MoveTowards(soldier.Gait, stepping ? 1 : 0, dt * 7f);
            soldier.ChargePose = Mathf.MoveTowards(soldier.ChargePose,
                soldier.Charging ? 1 : 0, dt * 4f);

            if (soldier.Arms[0] != null)
            {
                PoseRig(soldier, mounted, advancing, aimYaw);
                return;
            }

            // Simple legs swing up to 24 degrees on foot and 7 on a mount, scaled by gait so they
            // rest when still.
            var wave = Mathf.Sin(soldier.Stride) * (mounted ? 7f : 24f) * soldier.Gait;
            if (soldier.LeftLeg != null)
            {
                soldier.LeftLeg.localRotation = soldier.LeftRest * Quaternion.Euler(wave, 0, 0);
            }
            if (soldier.RightLeg != null)
            {
                soldier.RightLeg.localRotation = soldier.RightRest * Quaternion.Euler(-wave, 0, 0);
            }
            if (soldier.Visual != null)
            {
                var bodyAmplitude = mounted ? 0.035f + soldier.ChargePose * 0.035f : 0.018f;
                soldier.Visual.localPosition = soldier.VisualBase + Vector3.up *
                    (Mathf.Abs(Mathf.Sin(soldier.Stride)) * bodyAmplitude * soldier.Gait);
                // The hit timer rolls the body briefly: at most 0.16 times 24, about 3.8 degrees.
                soldier.Visual.localRotation =
                    Quaternion.Euler(-soldier.ChargePose * 5f, 0f, soldier.Hit * 24f) *
                    soldier.VisualRest;
            }
            for (var index = 0; index < soldier.MountLegs.Length; index++)
            {
                // At a walk legs 1 and 2 run half a cycle behind 0 and 3; as ChargePose rises the
                // phases blend toward a gallop spacing of 0.85 rad per leg.
                var phase = soldier.Stride + Mathf.Lerp(index == 1 || index == 2 ? Mathf.PI : 0f,
                    index * 0.85f, soldier.ChargePose);
                if (soldier.MountLegs[index] != null)
                {
                    var swing = Mathf.Lerp(24f, 39f, soldier.ChargePose) * soldier.Gait;
                    soldier.MountLegs[index].localRotation = soldier.MountRest[index] *
                        Quaternion.Euler(Mathf.Sin(phase) * swing, 0, 0);
                }
                if (soldier.MountShins[index] != null)
                {
                    // A light pulse of knee flexion is keyed to the step cycle rather than to
                    // the battle timer, so travel and stillness both remain driven by present
                    // movement state.
                    var flexion = Mathf.Lerp(27f, 40f, soldier.ChargePose) * soldier.Gait;
                    soldier.MountShins[index].localRotation = soldier.ShinRest[index] *
                        Quaternion.Euler(Mathf.Max(0f, Mathf.Sin(phase - 0.85f)) * flexion, 0, 0);
                }
            }
            // The strike arc follows sin over Animation/0.4 times PI; a normal strike starts at
            // 0.29, so it begins near 0.69, peaks at 0.2 and ends at 0.
            var strike = Mathf.Sin(Mathf.Clamp01(soldier.Animation / 0.40f) * Mathf.PI);
            if (soldier.Weapon != null)
            {
                var range = TroopCatalog.Get(soldier.Kind).Ranged;
                var weaponPitch = range ? -19f * strike
                                : soldier.Kind == TroopKind.RomanLegionary && soldier.Brace >= 0.42f ? 38f + 30f * strike
                                : 49f * strike;
                // Between shots a crossbow without a strike animation tilts up to 34 degrees while
                // its cooldown is above 0.33, easing down as reloading finishes.
                if (soldier.Kind == TroopKind.SongCrossbow && soldier.Cooldown > 0.33f &&
                    soldier.Animation <= 0f)
                {
                    weaponPitch = Mathf.SmoothStep(0f, 1f, (soldier.Cooldown - 0.33f) / 0.35f) * 34f;
                }
                soldier.Weapon.localRotation = Quaternion.Euler(0f, aimYaw, 0f) *
                    soldier.WeaponRest * Quaternion.Euler(weaponPitch, 0f, 0f);
            }
            if (soldier.Shield != null)
            {
                // Legionaries advancing raise the shield 27 degrees; any braced unit raises it 19;
                // every strike adds up to 12 more.
                var raise = soldier.Kind == TroopKind.RomanLegionary && advancing ? 27f :
                            soldier.Brace >= 0.42f ? 19f : 0f;
                soldier.Shield.localRotation = soldier.ShieldRest * Quaternion.Euler(-raise - 12f * strike, 0, 0);
            }
        }

        /// <summary>
        /// Animates rigs that have IK limbs: body bob and lean, rider lean, feet or hooves through
        /// PoseContact, shield angle, then weapon and hands through PoseEquipment.
        /// </summary>
        private void PoseRig(Soldier soldier, bool mounted, bool advancing, float aimYaw)
        {
            var gait = soldier.Gait;
            var posture = soldier.ChargePose;
            var phase = soldier.Stride;
            var contact = Mathf.Abs(Mathf.Sin(phase));
            // The body bobs with the stride.
            var bobbing = mounted ? -0.015f + contact * Mathf.Lerp(0.052f, 0.097f, posture)
                                  : -0.054f + contact * 0.027f;
            soldier.Visual.localPosition = soldier.VisualBase +
                Vector3.up * (bobbing * gait);
            soldier.Visual.localRotation = Quaternion.Euler(-posture * 3f, 0f, soldier.Hit * 19f) *
                                           soldier.VisualRest;
            if (soldier.Rider != null)
            {
                // Apply the rider's lean in the root's coordinates so it stays level
                // relative to the direction of travel.
                var parent = soldier.Rider.parent;
                // The lean is built in the root's frame and conjugated into the rider's parent
                // frame, so pitch and roll follow the direction of travel whatever the mount's own
                // bones do.
                var parentFromRoot = Quaternion.Inverse(parent.rotation) * soldier.Root.rotation;
                var rootLean = Quaternion.Euler(posture * 7f + Mathf.Sin(phase) * gait * 2f, 0,
                    Mathf.Cos(phase) * gait * 2.3f);
                soldier.Rider.localRotation = parentFromRoot * rootLean *
                    Quaternion.Inverse(parentFromRoot) * soldier.RiderRest;
            }
            if (mounted)
            {
                // Hoof phases shift from a walk toward a gallop as the charge builds.
                var columns = new[] { 0f, .5f, .5f, 0f };
                var rows = new[] { .53f, .68f, .12f, .25f };
                for (var index = 0; index < 4; index++)
                {
                    PoseContact(soldier, soldier.Hooves[index],
                        Mathf.Lerp(columns[index], rows[index], posture), Mathf.Lerp(.28f, .46f, posture),
                        Mathf.Lerp(.11f, .26f, posture), Mathf.Lerp(.58f, .43f, posture));
                }
            }
            else
            {
                // The two feet step in opposite phases.
                PoseContact(soldier, soldier.Feet[0], 0f, .31f, .13f, .55f);
                PoseContact(soldier, soldier.Feet[1], .5f, .31f, .13f, .55f);
            }

            var strike = Mathf.Sin(Mathf.Clamp01(soldier.Animation / 0.40f) * Mathf.PI);
            if (soldier.Shield != null)
            {
                var raise = soldier.Kind == TroopKind.RomanLegionary && advancing ? 21f :
                            soldier.Brace >= 0.42f ? 12f : 0f;
                soldier.Shield.localRotation = soldier.ShieldRest * Quaternion.Euler(-raise - 7f * strike, 0, 0);
            }
            // Right after a shot, a missile weapon keeps the yaw it fired at.
            PoseEquipment(soldier, soldier.Animation > 0.22f && soldier.Muzzle != null ? soldier.ShotYaw : aimYaw,
                strike, soldier.Animation > 0.22f && soldier.Muzzle != null);
        }

        // Two-bone IK for shoulder→elbow→hand and thigh→shin→foot, starting from the
        // model's rest pose. A target beyond the chain's reach is clamped to it.
        private sealed class Limb
        {
            /// <summary>
            /// Limb stores the two bones above an end effector and their rest data, captured once
            /// at spawn when the rig is in its rest pose.
            /// </summary>
            private readonly Transform _upper;
            private readonly Transform _lower;
            private readonly Quaternion _upperRest;
            private readonly Quaternion _lowerRest;
            /// <summary>
            /// Rest bone vectors: _upperVector is expressed in the upper bone's parent space,
            /// _lowerVector in the upper bone's own space, matching how Place uses them.
            /// </summary>
            private readonly Vector3 _upperVector;
            private readonly Vector3 _lowerVector;
            private readonly Vector3 _restEnd;
            /// <summary>
            /// Rest lengths of the upper and lower bone.
            /// </summary>
            private readonly float _a;
            private readonly float _b;
            /// <summary>
            /// Where the end effector sits at rest in the soldier root's space; PoseContact offsets
            /// from this point.
            /// </summary>
            public readonly Vector3 RootContact;
            public Limb(Transform end, Transform root)
            {
                _lower = end.parent;
                _upper = _lower.parent;
                _upperRest = _upper.localRotation;
                _lowerRest = _lower.localRotation;
                _upperVector = _upperRest * _lower.localPosition;
                _lowerVector = _lowerRest * end.localPosition;
                _a = _upperVector.magnitude;
                _b = _lowerVector.magnitude;
                _restEnd = _upper.parent.InverseTransformPoint(end.position);
                RootContact = root.InverseTransformPoint(end.position);
            }

            /// <summary>
            /// Rest position of the end effector in world space, following the parent's current
            /// transform.
            /// </summary>
            public Vector3 RestPosition => _upper.parent.TransformPoint(_restEnd);

            /// <summary>
            /// Places the end effector at a world target by the law of cosines. The elbow lies
            /// along the target direction at (a² + d² - b²)/2d with height sqrt(a² - that²): a =
            /// 0.3, b = 0.25, d = 0.4 gives 0.234 along and 0.187 out. The bend plane comes from
            /// the rest upper bone, so elbows and knees keep their rest direction.
            /// </summary>
            public void Place(Vector3 target)
            {
                var localTarget = _upper.parent.InverseTransformPoint(target) - _upper.localPosition;
                // Authored unit proportions vary by scale; the epsilon/padding adapt to size.
                var scale = _a + _b;
                var padding = scale * 0.001f;
                var epsilon = scale * scale * 1e-10f;
                // Bones of zero length or a target at the shoulder itself leave the limb as it is.
                if (_a <= 0f || _b <= 0f || localTarget.sqrMagnitude < epsilon)
                {
                    return;
                }

                var direction = localTarget.normalized;
                // Distance is kept just inside the reachable band so the chain never lies fully
                // straight or folded, where the square root and bend direction fail.
                var distance = Mathf.Clamp(localTarget.magnitude,
                    Mathf.Abs(_a - _b) + padding, scale - padding);
                var coordinate = (_a * _a + distance * distance - _b * _b) / (2f * distance);
                var perpendicular = Vector3.ProjectOnPlane(_upperVector, direction);
                // If the rest upper bone points straight at the target, the bend plane falls back
                // to right, then up.
                if (perpendicular.sqrMagnitude < epsilon)
                {
                    perpendicular = Vector3.ProjectOnPlane(Vector3.right, direction);
                }
                if (perpendicular.sqrMagnitude < epsilon)
                {
                    perpendicular = Vector3.ProjectOnPlane(Vector3.up, direction);
                }
                var wanted = direction * coordinate + perpendicular.normalized *
                    Mathf.Sqrt(Mathf.Max(0f, _a * _a - coordinate * coordinate));
                _upper.localRotation = Quaternion.FromToRotation(_upperVector, wanted) * _upperRest;
                // The vector from elbow to target is taken into the upper bone's new local frame,
                // where the lower bone's rest vector is defined.
                var parentVector = Quaternion.Inverse(_upper.localRotation) *
                                   (direction * distance - wanted);
                _lower.localRotation = Quaternion.FromToRotation(_lowerVector, parentVector) *
                                       _lowerRest;
            }
        }

        /// <summary>
        /// Creates the trail pool once; each trail is a three-point line in battlefield-local
        /// space, disabled until LaunchShot uses it.
        /// </summary>
        private void BuildShots(Material material)
        {
            for (var index = 0; index < _shots.Length; index++)
            {
                var shot = new GameObject("Projectile trail");
                shot.transform.SetParent(transform, false);
                var line = shot.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.sharedMaterial = material;
                line.startWidth = 0.038f;
                line.endWidth = 0.018f;
                line.positionCount = 3;
                line.enabled = false;
                _shots[index] = new Shot { Line = line };
            }
        }

        /// <summary>
        /// Claims the first idle trail and collapses all three points onto the start so nothing
        /// flickers before the first update.
        /// </summary>
        private void LaunchShot(Vector3 from, Soldier target, float duration)
        {
            foreach (var shot in _shots)
            {
                if (shot == null || shot.Line.enabled)
                {
                    continue;
                }

                shot.Start = from;
                shot.Target = target;
                shot.End = target.Root.localPosition + Vector3.up * 1.03f;
                shot.Elapsed = 0f;
                shot.Duration = duration;
                for (var point = 0; point < 3; point++)
                {
                    shot.Line.SetPosition(point, from);
                }
                shot.Line.enabled = true;
                return;
            }
        }

        /// <summary>
        /// Moves every active trail; a trail ends when progress reaches 1, the same moment its
        /// impact lands since both use the same step time and duration.
        /// </summary>
        private void StepShots(float dt)
        {
            foreach (var shot in _shots)
            {
                if (shot == null || !shot.Line.enabled)
                {
                    continue;
                }

                shot.Elapsed += dt;
                var progress = shot.Elapsed / shot.Duration;
                if (progress >= 1f)
                {
                    shot.Line.enabled = false;
                    shot.Target = null;
                    continue;
                }

                // The end follows a living target at chest height; after the target dies the arrow
                // keeps flying to its last known point.
                if (shot.Target.Root != null && shot.Target.Health > 0.001f)
                {
                    shot.End = shot.Target.Root.localPosition + Vector3.up * 1.03f;
                }
                for (var point = 0; point < 3; point++)
                {
                    // The three points trail the head by 0.065 of progress each and rise on a sine
                    // arc up to 0.52, so at progress 0.5 the head is at the midpoint and 0.52
                    // high.
                    var second = Mathf.Max(0f, progress - point * 0.065f);
                    var position = Vector3.Lerp(shot.Start, shot.End, second);
                    position.y += Mathf.Sin(second * Mathf.PI) * 0.52f;
                    shot.Line.SetPosition(point, position);
                }
            }
        }

        /// <summary>
        /// Poses the weapon, bowstring, nocked missile and both hands. release marks the moment
        /// after a shot, when the string is at rest and the drawing hand opens.
        /// </summary>
        private static void PoseEquipment(Soldier soldier, float aimYaw, float strike, bool release)
        {
            if (soldier.Weapon == null)
            {
                return;
            }

            var bow = soldier.Muzzle != null;
            var crossbow = soldier.Kind == TroopKind.SongCrossbow;
            // A crossbow tilts up to reload while its cooldown runs.
            var prime = crossbow && !release && soldier.Animation <= 0f
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1.15f, soldier.Cooldown))
                : 0f;
            var braced = soldier.Kind == TroopKind.RomanLegionary && soldier.Brace >= 0.42f ? 1f : 0f;
            // Bows tilt with priming and dip 9 degrees when not aiming; legionaries lower the
            // weapon 49 degrees when braced; riders couch with the charge; other units swing with
            // the strike.
            var rotation = bow ? prime * 31f - 9f * (1f - soldier.Aim) :
                soldier.Kind == TroopKind.RomanLegionary ? 49f * braced + strike * 14f :
                soldier.Rider != null ? -soldier.ChargePose * 13f + strike * 17f : strike * 31f;
            soldier.Weapon.localRotation = Quaternion.Euler(0, aimYaw, 0) * soldier.WeaponRest *
                                           Quaternion.Euler(rotation, 0, 0);
            soldier.Weapon.localPosition = soldier.WeaponBase;

            // Move the string's draw point between its rest position and full draw.
            if (soldier.StringTop != null && soldier.StringBottom != null && soldier.DrawGrip != null)
            {
                // A bow draws as cooldown falls: for a longbow (interval 0.91, window 0.04 to
                // 0.61) at cooldown 0.3 the draw is about 0.57 times Aim. A crossbow's cradle
                // stays back except while priming.
                var draw = release ? 0f : crossbow ? 1f - prime :
                    soldier.Aim * Mathf.SmoothStep(1f, 0f,
                        Mathf.InverseLerp(0.04f, StrikeInterval(soldier.Kind) * 0.67f, soldier.Cooldown));
                var center = (soldier.StringTop.localPosition + soldier.StringBottom.localPosition) * 0.5f;
                if (crossbow)
                {
                    // A cocking rig keeps the stock height and pulls the loaded cradle back.
                    center.y = soldier.DrawBase.y;
                }
                soldier.DrawGrip.localPosition = Vector3.Lerp(center, soldier.DrawBase, draw);
                // The middle point of the bowstring follows the draw grip; the tips were set at
                // spawn.
                soldier.Bowstring.SetPosition(1, soldier.DrawGrip.localPosition);
            }
            if (soldier.NockedArrow != null && soldier.DrawGrip != null)
            {
                // Show the nocked missile only while the weapon is loaded and aimed.
                soldier.NockedArrow.localPosition = soldier.DrawGrip.localPosition;
                // The missile shows only when not releasing, aim is above 0.15 and the cooldown is
                // within its draw window.
                var loaded = !release && soldier.Aim > 0.15f &&
                             soldier.Cooldown <= StrikeInterval(soldier.Kind) * 0.67f;
                if (soldier.NockedArrow.gameObject.activeSelf != loaded)
                {
                    soldier.NockedArrow.gameObject.SetActive(loaded);
                }
            }

            // Only rigs with both IK arms continue to hand placement.
            if (soldier.Arms[0] == null || soldier.Arms[1] == null)
            {
                return;
            }

            // The off hand holds the bow itself for bows, otherwise the support grip, a
            // legionary's shield, or rests in place.
            var offHand = bow && !crossbow ? soldier.Weapon.position : soldier.SupportGrip != null ? soldier.SupportGrip.position :
                soldier.Shield != null && soldier.Kind == TroopKind.RomanLegionary ?
                    soldier.Shield.position : soldier.Arms[0].RestPosition;
            var drawingHand = bow && !crossbow && soldier.DrawGrip != null
                ? Vector3.Lerp(soldier.DrawGrip.position, soldier.Arms[1].RestPosition, release ? 0.78f : 0f)
                : soldier.Weapon.position;
            if (bow && !crossbow && soldier.DrawFingers != null)
            {
                // While releasing, the drawing hand moves just behind the string's rest point
                // and the fingers roll open about the root's up axis.
                var nock = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.025f, 0.22f, soldier.Animation));
                var right = soldier.Weapon.TransformPoint(soldier.DrawBase);
                var bowCenter = (soldier.StringTop.position + soldier.StringBottom.position) * 0.5f;
                var target = right + (right - bowCenter).normalized * 0.045f;
                drawingHand = Vector3.Lerp(soldier.DrawGrip.position, target, nock);
                var drawFingers = soldier.DrawFingers;
                var axis = drawFingers.parent.InverseTransformDirection(soldier.Root.up);
                drawFingers.localRotation = Quaternion.AngleAxis(48f * nock, axis) * soldier.FingerRest;
            }
            // While priming, the drawing hand moves up to 81% of the way to the crossbow's draw
            // grip.
            if (crossbow && prime > 0f && soldier.DrawGrip != null)
            {
                // While reloading, the drawing hand works the crossbow's draw grip.
                drawingHand = Vector3.Lerp(drawingHand, soldier.DrawGrip.position, prime * 0.81f);
            }
            soldier.Arms[0].Place(offHand);
            soldier.Arms[1].Place(drawingHand);
        }

        // Feet and hooves follow the stride: a planted phase that slides back with the body
        // and a lifted swing forward, placed on the terrain height.
        private void PoseContact(Soldier soldier, Limb limb, float offset, float travel,
            float height, float planted)
        {
            if (limb == null)
            {
                return;
            }

            var phase = Mathf.Repeat(soldier.Stride / (Mathf.PI * 2f) + offset, 1f);
            var swing = Mathf.Clamp01((phase - planted) / (1f - planted));
            var z = phase < planted
                ? Mathf.Lerp(travel, -travel, phase / planted)
                : Mathf.SmoothStep(-travel, travel, swing);
            var targetRoot = soldier.Root.TransformPoint(limb.RootContact +
                Vector3.forward * (z * soldier.Gait));
            // The contact point is converted to battlefield space to read the terrain height
            // there, plus 0.013, then returned to world space for the IK.
            var targetLocal = transform.InverseTransformPoint(targetRoot);
            targetLocal.y = _terrain.Height(targetLocal.x, targetLocal.z) + 0.013f +
                            Mathf.Sin(swing * Mathf.PI) * height * soldier.Gait;
            limb.Place(transform.TransformPoint(targetLocal));
        }

        // Particle effects for charge dust, ford splashes and shield impacts.
        private void BuildTerrainEffects(Shader shader)
        {
            // Particle systems are created only in play mode.
            if (!Application.isPlaying)
            {
                return;
            }

            // One small octahedron mesh is shared by all three emitters and kept in _scenery so
            // OnDestroy releases it.
            var fragment = new Mesh
            {
                name = "Terrain effect fragment",
                vertices = new[]
                {
                    Vector3.up, Vector3.left, Vector3.forward, Vector3.right, Vector3.back, Vector3.down
                },
                triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 4, 3, 0, 1, 4, 5, 1, 2, 5, 2, 3, 5, 3, 4, 5, 4, 1 }
            };
            fragment.RecalculateNormals();
            _scenery.Add(fragment);
            _dust = EffectEmitter("Charge dust", fragment,
                MaterialFor(shader, new Color(0.53f, 0.44f, 0.30f), false), 72, 0.14f);
            // Splashes exist only on river layouts; FootEffect checks for a null splash emitter
            // before using fords.
            if (_terrain.Style == TacticalTerrain.Layout.River)
            {
                _splashes = EffectEmitter("Ford splashes", fragment,
                    MaterialFor(shader, new Color(0.70f, 0.82f, 0.77f), false), 72, 0.80f);
            }
            _shieldChips = EffectEmitter("Shield impacts", fragment,
                MaterialFor(shader, new Color(0.98f, 0.78f, 0.45f), false), 36, 0.65f);
        }

        /// <summary>
        /// Builds an emitter that never emits on its own: emission and shape are off, and particles
        /// come only from EmitEffect. World simulation space lets particles stay where they were
        /// thrown as soldiers move on.
        /// </summary>
        private ParticleSystem EffectEmitter(
            string label, Mesh mesh, Material material, int count, float gravity)
        {
            var effect = new GameObject(label);
            effect.transform.SetParent(transform, false);
            var particles = effect.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.maxParticles = count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            main.gravityModifier = gravity;
            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;
            var renderer = effect.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = mesh;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            particles.Play();
            return particles;
        }

        /// <summary>
        /// Throws three dust or splash particles behind a stepping soldier, at most every 0.23 s
        /// (0.19 s in a ford). Dust needs a charge with at least 1 unit of run; a ford splashes at
        /// any speed.
        /// </summary>
        private void FootEffect(
            Soldier soldier, Vector3 position, Vector3 direction, float dt, bool charge)
        {
            if (_dust == null)
            {
                return;
            }
            soldier.FootEffect -= dt;
            if (soldier.FootEffect > 0f)
            {
                return;
            }
            var ford = _splashes != null && _terrain.At(position) == TacticalTerrain.Zone.Ford;
            if (!ford && (!charge || soldier.ChargeRun < 1f))
            {
                return;
            }

            soldier.FootEffect = ford ? 0.19f : 0.23f;
            var foot = position - direction * 0.3f;
            var side = Vector3.Cross(Vector3.up, direction);
            // Particles leave from 0.3 behind the step, spread 0.16 apart across it, and fly back
            // and sideways; splashes rise higher but are smaller and shorter-lived.
            for (var bed = -1; bed <= 1; bed++)
            {
                EmitEffect(ford ? _splashes : _dust, foot + side * (bed * 0.16f),
                    -direction * 0.7f + side * (bed * 0.56f) + Vector3.up * (ford ? 1.4f : 0.38f),
                    ford ? 0.027f : 0.063f, ford ? 0.30f : 0.54f);
            }
        }

        /// <summary>
        /// Sparks three chips from the front of a legionary's shield, 0.38 forward and 1.02 up,
        /// fanning left, centre and right.
        /// </summary>
        private void ShieldEffect(Soldier soldier)
        {
            if (_shieldChips == null)
            {
                return;
            }
            var forward = soldier.Root.localRotation * Vector3.forward;
            var side = Vector3.Cross(Vector3.up, forward);
            var contact = soldier.Root.localPosition + forward * 0.38f + Vector3.up * 1.02f;
            for (var chip = -1; chip <= 1; chip++)
            {
                EmitEffect(_shieldChips, contact, forward + side * chip + Vector3.up * (1.4f + chip * 0.35f),
                    0.028f, 0.23f);
            }
        }

        /// <summary>
        /// Points and velocities are given in battlefield-local space and converted to world space,
        /// since the emitters simulate in world space.
        /// </summary>
        private void EmitEffect(
            ParticleSystem particles, Vector3 point, Vector3 velocity, float size, float lifetime)
        {
            particles.Emit(new ParticleSystem.EmitParams
            {
                position = transform.TransformPoint(point),
                velocity = transform.TransformVector(velocity),
                startSize = size,
                startLifetime = lifetime
            }, 1);
        }

        /// <summary>
        /// Draws the terrain overlay, unit labels, the morale line of the first selected unit and,
        /// once finished, the loss summary. Selected friendly units are labelled first so they
        /// claim screen space, then enemies, then the rest of the friendly army.
        /// </summary>
        public void DrawTroopLabels(GUIStyle label)
        {
            if (Event.current.type != EventType.Repaint)
            {
                // Labels are drawn only during the repaint pass.
                return;
            }

            // The badge style is copied from the caller's style once; the font is refreshed on
            // every call so font changes still apply.
            if (_troopBadgeLabel == null)
            {
                // Leave room on the left for the troop icon.
                _troopBadgeLabel = new GUIStyle(label) { padding = { left = label.padding.left + 15 } };
            }
            _troopBadgeLabel.font = label.font;

            var previous = GUI.color;
            DrawTerrainOverlay(label);
            _labelPositions.Clear();
            DrawTroopLabels(_friendly, _troopBadgeLabel, UiTheme.Brass, true);
            DrawTroopLabels(_enemies, _troopBadgeLabel, UiTheme.Vermilion, false);
            DrawTroopLabels(_friendly, _troopBadgeLabel, UiTheme.Jade, false);
            if (!Finished)
            {
                foreach (var soldier in _friendly)
                {
                    if (soldier.Selected)
                    {
                        GUI.color = Color.white;
                        GUI.Label(new Rect(10, Screen.height - 32, Screen.width - 20, 26),
                            $"士气 {Mathf.RoundToInt(soldier.Morale)} · {soldier.MoraleReason}" +
                            (soldier.Routing ? " · 正在溃退；脱离威胁后集结" :
                             " · 伤亡、侧后受击和附近友军溃退会降低士气"), label);
                        break;
                    }
                }
            }

            if (Finished)
            {
                GUI.color = Color.white;
                var width = Mathf.Min(Screen.width - 24, 880f);
                var area = new Rect((Screen.width - width) * 0.5f, 122f, width, 58f);
                GUI.Box(area, "", label);
                GUI.Label(new Rect(area.x, area.y + 3, width, 25), _friendlyLosses, label);
                GUI.Label(new Rect(area.x, area.y + 28, width, 25), _enemyLosses, label);
            }

            GUI.color = previous;
        }

        public bool Paused { get; private set; }

        /// <summary>
        /// Draws terrain names, the route of the first selected unit that has one, hover
        /// information and a line-of-fire report; everything after the terrain names is skipped
        /// once finished.
        /// </summary>
        private void DrawTerrainOverlay(GUIStyle label)
        {
            GUI.color = Color.white;
            switch (_terrain.Style)
            {
                case TacticalTerrain.Layout.Mountain:
                    DrawTerrainLabel(Vector3.zero, "山口", label);
                    DrawTerrainLabel(new Vector3(3.6f, 0f, 5.5f), "高地", label);
                    DrawTerrainLabel(new Vector3(-3.4f, 0f, -4.8f), "高地", label);
                    break;
                case TacticalTerrain.Layout.Forest:
                    DrawTerrainLabel(new Vector3(-1.8f, 0f, -4.4f), "林地", label);
                    DrawTerrainLabel(new Vector3(1.8f, 0f, 4.4f), "林地", label);
                    DrawTerrainLabel(Vector3.zero, "开阔走廊", label);
                    break;
                case TacticalTerrain.Layout.River:
                    DrawTerrainLabel(new Vector3(0f, 0f, -4f), "渡口", label);
                    DrawTerrainLabel(new Vector3(0f, 0f, 4f), "渡口", label);
                    break;
            }

            if (Finished)
            {
                return;
            }

            // Draw the first selected unit's remaining route; slow stretches are orange.
            foreach (var soldier in _friendly)
            {
                if (!soldier.Selected || soldier.PathIndex >= soldier.Route.Count)
                {
                    continue;
                }
                var previousPosition = soldier.Root.localPosition;
                // Guide dots are at most 0.48 apart along each leg of the route.
                for (var pathIndex = soldier.PathIndex; pathIndex < soldier.Route.Count; pathIndex++)
                {
                    var pathPoint = soldier.Route[pathIndex];
                    var screenDistance = TacticalTerrain.PlanarDistance(previousPosition, pathPoint);
                    // Each leg of the route gets at least one dot, spaced no more than 0.48 apart:
                    // a leg of 1.0 gets ceil(2.08) = 3 dots.
                    var guides = Mathf.Max(1, Mathf.CeilToInt(screenDistance / 0.48f));
                    for (var guide = 1; guide <= guides; guide++)
                    {
                        var guidePoint = _terrain.OnGround(Vector3.Lerp(
                            previousPosition, pathPoint, guide / (float)guides));
                        var guidedFrom = _terrain.OnGround(Vector3.Lerp(
                            previousPosition, pathPoint, (guide - 1f) / guides));
                        var cost = _terrain.TravelSpeed(guidedFrom, guidePoint,
                            TroopCatalog.Get(soldier.Kind).Mounted);
                        // A stretch whose travel factor is below 0.92 is drawn orange to show slow
                        // ground.
                        GUI.color = cost < 0.92f
                            ? new Color(1f, 0.46f, 0.22f, 0.90f)
                            : new Color(1f, 0.87f, 0.49f, 0.77f);
                        var screen = ScreenPoint(transform.TransformPoint(guidePoint + Vector3.up * 0.04f));
                        GUI.DrawTexture(new Rect(screen.x - 2, screen.y - 2, 4, 4), Texture2D.whiteTexture);
                    }
                    previousPosition = pathPoint;
                }
                break;
            }

            // Input reports the mouse from the bottom of the screen; flipping y puts it in the GUI
            // coordinates used by the pointer tests.
            var mouse = (Vector2)Input.mousePosition;
            mouse.y = Screen.height - mouse.y;
            GUI.color = Color.white;
            if (SelectedCount > 0)
            {
                GUI.Label(new Rect(12, ToolbarHeight + 8, 240, 27), "路线 · 金色正常 / 橙色减速", label);
            }
            var pendingRoute = false;
            if (SelectedCount > 0)
            {
                foreach (var soldier in _friendly)
                {
                    if (soldier.Selected && soldier.PendingMove)
                    {
                        pendingRoute = true;
                        break;
                    }
                }
            }
            if (pendingRoute)
            {
                GUI.Label(new Rect(12, ToolbarHeight + 34, 240, 27), "等待重新规划路线", label);
            }
            if (mouse.y >= ToolbarHeight && GroundUnderPointer(mouse, out var cursorGround))
            {
                GUI.Label(new Rect(Screen.width - 300, ToolbarHeight + 8, 280, 27),
                    TacticalTerrain.ZoneName(_terrain.At(cursorGround)), label);
            }
            // The line-of-fire report uses the enemy under the pointer, or failing that the unit's
            // ordered enemy, and shows only for the first selected missile unit it applies to.
            var labeledEnemy = mouse.y >= ToolbarHeight && SelectedCount > 0
                ? PickEnemy(mouse) : null;
            foreach (var soldier in _friendly)
            {
                var profile = TroopCatalog.Get(soldier.Kind);
                var reference = labeledEnemy ?? soldier.OrderedEnemy;
                if (!soldier.Selected || !profile.Ranged || reference == null || reference.Health <= 0.001f)
                {
                    continue;
                }

                var obstruction = _terrain.Obstruction(
                    soldier.Root.localPosition, reference.Root.localPosition, profile.Reach);
                var state = obstruction switch
                {
                    TacticalTerrain.ShotObstruction.Building => "建筑遮挡射线",
                    TacticalTerrain.ShotObstruction.Ridge => "山脊遮挡射线",
                    TacticalTerrain.ShotObstruction.Trees => "林地缩短射程",
                    TacticalTerrain.ShotObstruction.Distance => "超出射程",
                    _ => "射线畅通"
                };
                GUI.Label(new Rect(Screen.width - 300, ToolbarHeight + 34, 280, 27),
                    $"{profile.Name} · {state}", label);
                break;
            }
        }

        private void DrawTerrainLabel(Vector3 local, string text, GUIStyle label)
        {
            var point = ScreenPoint(transform.TransformPoint(_terrain.OnGround(local)));
            GUI.Label(new Rect(point.x - 47, point.y - 13, 94, 26), text, label);
        }

        /// <summary>
        /// Labels every soldier of one army whose selection state matches selected. Each label
        /// shows strength, morale mark and value, and a mode mark, over a health bar in team colour
        /// and a morale bar coloured by morale state.
        /// </summary>
        private void DrawTroopLabels(List<Soldier> army, GUIStyle label, Color team, bool selected)
        {
            foreach (var soldier in army)
            {
            if (soldier.Selected != selected)
            {
                continue;
            }

            var position = ScreenPoint(soldier.Root.position);
            var box = new Rect(position.x - 58, position.y + 2, 116, 27);
            // When labels overlap, try up to five alternative slots below and to the sides;
            // a label that still overlaps or leaves the screen is skipped.
            for (var row = 0; row < 5 && LabelOverlaps(box); row++)
            {
                box.x = position.x - 58 + (row % 3 == 1 ? -36 : row % 3 == 2 ? 36 : 0);
                box.y = position.y + 2 + 27 * (1 + row / 3);
            }
            if (LabelOverlaps(box) || box.y < ToolbarHeight || box.yMax > Screen.height ||
                box.x < 0 || box.xMax > Screen.width)
            {
                continue;
            }
            _labelPositions.Add(box); position.x = box.center.x; position.y = box.y - 2;

            GUI.color = Color.white;
            // Only one mode mark shows, in priority: charge stopped, charging, inside
            // fortification, braced.
            var mode = soldier.ChargeStopped > 0f ? " 受阻" :
                       soldier.Charging ? " ↑" :
                       WithinFortification(soldier.Side, soldier.Root.localPosition) ? " 掩" :
                       soldier.Kind == TroopKind.RomanLegionary && soldier.Brace >= 0.42f ? " ▪" : "";
            var text = TroopPresentation.Icon(soldier.Kind) == null
                ? TroopCatalog.Get(soldier.Kind).Mark + " "
                : "";
            GUI.Label(new Rect(box.x, position.y + 5, box.width, 20),
                text + Mathf.CeilToInt(soldier.Health) + "k " + MoraleStatus(soldier) +
                Mathf.RoundToInt(soldier.Morale) + mode, label);
            var icon = TroopPresentation.Icon(soldier.Kind);
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(box.x + 4, position.y + 7, 15, 15), icon, ScaleMode.ScaleToFit);
            }
            GUI.color = new Color(0.08f, 0.1f, 0.1f);
            GUI.DrawTexture(new Rect(position.x - 13, position.y + 2, 26, 3), Texture2D.whiteTexture);
            GUI.color = team;
            // Health bar width is health over starting strength, at least 1 to avoid dividing by
            // zero, across 26 pixels.
            GUI.DrawTexture(new Rect(position.x - 13, position.y + 2, 26 * Mathf.Clamp01(soldier.Health / Mathf.Max(1, soldier.Strength)), 3),
                Texture2D.whiteTexture);
            GUI.color = soldier.Routing ? UiTheme.Vermilion : soldier.Morale < ShakenThreshold ? UiTheme.Brass :
                UiTheme.Jade;
            GUI.DrawTexture(new Rect(position.x + 16, position.y + 2,
                26 * soldier.Morale / 100f, 3), Texture2D.whiteTexture);
        }
        }

        private bool LabelOverlaps(Rect area)
        {
            foreach (var placed in _labelPositions)
            {
                if (placed.Overlaps(area))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns mouse events into selection and orders. Left press starts a selection; right press
        /// with a selection attacks the enemy under the pointer or moves to the ground. Events are
        /// consumed only when acted on, and all input is ignored while delegated, finished or
        /// unfocused.
        /// </summary>
        public void ReadMouse(Event e)
        {
            if (Finished || Delegated || !Application.isFocused)
            {
                return;
            }
            var point = e.mousePosition;
            var overField = point.y >= ToolbarHeight &&
                            point.y < Screen.height && point.x >= 0 && point.x < Screen.width;

            if (e.type == EventType.MouseDown && overField)
            {
                if (e.button == 0)
                {
                    _selecting = true;
                    _cursor = _anchor = point;
                    e.Use();
                    return;
                }
                if (e.button == 1 && SelectedCount > 0)
                {
                    var enemy = PickEnemy(point);
                    if (enemy != null)
                    {
                        OrderAttack(enemy);
                    }
                    else if (GroundUnderPointer(point, out var ground))
                    {
                        IssueOrder(ground);
                    }
                    else
                    {
                        // Outside the ground the selection stays unchanged and the event unused.
                        return;
                    }
                    e.Use();
                    return;
                }
            }
            else if (_selecting && e.type == EventType.MouseDrag && e.button == 0)
            {
                _cursor = point;
                e.Use();
                return;
            }
            else if (_selecting && e.type == EventType.MouseUp && e.button == 0)
            {
                _selecting = false;
                _cursor = new Vector2(Mathf.Clamp(point.x, 0, Screen.width),
                    Mathf.Clamp(point.y, ToolbarHeight, Screen.height));
                // A release over the field always selects; outside the field it selects only after
                // a real drag, with the corner clamped back into the field.
                if (overField || (_cursor - _anchor).sqrMagnitude >= DragThreshold * DragThreshold)
                {
                    Select(_anchor, _cursor);
                }
                e.Use();
            }
        }

        /// <summary>
        /// Finds where the pointer ray meets the terrain. The ray is first intersected with height
        /// 0, then four times with the height at the last hit, settling on sloped ground. Rays not
        /// pointing downward, or hits beyond the field plus 0.5, return false.
        /// </summary>
        private bool GroundUnderPointer(Vector2 point, out Vector3 ground)
        {
            var ray = _camera.ScreenPointToRay(new Vector2(point.x, Screen.height - point.y));
            // The scene can run at an arbitrary scale and offset, so the pointer ray is
            // intersected in the terrain's own local space. A few fixed-point passes settle
            // on the terrain height.
            var origin = transform.InverseTransformPoint(ray.origin);
            var direction = transform.InverseTransformDirection(ray.direction);
            ground = default;
            if (direction.y >= -0.01f)
            {
                return false;
            }
            var groundY = 0f;
            for (var pass = 0; pass < 4; pass++)
            {
                ground = origin + direction * ((groundY - origin.y) / direction.y);
                groundY = _terrain.Height(ground.x, ground.z);
            }
            return Mathf.Abs(ground.x) <= HalfWidth + 0.5f && Mathf.Abs(ground.z) <= HalfDepth + 0.5f;
        }

        private Soldier PickEnemy(Vector2 point)
        {
            return PickSoldier(_enemies, point);
        }

        /// <summary>
        /// Picks the soldier whose renderer bounds the pointer ray hits nearest to the camera. With
        /// no direct hit yet, a model whose projected rectangle contains the pointer is accepted
        /// with a score of 10000 plus its squared pixel distance, so any direct hit outranks it.
        /// </summary>
        private Soldier PickSoldier(List<Soldier> army, Vector2 point)
        {
            Soldier hit = null;
            var nearest = float.PositiveInfinity;
            var ray = _camera.ScreenPointToRay(new Vector2(point.x, Screen.height - point.y));
            foreach (var soldier in army)
            {
                foreach (var renderer in soldier.ModelRenderers)
                {
                    var toLocal = renderer.worldToLocalMatrix;
                    var localRay = new Ray(toLocal.MultiplyPoint3x4(ray.origin),
                        toLocal.MultiplyVector(ray.direction));
                    float distance;
                    if (renderer.localBounds.IntersectRay(localRay, out var localDistance))
                    {
                        distance = Vector3.Distance(ray.origin,
                            renderer.localToWorldMatrix.MultiplyPoint3x4(localRay.GetPoint(localDistance)));
                    }
                    else if (nearest >= 10000f)
                    {
                        // Without a direct hit, a model whose screen rectangle contains the
                        // pointer is still picked, ranked behind every direct hit.
                        var screen = ModelRect(renderer);
                        if (!screen.Contains(point))
                        {
                            continue;
                        }
                        distance = 10000f + ((ScreenPoint(renderer.bounds.center) - point).sqrMagnitude);
                    }
                    else
                    {
                        continue;
                    }
                    if (distance < nearest)
                    {
                        nearest = distance;
                        hit = soldier;
                    }
                }
            }

            return hit;
        }

        /// <summary>
        /// Draws the selection box with a translucent fill and one-pixel edges, but only once the
        /// drag passes the click threshold.
        /// </summary>
        public void DrawSelection()
        {
            if (!_selecting || (_cursor - _anchor).sqrMagnitude < DragThreshold * DragThreshold)
            {
                return;
            }

            var selection = SelectionRect(_anchor, _cursor);
            var stroke = new Color(0.97f, 0.79f, 0.38f, 0.90f);
            var previous = GUI.color;
            GUI.color = new Color(0.97f, 0.79f, 0.38f, 0.15f);
            GUI.DrawTexture(selection, Texture2D.whiteTexture);
            GUI.color = stroke;
            GUI.DrawTexture(new Rect(selection.x, selection.y, selection.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(selection.x, selection.yMax, selection.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(selection.x, selection.y, 1, selection.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(selection.xMax, selection.y, 1, selection.height), Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private static Rect SelectionRect(Vector2 a, Vector2 b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>
        /// Converts world points to GUI coordinates, with y measured from the top.
        /// </summary>
        private Vector2 ScreenPoint(Vector3 world)
        {
            var point = _camera.WorldToScreenPoint(world);
            return new Vector2(point.x, Screen.height - point.y);
        }

        /// <summary>
        /// Projects the eight corners of the renderer's local bounds and returns their screen
        /// rectangle with four pixels of padding.
        /// </summary>
        private Rect ModelRect(Renderer renderer)
        {
            var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            var bounds = renderer.localBounds;
            var low = bounds.min;
            var high = bounds.max;
            var localToWorld = renderer.localToWorldMatrix;
            for (var corner = 0; corner < 8; corner++)
            {
                var local = new Vector3((corner & 1) == 0 ? low.x : high.x,
                    (corner & 2) == 0 ? low.y : high.y, (corner & 4) == 0 ? low.z : high.z);
                var screen = ScreenPoint(localToWorld.MultiplyPoint3x4(local));
                min = Vector2.Min(min, screen);
                max = Vector2.Max(max, screen);
            }
            return Rect.MinMaxRect(min.x - 4, min.y - 4, max.x + 4, max.y + 4);
        }

        /// <summary>
        /// A click selects at most the friendly soldier under the pointer; a box selects every
        /// friendly whose model rectangle overlaps it. Every other unit is deselected and the count
        /// is rebuilt from scratch.
        /// </summary>
        private void Select(Vector2 from, Vector2 to)
        {
            var drag = to - from;
            var boxSelection = drag.sqrMagnitude >= DragThreshold * DragThreshold;
            var box = SelectionRect(from, to);
            var clicked = boxSelection ? null : PickSoldier(_friendly, to);
            SelectedCount = 0;
            foreach (var soldier in _friendly)
            {
                soldier.Selected = ReferenceEquals(soldier, clicked);
                if (boxSelection)
                {
                    foreach (var renderer in soldier.ModelRenderers)
                    {
                        if (box.Overlaps(ModelRect(renderer)))
                        {
                            soldier.Selected = true;
                            break;
                        }
                    }
                }
                soldier.Ring.SetActive(soldier.Selected);
                if (soldier.Selected)
                {
                    SelectedCount++;
                }
            }
            Status = SelectedCount > 0 ? "已选中 " + SelectedCount + " 队 · 右键地面移动或右键敌兵进攻" : "AI 自动交战";
        }

        /// <summary>
        /// Moves the selected, non-routing units into a grid around the clicked point. The grid has
        /// ceil(sqrt(n)) columns spaced 1.36 apart and is clamped to stay inside the field. Five
        /// units give 3 columns and 2 rows, with half-extents 0.68 in x and 1.36 in z.
        /// </summary>
        private void IssueOrder(Vector3 target)
        {
            var selected = 0;
            foreach (var unit in _friendly)
            {
                if (unit.Selected && !unit.Routing)
                {
                    selected++;
                }
            }

            if (selected == 0)
            {
                Status = "所选部队正在溃退，脱离威胁后自动集结";
                return;
            }

            var columns = Mathf.CeilToInt(Mathf.Sqrt(selected));
            var halfExtentX = (Mathf.CeilToInt(selected / (float)columns) - 1) * 0.68f;
            var halfExtentZ = (columns - 1) * 0.68f;
            target.x = Mathf.Clamp(target.x, -HalfWidth + halfExtentX, HalfWidth - halfExtentX);
            target.z = Mathf.Clamp(target.z, -HalfDepth + halfExtentZ, HalfDepth - halfExtentZ);
            // A blocked target is moved to the nearest walkable point and the status says so.
            var autoMoved = !_terrain.Walkable(target);
            target = _terrain.NearestWalkable(target);
            var ordinal = 0;
            foreach (var unit in _friendly)
            {
                if (unit.Selected && !unit.Routing)
                {
                    // A direct move order releases the older follow/attack command instead of
                    // snapping the unit toward yesterday's enemy at its next decision point.
                    unit.Pursue = false;
                    unit.OrderedEnemy = null;
                    unit.Moving = true;
                    unit.Holding = false;
                    var slot = target + new Vector3(
                        (ordinal / columns) * 1.36f - halfExtentX,
                        0f, (ordinal % columns) * 1.36f - halfExtentZ);
                    // Each slot is snapped separately, so slots on obstacles move to nearby
                    // walkable cells.
                    unit.Target = _terrain.NearestWalkable(slot);
                    unit.PathIndex = 0;
                    unit.Route.Clear();
                    // Routes are not planned here; Fight plans them under the per-step budget.
                    unit.PendingMove = true;
                    ordinal++;
                }
            }

            _destination.transform.localPosition = target + Vector3.up * 0.026f;
            _destination.SetActive(true);
            Status = (autoMoved ? "目标阻行 · 已改为最近可站立处 · " : "调整站位 · ")
                     + selected + " 队";
        }

        /// <summary>
        /// Sets every selected, non-routing unit to pursue the clicked enemy, clearing its route
        /// and timers so ResolveTarget returns that enemy and Fight plans toward it on the next
        /// step.
        /// </summary>
        private void OrderAttack(Soldier enemy)
        {
            var ordered = 0;
            foreach (var unit in _friendly)
            {
                if (unit.Selected && !unit.Routing)
                {
                    ordered++;
                    unit.Pursue = true;
                    unit.Moving = false;
                    unit.Holding = false;
                    unit.OrderedEnemy = enemy;
                    unit.PendingMove = false;
                    unit.CombatTarget = null;
                    unit.ThinkTime = 0f;
                    unit.Repath = 0f;
                    unit.Route.Clear();
                }
            }

            _destination.SetActive(false);
            Status = ordered > 0 ? "进攻 · " + ordered + " 队 · 可右键改令" : "所选部队正在溃退，脱离威胁后自动集结";
        }

        /// <summary>
        /// Prepares the scene and must run before anything else: it stores the assault and
        /// callback, builds the conditions text, materials, ground, buildings and scenery, spawns
        /// both formations and creates the trail pool and effects. Friendly units spawn on side -1
        /// with selection rings, enemies on side +1 without.
        /// </summary>
        public void Build(Camera camera, Color friendly, Color enemy, ProvinceAssault assault,
            TacticalTerrain terrain, System.Action<TroopRoster, TroopRoster, bool> resolve)
        {
            _camera = camera;
            _assault = assault;
            _resolve = resolve;
            _terrain = terrain;
            _initialFriendly = assault.Attackers;
            _initialEnemies = assault.Defenders;
            _attackerTechnology = assault.AttackerTechnology;
            _defenderTechnology = assault.DefenderTechnology;
            // A defender sortie also makes the enemy advance.
            _enemyAdvances = assault.PlayerDefends || assault.DefenderSortie;
            _fortification = assault.Fortification;
            _fortifiedSide = assault.PlayerDefends ? -1 : 1;
            if (_enemyAdvances)
            {
                _engaged = true;
                Status = "敌军主动进攻 · AI 组织守备";
            }
            Conditions = terrain.Guide + " · 士气≤20溃退 / 脱敌恢复至40集结";
            if (_fortification.Active)
            {
                Conditions += $" · 金线后守军减伤 近战 {_fortification.Melee}% / 远程 {_fortification.Ranged}%";
            }

            if (assault.Engineering > 0)
            {
                Conditions += $" · 工程营削弱工事 {assault.Engineering} 点";
            }
            // Falls back to a built-in UI shader if the battle shader resource is missing.
            var shader = Resources.Load<Shader>("SandboxBattle/SandboxBattlePaint");
            if (shader == null)
            {
                shader = Shader.Find("UI/Default");
            }
            // Team colours are blended 28% toward a fixed teal and a fixed red to keep the two
            // sides apart.
            _friendlyColor = Color.Lerp(friendly, new Color(0.22f, 0.66f, 0.57f), 0.28f);
            _enemyColor = Color.Lerp(enemy, new Color(0.83f, 0.39f, 0.29f), 0.28f);
            _flash = new MaterialPropertyBlock();
            // One model template per troop kind is loaded up front and instantiated for each
            // spawned unit.
            var models = new GameObject[TroopCatalog.Count];
            for (var kind = 0; kind < models.Length; kind++)
            {
                models[kind] = TroopModel((TroopKind)kind);
            }

            var terrainMaterial = MaterialFor(shader, Color.white, false);
            // Flag the ground material so the shader renders it as terrain.
            terrainMaterial.SetFloat("_Terrain", 1f);
            AddScenery(terrain.CreateGround(), terrainMaterial);
            BattleBuildingScenery.Create(transform, terrain, assault);
            AddScenery(terrain.CreateScenery(), terrainMaterial);
            _ring = CreateRingMesh();
            var marker = MaterialFor(shader, new Color(0.97f, 0.79f, 0.38f), false);
            if (_fortification.Active)
            {
                AddScenery(CreateFortificationLine(), marker);
            }
            var unlitSteel = MaterialFor(shader, new Color(0.56f, 0.48f, 0.35f), false);
            SpawnFormation(_friendly, models, MaterialFor(shader, _friendlyColor, true),
                marker, unlitSteel, assault.Attackers, -1);
            SpawnFormation(_enemies, models, MaterialFor(shader, _enemyColor, true),
                null, unlitSteel, assault.Defenders, 1);
            _destination = RingObject("March destination", transform, marker, 1.7f);
            _destination.SetActive(false);
            BuildShots(MaterialFor(shader, new Color(1f, 0.87f, 0.48f), false));
            BuildTerrainEffects(shader);
            Debug.Log("[SandboxBattle] Layout=" + terrain.Style + ", friendly=" + _friendly.Count
                       + ", hostile=" + _enemies.Count);
        }

        /// <summary>
        /// Only soldiers of the fortified side benefit, and only beyond the line: x at least 4.8
        /// for side +1, x at most -4.8 for side -1.
        /// </summary>
        private bool WithinFortification(int side, Vector3 position)
        {
            return _fortification.Active && side == _fortifiedSide &&
                   position.x * side >= FortificationLine;
        }

        /// <summary>
        /// Multiplier for incoming damage: the fortification's melee or ranged factor inside the
        /// works, otherwise 1.
        /// </summary>
        internal float FortificationFactor(int side, Vector3 position, bool ranged)
        {
            return WithinFortification(side, position) ? _fortification.DamageFactor(ranged) : 1f;
        }

        /// <summary>
        /// Builds the gold boundary as small quads 0.15 wide and 0.38 long, one every 0.7 along z
        /// from -7.75 (23 positions), skipping unwalkable cells and raised 0.045 above the ground.
        /// </summary>
        private Mesh CreateFortificationLine()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var front = _fortifiedSide * FortificationLine;
            for (var depth = -7.75f; depth < 8f; depth += 0.7f)
            {
                if (!_terrain.Walkable(new Vector3(front, 0, depth)))
                {
                    continue;
                }
                var first = vertices.Count;
                vertices.Add(_terrain.OnGround(new Vector3(front - 0.075f, 0, depth - 0.19f)) + Vector3.up * 0.045f);
                vertices.Add(_terrain.OnGround(new Vector3(front - 0.075f, 0, depth + 0.19f)) + Vector3.up * 0.045f);
                vertices.Add(_terrain.OnGround(new Vector3(front + 0.075f, 0, depth + 0.19f)) + Vector3.up * 0.045f);
                vertices.Add(_terrain.OnGround(new Vector3(front + 0.075f, 0, depth - 0.19f)) + Vector3.up * 0.045f);
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            var mesh = new Mesh { name = "Fortified deployment boundary" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Falls back to the generic infantry model when no model exists for the kind's name.
        /// </summary>
        internal static GameObject TroopModel(TroopKind kind)
        {
            var name = TroopPresentation.ModelName(kind);
            return Resources.Load<GameObject>("SandboxBattle/Troops/" + name) ??
                   Resources.Load<GameObject>("SandboxBattle/SandboxInfantry");
        }

        /// <summary>
        /// Scenery meshes are kept in _scenery so OnDestroy can release them; a null mesh adds
        /// nothing.
        /// </summary>
        private void AddScenery(Mesh mesh, Material material)
        {
            if (mesh == null)
            {
                return;
            }

            var scenery = new GameObject(mesh.name);
            scenery.transform.SetParent(transform, false);
            scenery.AddComponent<MeshFilter>().sharedMesh = mesh;
            scenery.AddComponent<MeshRenderer>().sharedMaterial = material;
            _scenery.Add(mesh);
        }

        /// <summary>
        /// Creates a new material on every call and records it in _materials for release in
        /// OnDestroy. Painted troops copy the troop material when it exists; the team colour goes
        /// to _TeamColor where the shader has it, otherwise to _Color.
        /// </summary>
        private Material MaterialFor(Shader shader, Color color, bool usePaint)
        {
            // Painted troops use the troop material when it exists; everything else uses
            // the plain shader.
            var paint = usePaint
                ? Resources.Load<Material>("SandboxBattle/Troops/TroopMaterial")
                : null;
            var material = paint != null ? new Material(paint) : new Material(shader);
            if (material.HasProperty("_TeamColor"))
            {
                material.SetColor("_TeamColor", color);
                material.SetFloat("_UsePaint", usePaint ? 1f : 0f);
                if (usePaint && paint == null)
                {
                    material.SetTexture("_TroopDetail", Resources.Load<Texture2D>(
                        "SandboxBattle/Troops/TroopDetail"));
                    material.enableInstancing = true;
                }
            }
            else if (material.HasProperty("_Color"))
            {
                material.color = color;
            }
            _materials.Add(material);
            return material;
        }

        private void SpawnFormation(List<Soldier> army, GameObject[] models, Material material, Material orders,
            Material stringMaterial, TroopRoster roster, int side)
        {
            var kinds = new List<TroopKind>();
            var strengths = new List<int>();
            SplitRoster(roster, kinds, strengths);
            var perLine = Mathf.Min(5, kinds.Count);
            var mountedGuards = 0;
            var riflemen = 0;
            var archers = 0;
            for (var index = 0; index < kinds.Count; index++)
            {
                var kind = kinds[index];
                var line = index / perLine;
                var lane = index % perLine;
                var stem = new GameObject(TroopCatalog.Get(kind).Name);
                stem.transform.SetParent(transform, false);
                var position = new Vector3(side * (6.5f + line * 1.95f), 0,
                    (lane - (Mathf.Min(perLine, kinds.Count - line * perLine) - 1) * 0.5f) * 1.95f);
                if (side == _fortifiedSide && _fortification.Active)
                {
                    // Inside a fortification, foot and missile troops stand in files of seven
                    // and cavalry guards the flanks.
                    var profile = TroopCatalog.Get(kind);
                    if (profile.Mounted)
                    {
                        var guard = mountedGuards++;
                        position = new Vector3(side * (7f + (guard / 2) * 1.55f), 0,
                            guard % 2 == 0 ? 5.8f : -5.8f);
                    }
                    else if (!profile.Ranged)
                    {
                        var rank = riflemen++;
                        position = new Vector3(side * (5.7f + (rank / 7) * 1.25f), 0,
                            (rank % 7 - 3) * 1.46f);
                    }
                    else
                    {
                        var marksman = archers++;
                        position = new Vector3(side * (8.7f + (marksman / 7) * 1.25f), 0,
                            (marksman % 7 - 3) * 1.46f);
                    }
                }
                position = _terrain.NearestWalkable(position);
                stem.transform.localPosition = position;
                // Side -1 faces +x and side +1 faces -x, so both armies face the centre.
                stem.transform.localRotation = Quaternion.Euler(0, side < 0 ? 90 : -90, 0);
                var model = Instantiate(models[(int)kind], stem.transform, false);
                var renderers = model.GetComponentsInChildren<Renderer>();
                foreach (var renderer in renderers)
                {
                    renderer.sharedMaterial = material;
                }
                var soldier = new Soldier
                {
                    Root = stem.transform, Visual = model.transform,
                    VisualRest = model.transform.localRotation, VisualBase = model.transform.localPosition,
                    Target = stem.transform.localPosition, Kind = kind, Slot = index, Side = side,
                    Strength = strengths[index], Health = strengths[index], ModelRenderers = renderers
                };
                // Stagger decision and threat-scan timers by slot.
                soldier.ThinkTime = (index % 7) * 0.027f;
                soldier.ThreatScan = (index % 7) * 0.04f;
                // Rig parts are found by child name; each found part stores its rest pose or
                // position for the animation code to offset from.
                foreach (var child in model.GetComponentsInChildren<Transform>())
                {
                    if (child.name == "LegLeft") { soldier.LeftLeg = child; soldier.LeftRest = child.localRotation; }
                    else if (child.name == "LegRight") { soldier.RightLeg = child; soldier.RightRest = child.localRotation; }
                    else if (child.name == "WeaponRig")
                    {
                        soldier.Weapon = child;
                        soldier.WeaponRest = child.localRotation;
                        soldier.WeaponBase = child.localPosition;
                    }
                    else if (child.name == "ShieldRig") { soldier.Shield = child; soldier.ShieldRest = child.localRotation; }
                    else if (child.name == "Rider") { soldier.Rider = child; soldier.RiderRest = child.localRotation; }
                    else if (child.name == "Muzzle") soldier.Muzzle = child;
                    else if (child.name == "SupportGrip") soldier.SupportGrip = child;
                    else if (child.name == "DrawGrip")
                    {
                        soldier.DrawGrip = child;
                        soldier.DrawBase = child.localPosition;
                    }
                    else if (child.name == "StringTop") soldier.StringTop = child;
                    else if (child.name == "StringBottom") soldier.StringBottom = child;
                    else if (child.name == "NockedArrow") soldier.NockedArrow = child;
                    else if (child.name == "DrawFingers")
                    {
                        soldier.DrawFingers = child;
                        soldier.FingerRest = child.localRotation;
                    }
                    else if (child.name == "HandLeft" || child.name == "HandRight")
                    {
                        soldier.Arms[child.name == "HandLeft" ? 0 : 1] = new Limb(child, stem.transform);
                    }
                    else if (child.name == "FootLeft" || child.name == "FootRight")
                    {
                        soldier.Feet[child.name == "FootLeft" ? 0 : 1] = new Limb(child, stem.transform);
                    }
                    else if (child.name == "Sole0" || child.name == "Sole1" ||
                             child.name == "Sole2" || child.name == "Sole3")
                    {
                        // The digit after the fixed name prefix gives the hoof, leg or shin index
                        // from 0 to 3.
                        soldier.Hooves[child.name[4] - '0'] = new Limb(child, stem.transform);
                    }
                    else if (child.name == "MountLeg0" || child.name == "MountLeg1" ||
                             child.name == "MountLeg2" || child.name == "MountLeg3")
                    {
                        var quarter = child.name[8] - '0';
                        soldier.MountLegs[quarter] = child;
                        soldier.MountRest[quarter] = child.localRotation;
                    }
                    else if (child.name == "MountShin0" || child.name == "MountShin1" ||
                             child.name == "MountShin2" || child.name == "MountShin3")
                    {
                        var quarter = child.name[9] - '0';
                        soldier.MountShins[quarter] = child;
                        soldier.ShinRest[quarter] = child.localRotation;
                    }
                }
                if (soldier.StringTop != null && soldier.StringBottom != null && soldier.DrawGrip != null)
                {
                    // The bowstring runs from the bottom tip through the draw grip to the top tip.
                    var bowstring = soldier.Weapon.gameObject.AddComponent<LineRenderer>();
                    bowstring.useWorldSpace = false;
                    bowstring.sharedMaterial = stringMaterial;
                    bowstring.positionCount = 3;
                    bowstring.startWidth = bowstring.endWidth = 0.009f;
                    bowstring.SetPosition(0, soldier.StringBottom.localPosition);
                    bowstring.SetPosition(1, soldier.DrawGrip.localPosition);
                    bowstring.SetPosition(2, soldier.StringTop.localPosition);
                    soldier.Bowstring = bowstring;
                }
                if (orders != null)
                {
                    soldier.Ring = RingObject("Selected", stem.transform, orders, 1.17f);
                    soldier.Ring.SetActive(false);
                }
                // IK rigs are posed once with zero time so limbs start at their contact points
                // rather than the authored pose.
                if (soldier.Arms[0] != null)
                {
                    Pose(soldier, false, false, 0f, 0f);
                }
                army.Add(soldier);
            }
        }

        // Split a roster over at most 15 models, melee kinds first and missile troops behind.
        private static void SplitRoster(TroopRoster roster, List<TroopKind> kinds,
            List<int> strengths)
        {
            var counts = new int[TroopCatalog.Count];
            var chosenModels = new int[counts.Length];
            var modelsLeft = Mathf.Min(15, roster.Total);
            for (var kind = 0; kind < counts.Length; kind++)
            {
                counts[kind] = roster.Count((TroopKind)kind);
                if (counts[kind] > 0)
                {
                    // Every kind present gets at least one model.
                    chosenModels[kind] = 1;
                    modelsLeft--;
                }
            }

            // modelsLeft is the number of models still to hand out; with fewer troops than 15 every
            // model holds one.
            while (modelsLeft-- > 0)
            {
                var choice = 0;
                for (var kind = 1; kind < counts.Length; kind++)
                {
                    if ((float)counts[kind] / (chosenModels[kind] + 1) >
                        (float)counts[choice] / (chosenModels[choice] + 1))
                    {
                        choice = kind;
                    }
                }
                chosenModels[choice]++;
            }

            for (var missileLine = 0; missileLine < 2; missileLine++)
            {
                for (var kind = 0; kind < counts.Length; kind++)
                {
                    var troopKind = (TroopKind)kind;
                    if (TroopCatalog.Get(troopKind).Ranged != (missileLine == 1))
                    {
                        continue;
                    }
                    for (var model = 0; model < chosenModels[kind]; model++)
                    {
                        kinds.Add(troopKind);
                        strengths.Add(counts[kind] / chosenModels[kind] +
                                      (model < counts[kind] % chosenModels[kind] ? 1 : 0));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a flat ring of 28 segments between radius 0.44 and 0.57, two triangles per
        /// segment, with the last segment wrapping to the first.
        /// </summary>
        private static Mesh CreateRingMesh()
        {
            var vertices = new Vector3[56];
            var triangles = new int[168];
            for (var segment = 0; segment < 28; segment++)
            {
                var angle = segment * Mathf.PI * 2f / 28f;
                var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                var index = segment * 2;
                var next = (index + 2) % vertices.Length;
                var triangle = segment * 6;
                vertices[index] = direction * 0.57f;
                vertices[index + 1] = direction * 0.44f;
                triangles[triangle] = index;
                triangles[triangle + 1] = index + 1;
                triangles[triangle + 2] = next;
                triangles[triangle + 3] = next;
                triangles[triangle + 4] = index + 1;
                triangles[triangle + 5] = next + 1;
            }

            var mesh = new Mesh { name = "Selection and order ring", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Places the ring 0.024 above its parent so it sits just over the ground at the parent's
        /// position.
        /// </summary>
        private GameObject RingObject(string name, Transform parent, Material material, float scale)
        {
            var ring = new GameObject(name);
            ring.transform.SetParent(parent, false);
            ring.transform.localPosition = Vector3.up * 0.024f;
            ring.transform.localScale = Vector3.one * scale;
            ring.AddComponent<MeshFilter>().sharedMesh = _ring;
            ring.AddComponent<MeshRenderer>().sharedMaterial = material;
            return ring;
        }

        private void Update()
        {
            if (_camera == null) return;
            // Orthographic size keeps the field's width in view: 15.1 over the aspect ratio, at
            // least 9.5; a 16:9 screen gets 9.5, an aspect of 1.2 gets about 12.6.
            _camera.orthographicSize = Mathf.Max(9.5f, 15.1f / _camera.aspect);
            if (!Application.isFocused)
            {
                // Losing focus cancels a drag and freezes the battle.
                _selecting = false;
                return;
            }

            // Unscaled time keeps the battle speed independent of Time.timeScale.
            AdvanceBattle(Mathf.Min(Time.unscaledDeltaTime, 0.1f));
        }

        /// <summary>
        /// Applies each soldier's damage gathered this step. Morale falls by the fraction of
        /// starting strength lost times 90, counting only damage up to remaining health: strength
        /// 10 taking 1.5 loses 13.5 morale. Survivors flash; the dead are removed, shock allies
        /// within 4 by 10 morale and start falling.
        /// </summary>
        private void ApplyDamage(List<Soldier> army)
        {
            // Walks backwards so removing a dead soldier does not skip the next one.
            for (var index = army.Count - 1; index >= 0; index--)
            {
                var soldier = army[index];
                if (soldier.IncomingDamage > 0)
                {
                    MoraleLoss(soldier, Mathf.Min(soldier.Health, soldier.IncomingDamage) / Mathf.Max(1, soldier.Strength) * 90f,
                        "承受伤亡");
                    // Any hit resets both recovery clocks, so morale regains nothing for another 4
                    // s.
                    soldier.SinceHit = soldier.SafeTime = 0f;
                    soldier.Health -= soldier.IncomingDamage;
                    soldier.IncomingDamage = 0;
                    if (soldier.Health > 0.001f)
                    {
                        soldier.Hit = 0.16f;
                        if (_flash != null)
                        {
                            var team = soldier.Side < 0 ? _friendlyColor : _enemyColor;
                            _flash.SetColor("_TeamColor", Color.Lerp(team, new Color(1f, 0.31f, 0.20f), 0.66f));
                            _flash.SetFloat("_Hit", 0.62f);
                            foreach (var renderer in soldier.ModelRenderers) renderer.SetPropertyBlock(_flash);
                        }
                        continue;
                    }

                    // SelectedCount is kept in step when a selected unit dies.
                    if (soldier.Selected)
                    {
                        SelectedCount--;
                    }
                    if (soldier.Ring != null)
                    {
                        soldier.Ring.SetActive(false);
                    }
                    ShockNearby(soldier, army, 10f, "附近友军被击溃");
                    _falling.Add(soldier);
                    army.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Rolls a dead model up to 79 degrees over 0.42 s and destroys it at 0.72 s.
        /// </summary>
        private void StepFalling(float dt)
        {
            for (var index = _falling.Count - 1; index >= 0; index--)
            {
                var soldier = _falling[index];
                soldier.Fall += dt;
                if (soldier.Fall >= 0.72f)
                {
                    Release(soldier.Root.gameObject);
                    _falling.RemoveAt(index);
                }
                else if (soldier.Visual != null)
                {
                    soldier.Visual.localRotation = Quaternion.Euler(0, 0,
                        -79f * Mathf.SmoothStep(0f, 1f, soldier.Fall / 0.42f)) * soldier.VisualRest;
                }
            }
        }

        /// <summary>
        /// Health is rounded up per unit, so any survivor counts at least 1.
        /// </summary>
        private static TroopRoster Survivors(List<Soldier> army)
        {
            var roster = new TroopRoster();
            foreach (var soldier in army)
            {
                roster.Add(soldier.Kind, Mathf.CeilToInt(soldier.Health));
            }

            return roster;
        }

        /// <summary>
        /// Ends the battle as a loss; does nothing if it has already ended.
        /// </summary>
        public void Retreat()
        {
            if (!Finished)
            {
                Finish(false);
            }
        }

        /// <summary>
        /// Runs once: stops all missiles without applying them, hides the order marker, builds the
        /// loss reports from survivors plus escaped troops, records whether the defender line broke
        /// and invokes the callback.
        /// </summary>
        private void Finish(bool won)
        {
            if (Finished)
            {
                return;
            }

            Finished = true;
            _selecting = false;
            _impacts.Clear();
            foreach (var shot in _shots)
            {
                if (shot != null)
                {
                    shot.Line.enabled = false;
                    shot.Target = null;
                }
            }
            _destination.SetActive(false);
            var remainingFriendly = Survivors(_friendly) + _escapedFriendly;
            var remainingEnemies = Survivors(_enemies) + _escapedEnemies;
            _friendlyLosses = Losses("我军", _initialFriendly, remainingFriendly) +
                              $" · 溃退撤离 {_escapedFriendly.Total}k";
            _enemyLosses = Losses("敌军", _initialEnemies, remainingEnemies) +
                           $" · 溃退撤离 {_escapedEnemies.Total}k";
            if (_assault != null)
            {
                // The defender line counts as broken only when the battle is won and no
                // defender remains on the field.
                _assault.DefenderLineBroken = won && _enemies.Count == 0;
            }

            _resolve?.Invoke(remainingFriendly, remainingEnemies, won);
        }

        /// <summary>
        /// Reports total losses and losses per kind for every kind present at the start, never
        /// below zero.
        /// </summary>
        private static string Losses(string side, TroopRoster initial, TroopRoster survivors)
        {
            var report = $"{side}损失 {Mathf.Max(0, initial.Total - survivors.Total)}k";
            for (var kind = 0; kind < TroopCatalog.Count; kind++)
            {
                var type = (TroopKind)kind;
                var before = initial.Count(type);
                if (before == 0)
                {
                    continue;
                }
                report += " · " + TroopCatalog.Get(type).Mark + " " + Mathf.Max(0, before - survivors.Count(type)) + "k";
            }

            return report;
        }

        public void SetResult(string result)
        {
            Status = result;
        }

        public int SelectedCount { get; private set; }
        public bool Finished { get; private set; }
        public string Conditions { get; private set; }

        /// <summary>
        /// Soldier models, rings and effects are children of this object; the materials and meshes
        /// created at runtime are released explicitly.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var material in _materials)
            {
                Release(material);
            }
            foreach (var mesh in _scenery)
            {
                Release(mesh);
            }
            if (_ring != null)
            {
                Release(_ring);
            }
        }

        /// <summary>
        /// Destroy is deferred and works only in play mode; in the editor DestroyImmediate is used
        /// instead.
        /// </summary>
        private static void Release(Object item)
        {
            if (Application.isPlaying)
            {
                Destroy(item);
            }
            else
            {
                DestroyImmediate(item);
            }
        }

        /// <summary>
        /// Lowers morale, never below 0, for living soldiers on the field. Casualty losses do not
        /// overwrite a more specific reason set within the last 2 s, while any other reason
        /// replaces it and restarts that 2 s notice.
        /// </summary>
        private void MoraleLoss(Soldier soldier, float amount, string reason)
        {
            if (soldier.Withdrawn || soldier.Health <= 0.001f)
            {
                return;
            }
            soldier.Morale = Mathf.Max(0f, soldier.Morale - amount);
            if (reason != "承受伤亡" || soldier.ShockNotice <= 0f)
            {
                soldier.MoraleReason = reason;
            }
            if (reason != "承受伤亡")
            {
                soldier.ShockNotice = 2f;
            }
        }

        /// <summary>
        /// Every other living ally within 4 loses the given morale.
        /// </summary>
        private void ShockNearby(Soldier source, List<Soldier> allies, float amount, string reason)
        {
            foreach (var ally in allies)
            {
                if (!ReferenceEquals(ally, source) && !ally.Withdrawn &&
                    TacticalTerrain.PlanarDistance(source.Root.localPosition, ally.Root.localPosition) < 4f)
                {
                    MoraleLoss(ally, amount, reason);
                }
            }
        }

        /// <summary>
        /// Per-step morale for one army: periodic threat scans, rout at 20 or below, and recovery
        /// once a unit has gone 4 s without a hit and 3 s without a visible threat. Recovery runs
        /// at 6 per second while routing and 2 otherwise, so a unit routed at 20 rallies about 3.3
        /// s after both conditions hold.
        /// </summary>
        private void StepMorale(List<Soldier> army, List<Soldier> opponents, float dt)
        {
            foreach (var soldier in army)
            {
                if (soldier.Health <= 0.001f || soldier.Withdrawn)
                {
                    continue;
                }

                soldier.SinceHit += dt;
                soldier.ShockNotice = Mathf.Max(0, soldier.ShockNotice - dt);
                soldier.ThreatScan -= dt;
                if (soldier.ThreatScan <= 0f)
                {
                    // Threat perception is periodic and uses the terrain's line-of-sight check.
                    soldier.ThreatScan = 0.25f + (soldier.Slot % 5) * 0.025f;
                    soldier.ThreatNearby = false;
                    foreach (var enemy in opponents)
                    {
                        if (!enemy.Routing && !enemy.Withdrawn && enemy.Health > 0.001f &&
                            _terrain.Obstruction(soldier.Root.localPosition, enemy.Root.localPosition, 4.5f) ==
                            TacticalTerrain.ShotObstruction.None)
                        {
                            soldier.ThreatNearby = true;
                            break;
                        }
                    }
                }
                soldier.SafeTime = soldier.ThreatNearby ? 0f : soldier.SafeTime + dt;
                if (soldier.Morale <= RoutThreshold && !soldier.Routing)
                {
                    soldier.Routing = true;
                    soldier.Pursue = soldier.PendingMove = soldier.Moving = false;
                    soldier.OrderedEnemy = soldier.CombatTarget = null;
                    soldier.ChargeRun = soldier.Aim = 0f;
                    soldier.Route.Clear();
                    soldier.Repath = 0f;
                    // A routing unit heads for its own edge at x = Side times 13.2, keeping its z
                    // within ±6.8.
                    soldier.Target = _terrain.NearestWalkable(new Vector3(soldier.Side * 13.2f, 0,
                        Mathf.Clamp(soldier.Root.localPosition.z, -6.8f, 6.8f)));
                    // Each soldier shocks its neighbours only on its first rout, not on later ones
                    // after rallying.
                    if (!soldier.RoutShockSent)
                    {
                        soldier.RoutShockSent = true;
                        ShockNearby(soldier, army, 7f, "附近友军溃退");
                    }
                    if (soldier.Side < 0)
                    {
                        Status = "部队溃退 · " + soldier.MoraleReason + " · 脱离威胁后自动集结";
                    }
                }
                if (soldier.SinceHit >= 4f && soldier.SafeTime >= 3f)
                {
                    soldier.Morale = Mathf.Min(100f, soldier.Morale + dt * (soldier.Routing ? 6f : 2f));
                    if (soldier.Routing && soldier.Morale >= RallyThreshold)
                    {
                        soldier.Routing = false;
                        soldier.Moving = soldier.PendingMove = false;
                        soldier.Route.Clear();
                        soldier.ThinkTime = soldier.Repath = 0f;
                        soldier.MoraleReason = "脱离威胁，重新集结";
                        if (soldier.Side < 0)
                        {
                            Status = "部队已集结 · 可重新下达移动或攻击命令";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a routing soldier toward its escape point, planning a new route when the old one
        /// is used up and the repath timer allows. Within 0.55 of the point it is marked withdrawn
        /// and CollectWithdrawn removes it.
        /// </summary>
        private void Flee(Soldier soldier, List<Soldier> allies, long technology, float dt)
        {
            var position = soldier.Root.localPosition;
            soldier.Charging = false;
            soldier.Aim = 0f;
            soldier.Holding = false;
            if (soldier.PathIndex >= soldier.Route.Count && soldier.Repath <= 0f)
            {
                TryRoute(soldier, soldier.Target);
            }
            FollowRoute(soldier, allies, technology, dt, false);
            Pose(soldier, (position - soldier.Root.localPosition).sqrMagnitude > 0.00001f,
                false, 0f, dt);
            if (TacticalTerrain.PlanarDistance(soldier.Root.localPosition, soldier.Target) < 0.55f)
            {
                soldier.Withdrawn = true;
            }
        }

        /// <summary>
        /// Moves withdrawn units off the field: their remaining health, rounded up, is added to the
        /// escaped roster, the selection count is adjusted and the model is hidden rather than
        /// destroyed.
        /// </summary>
        private void CollectWithdrawn(List<Soldier> army, ref TroopRoster escaped)
        {
            for (var index = army.Count - 1; index >= 0; index--)
            {
                var soldier = army[index];
                if (!soldier.Withdrawn)
                {
                    continue;
                }
                escaped.Add(soldier.Kind, Mathf.Max(0, Mathf.CeilToInt(soldier.Health)));
                if (soldier.Selected)
                {
                    SelectedCount--;
                }
                soldier.Root.gameObject.SetActive(false);
                army.RemoveAt(index);
            }
        }

        /// <summary>
        /// Three morale states: routing, shaken below 45, steady otherwise.
        /// </summary>
        private string MoraleStatus(Soldier soldier)
        {
            if (soldier.Routing)
            {
                return "溃";
            }
            return soldier.Morale < ShakenThreshold ? "摇" : "稳";
        }

        /// <summary>
        /// One pooled trail; Target is cleared when the trail ends so no dead soldier is held.
        /// </summary>
        private sealed class Shot
        {
            public LineRenderer Line;
            public Vector3 Start;
            public Vector3 End;
            public Soldier Target;
            public float Elapsed;
            public float Duration;
        }

        /// <summary>
        /// Mutable record for one unit model: rig transforms and rest poses, timers, orders, route
        /// and morale. Health and Strength are in the roster's troop counts, shown with a k suffix.
        /// </summary>
        private sealed class Soldier
        {
            public Transform Root;
            public Transform Visual;
            public Transform LeftLeg;
            public Transform RightLeg;
            public Transform Weapon;
            public Transform Shield;
            public Transform Rider;
            public Transform Muzzle;
            public Transform SupportGrip;
            public Transform DrawGrip;
            public Transform StringTop;
            public Transform StringBottom;
            public Transform NockedArrow;
            public Transform DrawFingers;
            public Quaternion FingerRest;
            public Vector3 WeaponBase;
            public Vector3 DrawBase;
            public Quaternion RiderRest;
            public LineRenderer Bowstring;
            public float Aim;
            public float ShotYaw;
            public Quaternion VisualRest;
            public Vector3 VisualBase;
            public float Gait;
            public float ChargePose;
            public float Fall;
            public Renderer[] ModelRenderers;
            public GameObject Ring;
            public Quaternion LeftRest;
            public Quaternion RightRest;
            public Quaternion WeaponRest;
            public Quaternion ShieldRest;
            /// <summary>
            /// Where an ordered move or a rout is heading; IssueOrder sets it and Fight plans the
            /// route to it while PendingMove is set.
            /// </summary>
            public Vector3 Target;
            public bool Selected;
            public float Stride;
            public float Cooldown;
            /// <summary>
            /// Seconds left in the current strike animation; 0.29 for a normal strike, 0.4 for a
            /// charge.
            /// </summary>
            public float Animation;
            public float Hit;
            /// <summary>
            /// Seconds spent standing still; 0.42 or more counts as braced for a legionary.
            /// </summary>
            public float Brace;
            /// <summary>
            /// Distance travelled on charge ground, capped at 5; 2.6 or more makes a mounted melee
            /// unit charge.
            /// </summary>
            public float ChargeRun;
            public float ChargeStopped;
            public float Repath;
            public float FootEffect;
            /// <summary>
            /// Index in the formation, used to stagger timers and spread approach angles, rows and
            /// flanks.
            /// </summary>
            public int Slot;
            /// <summary>
            /// -1 for friendly units, +1 for enemies; positions toward the enemy lie at the
            /// opposite sign of x.
            /// </summary>
            public int Side;
            /// <summary>
            /// Index of the next waypoint in Route; at or beyond Route.Count means the route is
            /// used up.
            /// </summary>
            public int PathIndex;
            public bool Charging;
            public bool Holding;
            /// <summary>
            /// Enemy chosen by a player attack order; it takes priority over CombatTarget only for
            /// player-controlled units.
            /// </summary>
            public Soldier OrderedEnemy;
            public Soldier CombatTarget;
            public float ThinkTime;
            public float ContactTime;
            public float GuardTime;
            /// <summary>
            /// Movement goal for AI units: the target position captured at the last decision, or a
            /// staging point.
            /// </summary>
            public Vector3 Contact;
            public bool PendingMove;
            public bool Flanking;
            public Vector3 RouteGoal;
            public Vector3 LastEnemyPosition;
            public TroopKind Kind;
            public int Strength;
            public float Health;
            /// <summary>
            /// Damage gathered during a step and applied all at once by ApplyDamage.
            /// </summary>
            public float IncomingDamage;
            public bool Pursue;
            public bool Moving;
            /// <summary>
            /// Seconds since the last hit; recovery needs at least 4.
            /// </summary>
            public float SinceHit;
            /// <summary>
            /// Seconds without a visible threat; recovery needs at least 3.
            /// </summary>
            public float SafeTime;
            public float ThreatScan;
            public float ShockNotice;
            public bool ThreatNearby;
            public bool Routing;
            public bool Withdrawn;
            public bool RoutShockSent;
            public readonly Limb[] Arms = new Limb[2];
            public readonly Limb[] Feet = new Limb[2];
            public readonly Limb[] Hooves = new Limb[4];
            public readonly Transform[] MountLegs = new Transform[4];
            public readonly Quaternion[] MountRest = new Quaternion[4];
            public readonly Transform[] MountShins = new Transform[4];
            public readonly Quaternion[] ShinRest = new Quaternion[4];
            /// <summary>
            /// Waypoints filled by the terrain's route finder; the list is reused rather than
            /// replaced.
            /// </summary>
            public readonly List<Vector3> Route = new(24);
            public float Morale = 85f;
            public string MoraleReason = "阵形稳定";
        }
    }
}
