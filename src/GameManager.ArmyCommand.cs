/*
 * Handles army command on the strategy map: it turns mouse events into selections and orders,
 * draws the army markers and info panels, previews routes, shows enemy sieges, and hands pending
 * province assaults to the tactical battle view. Two coordinate systems are in play. IMGUI
 * positions have their origin at the top left, while the camera and Input.mousePosition use the
 * bottom left, and MapGuiPoint flips y between them. The selection set _selectedMapArmies is
 * shared by the pointer handler, the drawing methods and the management panel, and each of them
 * prunes or reads it every frame. The cached route preview and the yield confirmation are cleared
 * whenever the selection is reset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when a tactical battle was actually opened. If the opponent nation is
        /// missing or the assault cannot be resolved, it is finished at once as a loss, using the
        /// forces it already had. If no defenders are left, it is finished as a win against an
        /// empty roster. If the battle view is missing, busy or already showing, it returns false
        /// and leaves the assault pending so a later call can try again.
        /// </summary>
        bool OpenProvinceAssault()
        {
            var assault = _state.Armies.PendingAssault;
            if (assault == null) return false;
            var opponent = _map.GetNation(assault.OpponentId);
            if (opponent == null || !_state.Armies.CanResolveAssault(assault))
            {
                Feed(_state.Armies.FinishAssault(assault, assault.Attackers, assault.Defenders, false));
                return false;
            }
            var defenders = assault.Defenders;
            if (defenders.Total == 0)
            {
                Feed(_state.Armies.FinishAssault(assault, assault.Attackers, default(TroopRoster), true));
                return false;
            }
            var battle = BattleView.Instance;
            // Nothing is resolved on this path, so the same PendingAssault is still there on the
            // next attempt.
            if (battle == null || battle.Command != null || battle.IsOn) return false;
            // The retreat confirmation, open panels and map selection are cleared first, so none
            // of them carries over into or behind the battle screen.
            _confirmBattleRetreat = false;
            CloseAllPanels();
            ResetMapArmySelection();
            string enemy = assault.AgainstRebels ? WarConsequences.Name(_state.Conflict.Cell(assault.Destination.Id).faction) : opponent.NameZh;
            // The title is the province label and terrain, plus at most one situation tag. The
            // defender sortie tag wins over the player-defends tag, which wins over the
            // amphibious-landing tag. The opponent's name comes last.
            string title = _map.ProvLabel(assault.Destination.Id) + " · " + Zh(assault.Destination.Terrain) +
                (assault.DefenderSortie ? " · 守军出击" : assault.PlayerDefends ? " · 防御战" : assault.AmphibiousLanding ? " · 港口登陆" : "") +
                " · " + _state.Player.NameZh + " 对阵 " + enemy;
            float bend;
            bool crossing = AssaultCrossesRiver(assault, out bend);
            var terrain = new TacticalTerrain(assault.Destination.Terrain, assault.Destination.Id, crossing, bend);
            // Rebel opponents have no nation colour, so a fixed red is used for them. When the
            // battle ends, the callback receives the surviving attackers, the field defenders and
            // the outcome, and passes them to FinishAssault.
            battle.OpenCommand(title, _state.Player.Color, assault.AgainstRebels ? new Color(0.8f, 0.22f, 0.25f) : opponent.Color,
                assault, terrain, (attackers, fieldDefenders, won) =>
                {
                    string line = _state.Armies.FinishAssault(assault, attackers, fieldDefenders, won);
                    battle.Command.SetResult(line);
                    // After a win, the captured province becomes the selected province and the
                    // player's nation becomes the selected nation.
                    if (won) { _selProvId = assault.Destination.Id; _selNationId = _state.PlayerNationId; }
                    Feed(line);
                });
            StartDelegatedClock();
            return true;
        }

        /// <summary>
        /// An amphibious landing never counts as a river crossing, and in that case bend stays 0.
        /// Otherwise bend and the result come from TacticalTerrain.TryRiverCrossing for the origin
        /// and destination provinces.
        /// </summary>
        bool AssaultCrossesRiver(ProvinceAssault assault, out float bend)
        {
            bend = 0f;
            return !assault.AmphibiousLanding && TacticalTerrain.TryRiverCrossing(_map, assault.OriginProvinceId, assault.Destination.Id, out bend);
        }

        /// <summary>
        /// Also resets _confirmYield to 0, the value that means no province is waiting for a second
        /// yield click.
        /// </summary>
        void ResetMapArmySelection()
        {
            _mapArmyDragging = false;
            _selectedMapArmies.Clear();
            _armyRoutePreview = null;
            _confirmYield = 0;
        }

        /// <summary>
        /// Flips y between the screen's bottom-left origin and IMGUI's top-left origin. Applying it
        /// twice gives back the original point, which is why it converts in both directions
        /// throughout the file.
        /// </summary>
        static Vector2 MapGuiPoint(Vector2 screen)
        {
            return new Vector2(screen.x, Screen.height - screen.y);
        }

        /// <summary>
        /// Stationary armies that share a province are spread into a grid so their markers don't
        /// overlap. Marching armies are drawn at their own interpolated position and are neither
        /// offset nor counted in the grid.
        /// </summary>
        Rect ArmyMarker(ProvinceArmy army)
        {
            var center = MapGuiPoint(_cam.WorldToScreenPoint(_state.Armies.Position(army)));
            if (!army.IsMarching)
            {
                int stackIndex = 0, stackCount = 0;
                foreach (var other in _state.Armies.Units)
                {
                    if (other.IsMarching || other.province != army.province) continue;
                    if (other == army) stackIndex = stackCount;
                    stackCount++;
                }
                if (stackCount > 1)
                {
                    // The grid has at most 3 columns, 104 px apart and centred, with rows 31 px
                    // apart. For example, with 5 stacked armies, index 0 shifts x by −104 px, and
                    // index 4 (column 1, row 1) keeps its x and moves down 31 px.
                    int columns = Mathf.Min(3, stackCount);
                    center.x += (stackIndex % columns - (columns - 1) * 0.5f) * 104f;
                    center.y += stackIndex / columns * 31f;
                }
            }
            // The rectangle's left edge is 50 px before the centre and its top edge 14 px above
            // it. Its size is ArmyMarkerWidth by ArmyMarkerHeight.
            return new Rect(center.x - 50f, center.y - 14f, ArmyMarkerWidth, ArmyMarkerHeight);
        }

        /// <summary>
        /// Normalises the anchor and cursor so the rectangle is valid whichever direction the drag
        /// went.
        /// </summary>
        Rect MapArmySelectionRect()
        {
            var origin = Vector2.Min(_mapArmyAnchor, _mapArmyCursor);
            var end = Vector2.Max(_mapArmyAnchor, _mapArmyCursor);
            return Rect.MinMaxRect(origin.x, origin.y, end.x, end.y);
        }

        /// <summary>
        /// A drag counts as a box selection once it covers at least 7 px, since 7² = 49. Shorter
        /// drags are treated as clicks.
        /// </summary>
        bool IsMapArmyBox => (_mapArmyCursor - _mapArmyAnchor).sqrMagnitude >= 49f;

        /// <summary>
        /// The event's mouse position is in GUI coordinates, and point is the same position in
        /// screen coordinates for the UI and province hit tests. A right-click issues orders. A
        /// left press starts a drag. A left release either box-selects or click-selects an army, or
        /// else selects the province under the pointer.
        /// </summary>
        void ReadMapArmyPointer(Event e, Rect previousModalRect)
        {
            if (_state.IsObserver) return;
            // Drops armies that were destroyed or removed since the last event, so every later
            // step sees only live units.
            _selectedMapArmies.RemoveWhere(army => army.strength == 0 || !_state.Armies.Units.Contains(army));
            // Panning the map, an open modal, a lost focus or no player all cancel any drag in
            // progress.
            if (_state.Player == null || !Application.isFocused || _mapDragging || MapInputModal)
            {
                _mapArmyDragging = false;
                return;
            }
            var t = e.type;
            if (t != EventType.MouseDown && t != EventType.MouseDrag && t != EventType.MouseUp) return;
            var screen = e.mousePosition;
            var point = MapGuiPoint(screen);
            // A position only counts as on the map if it is inside the window and not over map UI
            // or over the modal rectangle from the previous frame.
            bool inMap = screen.x >= 0f && screen.x < Screen.width && screen.y >= 0f && screen.y < Screen.height &&
                !PointerOverMapUi(point, true) && !previousModalRect.Contains(screen);
            // Shift+right-click queues the destination for every selected army. A plain
            // right-click orders them there at once, and the control flag is passed on to Order.
            if (e.button == 1 && t == EventType.MouseDown && inMap && _selectedMapArmies.Count > 0)
            {
                var province = ProvinceAtPointer(point);
                Feed(e.shift ? _state.Armies.QueueOrder(_selectedMapArmies, province) :
                    _state.Armies.Order(_selectedMapArmies, province, e.control));
                _armyRoutePreview = null;
                e.Use();
                return;
            }
            if (e.button != 0) return;
            if (inMap && t == EventType.MouseDown)
            {
                _mapArmyDragging = true;
                _mapArmyCursor = _mapArmyAnchor = screen;
                e.Use();
                return;
            }
            if (!_mapArmyDragging) return;
            // While dragging, the cursor is clamped to the window and kept below the top bar, so
            // the box never reaches over the bar.
            _mapArmyCursor = new Vector2(Mathf.Clamp(screen.x, 0f, Screen.width), Mathf.Clamp(screen.y, MapTopBarRect().yMax, Screen.height));
            e.Use();
            if (t != EventType.MouseUp) return;
            _mapArmyDragging = false;
            // A release off the map that isn't a box drag leaves the selection as it was.
            if (!inMap && !IsMapArmyBox) return;
            // Without Shift the new selection replaces the old one. With Shift it adds to it.
            if (!e.shift) _selectedMapArmies.Clear();
            _armyRoutePreview = null;
            if (IsMapArmyBox)
            {
                var box = MapArmySelectionRect();
                foreach (var army in _state.Armies.Units)
                {
                    var marker = ArmyHitRect(army);
                    // Armies whose marker centre lies under map UI or the modal rectangle are
                    // skipped even if the box overlaps them.
                    if (!box.Overlaps(marker)) continue;
                    var center = MapGuiPoint(marker.center);
                    if (!PointerOverMapUi(center, true) && !previousModalRect.Contains(marker.center)) _selectedMapArmies.Add(army);
                }
                if (_selectedMapArmies.Count > 0) CloseAllPanels();
                return;
            }
            ProvinceArmy hovered = null;
            float hoveredDistance = float.PositiveInfinity;
            // When hit rectangles overlap, the army whose marker centre is nearest the pointer is
            // picked.
            foreach (var army in _state.Armies.Units)
            {
                var marker = ArmyMarker(army);
                var hit = ArmyHitRect(army);
                if (!hit.Contains(screen)) continue;
                float distance = (marker.center - screen).sqrMagnitude;
                // With a strict greater-than test, an army at an equal distance later in Units
                // replaces the earlier one.
                if (distance > hoveredDistance) continue;
                hovered = army;
                hoveredDistance = distance;
            }
            if (hovered != null)
            {
                // With Shift, clicking an army that is already selected removes it. In every other
                // case the army is added.
                if (!e.shift || !_selectedMapArmies.Remove(hovered)) _selectedMapArmies.Add(hovered);
                _selProvId = hovered.province;
                _selNationId = _map.GetProvinceById(hovered.province)?.OwnerId;
            }
            else
            {
                var province = ProvinceAtPointer(point);
                _selProvId = province != null ? province.Id : 0;
                _selNationId = province?.OwnerId ?? "";
                // A plain click on a province can open the development screen instead. It returns
                // early so that the screen isn't closed again by CloseAllPanels below.
                if (!e.shift && OpenTopicProvince(province)) return;
            }
            CloseAllPanels();
        }

        /// <summary>
        /// The trade layer opens the development screen for any land province, on its routes page
        /// with the trade ledger and local receipts shown. The economy and control layers open it
        /// only for provinces the player owns. Sea provinces, historical mode and having no player
        /// never open it.
        /// </summary>
        bool OpenTopicProvince(Province province)
        {
            if (province == null || province.IsSea || _state.HistoricalMode || _state.Player == null) return false;
            bool tradeLayer = _strategyLayer == StrategyLayer.Trade;
            bool siteLayer = _strategyLayer == StrategyLayer.Economy || _strategyLayer == StrategyLayer.Control;
            if (!tradeLayer && (!siteLayer || province.OwnerId != _state.Player.Id)) return false;
            OpenDevelopment();
            if (tradeLayer) { _developmentPage = DevelopmentPage.Routes; _showTradeLedger = _localReceipts = true; }
            return true;
        }

        /// <summary>
        /// The pointer is in screen space. A depth of minus the camera's z puts the world point on
        /// the z = 0 plane when the camera looks along the z axis.
        /// </summary>
        Province ProvinceAtPointer(Vector2 pointer)
        {
            var world = _cam.ScreenToWorldPoint(new Vector3(pointer.x, pointer.y, -_cam.transform.position.z));
            return _map.ProvinceAtWorld(world.x, world.y);
        }

        /// <summary>
        /// Draws only during Repaint, so nothing here reacts to input. The infantry texture is
        /// loaded once and used as the fallback marker icon.
        /// </summary>
        void DrawMapArmies()
        {
            if (_state.Player == null || Event.current.type != EventType.Repaint) return;
            if (_mapInfantry == null)
                _mapInfantry = Resources.Load<Texture2D>("SandboxBattle/MapInfantry");
            var previousColor = GUI.color;
            DrawArmyRoutePreview();
            foreach (var a in _state.Armies.Units)
            {
                var r = ArmyMarker(a);
                // Markers that are fully off screen, or whose bottom edge is above the top bar's
                // lower edge, are skipped.
                if (r.xMax < 0f || r.xMin > Screen.width || r.yMax < MapTopBarRect().yMax || r.yMin > Screen.height) continue;
                // The outer colour picks the first match from this list: selected, supply below
                // 20, supply below 60, then normal.
                GUI.color = _selectedMapArmies.Contains(a) ? new Color(.98f, .82f, .39f) :
                    a.SupplyReserve < 20 ? new Color(.94f, .35f, .31f) : a.SupplyReserve < 60 ? new Color(.88f, .6f, .29f) : new Color(.51f, .65f, .64f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = a.SeaTransport ? new Color(.1f, .28f, .4f) : a.IsMarching ? new Color(.2f, .29f, .24f) : new Color(.1f, .16f, .16f);
                // The fill is inset by 1 px, so the outer colour shows only as a one-pixel border.
                GUI.DrawTexture(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), Texture2D.whiteTexture);
                GUI.color = Color.white;
                // Every marker in Units is drawn with the player nation's flag.
                DrawFlag(new Rect(r.x + 3f, r.center.y - 6f, 17f, 12f), _state.PlayerNationId, _state.Player);
                if (a.SeaTransport)
                    GUI.Label(new Rect(r.x + ArmyMarkerIconWidth, r.y, 24f, r.height), a.SeaReturning ? "返" : "船", _small);
                else
                {
                    // Uses the icon of the dominant troop kind. If there is none, it falls back to
                    // the map infantry texture, and if that is also missing no icon is drawn.
                    var icon = TroopPresentation.Icon(TroopPresentation.Dominant(a.Roster, -1));
                    if (icon == null) icon = _mapInfantry;
                    if (icon != null) GUI.DrawTexture(new Rect(r.x + ArmyMarkerIconWidth, r.y + 1f, ArmyMarkerIconWidth, r.height - 2f), icon, ScaleMode.ScaleToFit, true);
                }
                float stats = r.x + ArmyMarkerIconWidth + 22f;
                GUI.Label(new Rect(stats, r.y, r.xMax - stats - 4f, r.height),
                    a.strength + (a.Reservist ? "k备" : "k") + (_state.Armies.Besieging(a) ? "围" : ""), _small);
            }
            if (_selectedMapArmies.Count > 0)
            {
                // Shows the lowest supply reserve in the selection, starting from 100, and the
                // total number of queued waypoints.
                int lowestReserve = 100, pendingOrders = 0;
                foreach (var army in _selectedMapArmies) lowestReserve = Mathf.Min(lowestReserve, army.SupplyReserve);
                foreach (var army in _selectedMapArmies) pendingOrders += army.Waypoints?.Length ?? 0;
                float panelWidth = Mathf.Min(760f, Screen.width - 32f);
                var info = new Rect((Screen.width - panelWidth) * .5f, MapTopBarRect().yMax + 8f, panelWidth, ArmyMarkerHeight);
                string eta = "";
                if (_selectedMapArmies.Count == 1)
                {
                    var single = _selectedMapArmies.First();
                    if (single.IsMarching)
                    {
                        // A sea transport that is returning heads to its own province. Any other
                        // marching army heads to the next entry of its route.
                        int targetProvince = single.SeaReturning ? single.province : single.route[single.next];
                        eta = " · " + _map.ProvLabel(targetProvince) + " " +
                            _state.Time.ArrivalDate(_state.Armies.DaysToNextProvince(single)) + "到";
                    }
                }
                GUI.Box(info, string.Format("已选 {0} 支 · 补给 {1}% · 右键行军 · Ctrl+右键围城 · Shift+右键排队",
                    _selectedMapArmies.Count, lowestReserve) + (pendingOrders > 0 ? string.Format(" · 后续 {0} 项", pendingOrders) : "") + eta, _panel);
            }
            if (_mapArmyDragging && IsMapArmyBox)
            {
                var box = MapArmySelectionRect();
                GUI.color = new Color(.97f, .79f, .38f, .15f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                GUI.color = new Color(.97f, .79f, .38f);
                GUI.DrawTexture(new Rect(box.x, box.y, box.width, 1f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(box.x, box.yMax, box.width, 1f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(box.x, box.y, 1f, box.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(box.xMax, box.y, 1f, box.height), Texture2D.whiteTexture);
            }
            GUI.color = previousColor;
        }

        /// <summary>
        /// Returns an empty rectangle, which callers test by its zero width, while any panel or
        /// event is open. It also does so when there is nothing to manage: no selection, an empty
        /// recruitment template and no army in a control group.
        /// </summary>
        Rect ArmyManagementRect()
        {
            if (_state == null || _state.IsObserver || OpenPanelCount() != 0 || _currentEvent != null ||
                (_selectedMapArmies.Count == 0 && _state.Armies.RecruitmentTemplate.Total == 0 &&
                !_state.Armies.Units.Any(army => army.ControlGroups != 0))) return default(Rect);
            float width = Mathf.Min(688f, Screen.width - 24f);
            return new Rect((Screen.width - width) * .5f, MapTopBarRect().yMax + 69f, width, 173f);
        }

        /// <summary>
        /// The loop leaves single set to the last army it visits, which is the only one when
        /// exactly one army is selected. With an empty selection, the Count checks stop single from
        /// being read.
        /// </summary>
        void DrawArmyManagement()
        {
            var r = ArmyManagementRect();
            if (r.width <= 0f) return;
            MarkHover(r);
            GUI.Box(r, "", _panel);
            ProvinceArmy single = null;
            int pendingOrders = 0;
            foreach (var army in _selectedMapArmies) { single = army; pendingOrders += army.Waypoints?.Length ?? 0; }
            // An army that is ashore in a province where it cannot be stationed is treated as
            // docked, and it gets no split control.
            bool naval = _selectedMapArmies.Count == 1 && !single.SeaTransport &&
                !_state.Armies.CanStation(_map.GetProvinceById(single.province));
            if (_selectedMapArmies.Count == 1 && single.strength > 1 && !single.SeaTransport && !naval)
            {
                // The detachment must leave at least 1k behind. For example, at strength 12 the
                // amount is clamped to between 1 and 11, and the ±5 buttons stay within that
                // range.
                int splitAvailable = single.strength - 1;
                _splitStrength = Mathf.Clamp(_splitStrength, 1, splitAvailable);
                if (GUI.Button(new Rect(r.x + 8f, r.y + 3f, 42f, 25f), "−5", _btn)) _splitStrength = Mathf.Max(1, _splitStrength - 5);
                if (GUI.Button(new Rect(r.x + 54f, r.y + 3f, 42f, 25f), "+5", _btn)) _splitStrength = Mathf.Min(splitAvailable, _splitStrength + 5);
                if (GUI.Button(new Rect(r.x + 101f, r.y + 3f, 135f, 25f), string.Format("分兵留守 {0}k", _splitStrength), _btn))
                {
                    Feed(_state.Armies.Split(single, _splitStrength));
                    _armyRoutePreview = null;
                }
            }
            else if (_selectedMapArmies.Count > 1)
            {
                if (GUI.Button(new Rect(r.x + 8f, r.y + 3f, 128f, 25f), "同省合兵", _btn))
                {
                    Feed(_state.Armies.Merge(_selectedMapArmies));
                    _armyRoutePreview = null;
                }
            }
            else GUI.Label(new Rect(r.x + 8f, r.y + 3f, 255f, 25f), naval ? "条约港停靠 · 右键可继续转运" : "本国陆地可分兵", _smallL);
            // Clears only the queued waypoints. The march that is already under way goes on.
            if (pendingOrders > 0 && GUI.Button(new Rect(r.xMax - 135f, r.y + 3f, 125f, 25f), "清除后续军令", _btn))
            {
                foreach (var army in _selectedMapArmies) army.Waypoints = null;
                Feed("已清除后续军令，当前行军继续。");
            }
            DrawSelectedTroopRoster(new Rect(r.x + 8f, r.y + 34f, r.width - 16f, 27f));
            DrawArmyOrganization(r);
        }

        /// <summary>
        /// The counts are added up per TroopKind index over the whole selection, using an array
        /// that is reused and zeroed at the start of each call. Each kind with a non-zero total
        /// gets one clickable cell that opens its details.
        /// </summary>
        void DrawSelectedTroopRoster(Rect row)
        {
            System.Array.Clear(_selectedTroopCounts, 0, _selectedTroopCounts.Length);
            foreach (var army in _selectedMapArmies)
            {
                var roster = army.Roster;
                for (int i = 0; i < _selectedTroopCounts.Length; i++)
                    _selectedTroopCounts[i] += roster.Count((TroopKind)i);
            }
            int present = 0;
            foreach (int count in _selectedTroopCounts) if (count > 0) present++;
            if (present == 0) return;
            if (Event.current.type == EventType.Repaint)
                UiTheme.Fill(new Rect(row.x, row.y - 3f, row.width, 1f), UiTheme.BrassDeep);
            GUI.Label(new Rect(row.x, row.y, 45f, row.height), "编成", _smallL);
            // The row after the 49 px label is shared evenly among the kinds present, minus 4 px
            // spacing, up to ArmyMarkerWidth. For example, a 672 px row with 3 kinds gives (672 −
            // 49) / 3 − 4 ≈ 203.7 px before that cap.
            float cellWidth = Mathf.Min(ArmyMarkerWidth, (row.width - 49f) / present - 4f);
            float x = row.x + 49f;
            for (int i = 0; i < _selectedTroopCounts.Length; i++)
            {
                int count = _selectedTroopCounts[i];
                if (count <= 0) continue;
                var kind = (TroopKind)i;
                var cell = new Rect(x, row.y, cellWidth, row.height);
                if (GUI.Button(cell, "", _btn)) OpenTroopDetails(kind);
                var icon = TroopPresentation.Icon(kind);
                if (icon != null) GUI.DrawTexture(new Rect(cell.x + 4f, cell.y + 3f, ArmyMarkerIconWidth, ArmyMarkerIconWidth),
                    icon, ScaleMode.ScaleToFit);
                EconomyLine(new Rect(cell.x + ArmyMarkerHeight, cell.y + 1f, cell.width - 32f, cell.height - 2f), count + "k", _smallL);
                x += cellWidth + 4f;
            }
        }

        /// <summary>
        /// Returns the first threatening army in list order, so only one siege is ever shown in the
        /// warning bar at a time.
        /// </summary>
        CampaignArmy CampaignWarning()
        {
            if (_state == null || _state.IsObserver || _state.Player == null) return null;
            foreach (var army in _state.Campaign.Armies)
                if (_state.Campaign.Threatens(army)) return army;
            return null;
        }

        Rect CampaignWarningRect()
        {
            if (OpenPanelCount() != 0 || CampaignWarning() == null) return default(Rect);
            return new Rect(10f, 128f, Mathf.Min(430, Screen.width - 22), 62f);
        }

        /// <summary>
        /// Only enemies with strength above 0, at war with the player and with a known province
        /// anchor get a marker. The result is false if the marker is off screen or its top edge is
        /// not below the top bar.
        /// </summary>
        bool VisibleCampaignMarker(CampaignArmy army, out Rect marker)
        {
            marker = default(Rect);
            if (army.unit.strength <= 0 || !_state.Diplomacy.AtWar(_state.PlayerNationId, army.nation)) return false;
            Vector2 anchor;
            if (!_map.TryProvinceAnchor(army.unit.province, out anchor)) return false;
            var center = MapGuiPoint(_cam.WorldToScreenPoint(_state.Armies.Position(army.unit)));
            marker = new Rect(center.x - 70f, center.y - 27f, ArmyDetailZoom, 23f);
            return marker.xMax > 0f && marker.xMin < Screen.width && marker.yMin > MapTopBarRect().yMax && marker.yMin < Screen.height;
        }

        void DrawCampaignArmies()
        {
            if (_state.Player == null || _state.IsObserver) return;
            // The markers are drawn on Repaint only. The warning bar below runs on every event, so
            // its buttons can take clicks.
            if (Event.current.type == EventType.Repaint)
                foreach (var enemy in _state.Campaign.Armies)
                {
                    Rect r;
                    if (!VisibleCampaignMarker(enemy, out r)) continue;
                    var previous = GUI.color;
                    GUI.color = new Color(1f, .52f, .45f);
                    GUI.Box(r, "", _btn);
                    GUI.color = Color.white;
                    DrawFlag(new Rect(r.x + 4f, r.center.y - 6f, 17f, 12f), enemy.nation, _map.GetNation(enemy.nation));
                    GUI.Label(new Rect(r.x + 23f, r.y, r.width - 25f, r.height),
                        string.Format("敌军 {0}k · {1}", enemy.unit.strength, StrategicArmies.IntentText(enemy.intent)), _small);
                    GUI.color = previous;
                }
            var bar = CampaignWarningRect();
            if (bar.width <= 0f) return;
            var army = CampaignWarning();
            if (army == null) return;
            GUI.Box(bar, "", _panel);
            GUI.Label(new Rect(bar.x + 8f, bar.y + 4f, bar.width - 16f, 22f),
                _state.Diplomacy.Name(army.nation) + string.Format(" {0}k 围攻 ", army.unit.strength) + _map.ProvLabel(army.siege), _smallL);
            if (GUI.Button(new Rect(bar.x + 8f, bar.y + 29f, 92f, 25f), "定位", _btn)) FocusConflictProvince(army.siege);
            // The yield button appears only when the besieged province has no garrison. The first
            // click stores the province id in _confirmYield and turns the button into a
            // confirmation. A second click on the same siege yields the province and resets it to
            // 0.
            if (_state.Armies.Garrison(army.siege) == 0 &&
                GUI.Button(new Rect(bar.x + 106f, bar.y + 29f, 132f, 25f), _confirmYield == army.siege ? "确认放弃省份" : "撤守无兵省份", _btn))
            {
                if (_confirmYield == army.siege) { Feed(_state.Armies.YieldUndefended(army)); _confirmYield = 0; }
                else _confirmYield = army.siege;
            }
        }

        /// <summary>
        /// The preview is dropped whenever the selection, a drag, focus, an open panel, an event or
        /// UI under the pointer would make it meaningless. A pointer that is off screen or over sea
        /// keeps the cached preview but draws nothing.
        /// </summary>
        void DrawArmyRoutePreview()
        {
            if (_selectedMapArmies.Count == 0 || _mapArmyDragging || _mapDragging || !Application.isFocused || OpenPanelCount() > 0 ||
                _currentEvent != null || PointerOverMapUi(Input.mousePosition, true)) { _armyRoutePreview = null; return; }
            var pointer = (Vector2)Input.mousePosition;
            if (pointer.x < 0f || pointer.y < 0f || pointer.x >= Screen.width || pointer.y >= Screen.height) return;
            var province = ProvinceAtPointer(pointer);
            if (province == null || province.IsSea) return;
            // The preview is recomputed when the hovered province changes, or at most every 0.32 s
            // of unscaled time while the pointer stays on it.
            if (_armyRoutePreview == null || _previewDestination != province.Id || Time.unscaledTime >= _previewRefresh)
            {
                _previewDestination = province.Id;
                _previewRefresh = Time.unscaledTime + 0.32f;
                _armyRoutePreview = _state.Armies.Preview(_selectedMapArmies, province);
            }
            var preview = _armyRoutePreview;
            string detail = preview.Message;
            if (preview.Routes.Count > 0)
            {
                // The slowest route, which is the first one in case of a tie, is the path drawn
                // and labelled. The supply shown is the lowest of all routes.
                var slowest = preview.Routes[0];
                float longest = slowest.Seconds;
                int worstSupply = slowest.LowestSupply;
                foreach (var route in preview.Routes)
                {
                    if (route.Seconds > slowest.Seconds) slowest = route;
                    longest = Mathf.Max(longest, route.Seconds);
                    worstSupply = Mathf.Min(worstSupply, route.LowestSupply);
                }
                // Sea routes are blue. Land routes turn red when any route's lowest supply is
                // below 20, and are gold otherwise.
                var color = slowest.BySea ? new Color(.47f, .73f, .81f, .87f) :
                    worstSupply < 20 ? new Color(.88f, .48f, .38f, .9f) : new Color(.87f, .72f, .42f, .87f);
                _marchScreenPoints.Clear();
                if (slowest.BySea)
                    foreach (var waypoint in slowest.SeaLine) AddMarchPoint(waypoint);
                else
                {
                    AddMarchPoint(_state.Armies.Position(slowest.Army));
                    foreach (int id in slowest.Provinces)
                    {
                        Vector2 anchor;
                        if (_map.TryProvinceAnchor(id, out anchor)) AddMarchPoint(anchor);
                    }
                }
                DrawMarchPath(color, !slowest.BySea);
                // Each second of route time counts as 15 days. For example, 2.4 s gives 36 days,
                // and that figure is rounded up for the day count and also used for the arrival
                // date.
                float averageDays = longest * 15f;
                detail = string.Format("{0} · {1} 支 · 约 {2} 天 · 预计 {3} 到 · 最低补给 {4}%",
                    slowest.BySea ? "海运" : "陆路", preview.Routes.Count, Mathf.CeilToInt(averageDays),
                    _state.Time.ArrivalDate(averageDays), worstSupply) +
                    (slowest.BySea ? "" : string.Format(" · 险地 {0} 段 · 渡河 {1} 次", slowest.RoughLegs, slowest.RiverCrossings)) +
                    (preview.Blocked > 0 ? string.Format(" · {0} 支无法抵达", preview.Blocked) : "");
            }
            var previous = GUI.color; GUI.color = Color.white;
            float width = Mathf.Min(740f, Screen.width - 32f);
            GUI.Box(new Rect((Screen.width - width) * .5f, MapTopBarRect().yMax + 38f, width, ArmyMarkerHeight),
                FitToWidth(_small, _map.ProvLabel(province.Id) + " · " + detail, width - 20f), _panel);
            GUI.color = previous;
        }

        /// <summary>
        /// Converts a world point into GUI space and skips it if it is within 0.5 px of the last
        /// point, since 0.25 is that distance squared. This keeps repeated anchors from adding
        /// zero-length segments to the path.
        /// </summary>
        void AddMarchPoint(Vector2 world)
        {
            var point = MapGuiPoint(_cam.WorldToScreenPoint(world));
            if (_marchScreenPoints.Count == 0 || (_marchScreenPoints[_marchScreenPoints.Count - 1] - point).sqrMagnitude > .25f)
                _marchScreenPoints.Add(point);
        }
    }
}
