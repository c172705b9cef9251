/*
 * Draws the map screen's IMGUI overlays and places pooled 3D army figures on the map. Both march
 * paths and sea lanes end in DrawScreenSegment, which draws a line by rotating a texture rect
 * under a saved and restored GUI matrix. RefreshMapMiniatures walks the armies under a shared cap
 * and hands each to PlaceArmyMiniatures and PlaceArmyMiniature, which reuse pooled models. It
 * refills _armiesWithMiniatures, which ArmyHitRect reads later to enlarge click areas. The place
 * search and the peace footer keep their state in fields between IMGUI passes, and the footer uses
 * _peaceConfirmation as a two-click guard keyed to the exact terms.
 */
using System.Linq;
using UnityEngine;

namespace RiverOfHistory
{
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Draws _marchScreenPoints, which are already in GUI coordinates, as a soft-edged stroke.
        /// The stroke texture is built on the first call and reused after that. Each interior
        /// vertex is either cut into a short curve or passed through as a sharp corner.
        /// </summary>
        private void DrawMarchPath(Color color, bool roundLandCorners)
        {
            // With exactly two points the loop below does nothing, and the final call draws the
            // whole line.
            if (_marchScreenPoints.Count < 2) return;
            // Land routes curve their corners; other routes keep the polyline's corners as given.
            if (_marchStroke == null)
            {
                // The texture is one pixel wide and eight tall. DrawScreenSegment stretches its
                // height across the stroke's width, so the eight texels run from one edge of the
                // line to the other.
                _marchStroke = new Texture2D(1, 8, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                // A transparent ramp across the stroke's width softens both edges.
                byte[] alpha = { 0, 48, 186, 255, 255, 186, 48, 0 };
                for (int i = 0; i < alpha.Length; i++)
                    _marchStroke.SetPixel(0, i, new Color32(255, 255, 255, alpha[i]));
                // Apply(false, true) uploads the texture and then makes it non-readable. SetPixel
                // would no longer work on it, which is why it is filled only once.
                _marchStroke.Apply(false, true);
            }
            Vector2 start = _marchScreenPoints[0];
            // Only interior vertices are visited. start always holds where the last drawn piece
            // ended, so pieces join without gaps.
            for (int i = 1; i < _marchScreenPoints.Count - 1; i++)
            {
                Vector2 here = _marchScreenPoints[i];
                Vector2 inbound = here - _marchScreenPoints[i - 1];
                Vector2 outbound = _marchScreenPoints[i + 1] - here;
                // The corner cut is 24% of the shorter adjacent leg, capped at 17 px. For legs of
                // 40 and 100 px it is 9.6 px; for legs of 100 and 200 px, 0.24 × 100 = 24 is
                // capped to 17. A leg is cut by at most 48% in total, so the cuts at its two ends
                // never cross.
                float corner = roundLandCorners
                    ? Mathf.Min(17f, 0.24f * Mathf.Min(inbound.magnitude, outbound.magnitude))
                    : 0f;
                // When corner is 0, arrive and depart both equal the vertex itself, which gives a
                // sharp polyline.
                Vector2 arrive = here - inbound.normalized * corner;
                Vector2 depart = here + outbound.normalized * corner;
                DrawScreenSegment(start, arrive, color, _marchStroke, 3.4f);
                start = arrive;
                // Cuts below half a pixel skip the curve. The next straight piece then starts from
                // arrive, which is practically the vertex.
                if (corner >= 0.5f)
                {
                    const int sections = 5;
                    for (int step = 1; step <= sections; step++)
                    {
                        // u runs 0.2, 0.4, …, 1.0. At u = 1 the curve reaches depart, so the next
                        // straight piece starts exactly where the curve ends.
                        float u = step / (float)sections;
                        // A quadratic Bezier: it starts along the inbound segment and ends
                        // along the outbound segment.
                        Vector2 curve = Vector2.Lerp(Vector2.Lerp(arrive, here, u), Vector2.Lerp(here, depart, u), u);
                        DrawScreenSegment(start, curve, color, _marchStroke, 3.4f);
                        start = curve;
                    }
                }
            }
            // The last piece runs from the end of the last corner, or from the first point if
            // there were no interior points, to the final point.
            DrawScreenSegment(start, _marchScreenPoints[_marchScreenPoints.Count - 1], color, _marchStroke, 3.4f);
        }

        /// <summary>
        /// A zero-size Rect means the panel is hidden, and DrawNavalPanel tests for that through
        /// the width. The panel shows only when no other panel or event is open, and only when a
        /// coastal province is selected or the player already owns a fleet.
        /// </summary>
        private Rect NavalPanelRect()
        {
            if (_state == null || _state.HistoricalMode || _state.Player == null || OpenPanelCount() != 0 || _currentEvent != null)
                return default(Rect);
            Province selected = _map.GetProvinceById(_selProvId);
            if ((selected == null || !selected.IsCoastal) && _state.Maritime.Fleet(_state.PlayerNationId) == null)
                return default(Rect);
            // The width is capped at 432 px, or at the screen width minus a 10 px margin on each
            // side.
            return new Rect(10f, 200f, Mathf.Min(432, Screen.width - 20), 61f);
        }

        /// <summary>
        /// Fleet labels are drawn first and do not depend on the panel. The panel's lane preview,
        /// status line and buttons follow only when NavalPanelRect gives a real rect.
        /// </summary>
        private void DrawNavalPanel()
        {
            Nation player = _state.Player;
            if (player == null || _state.HistoricalMode) return;
            MaritimeSystem m = _state.Maritime;
            // Fleet labels are drawn only in the Repaint pass, so layout and input passes skip the
            // loop over every fleet.
            if (Event.current.type == EventType.Repaint)
                foreach (NavalFleet other in m.Fleets)
                {
                    bool own = other.nation == player.Id;
                    // Empty fleets are never labelled. Foreign fleets are labelled only while
                    // their nation is at war with the player.
                    if (other.ships <= 0 || (!own && !_state.Diplomacy.AtWar(player.Id, other.nation))) continue;
                    Vector2 s = MapGuiPoint(_cam.WorldToScreenPoint(m.Position(other)));
                    // The margins keep the 120 px label, hung below the fleet's point, inside the
                    // screen and clear of the top and bottom bars.
                    if (s.x < 50f || s.x > Screen.width - 50 || s.y < 75f || s.y > Screen.height - 48) continue;
                    Color old = GUI.color;
                    GUI.color = own ? new Color(0.49f, 0.82f, 1f) : new Color(1f, 0.54f, 0.44f);
                    // The duty label is chosen in order of priority: returning, then settlement,
                    // then a destination, then blockade, and escort otherwise. A returning fleet
                    // that still has a destination shows as returning.
                    string duty = other.returning ? "返航" : other.settlement != 0 ? "定居远征" : other.destination != 0 ? "航行" : other.stationBlockade ? "封锁" : "护航";
                    GUI.Box(new Rect(s.x - 60f, s.y + 17f, 120f, 22f), $"舰队 {other.ships} 艘 · {duty}", _btn);
                    GUI.color = old;
                }
            // The rect is checked only after the labels, so fleets stay labelled while the panel
            // is hidden.
            Rect r = NavalPanelRect();
            if (r.width <= 0f) return;
            Province p = _map.GetProvinceById(_selProvId);
            NavalFleet fleet = m.Fleet(player.Id);
            if (Event.current.type == EventType.Repaint)
            {
                // The previewed sea lane, with runs of equal steps merged into single segments.
                SeaLane lane = m.PreviewLane(player, p);
                if (lane != null)
                {
                    Vector2[] point = lane.Points;
                    int chain = 0;
                    for (int i = 1; i < point.Length; i++)
                    {
                        // A point is skipped while the step into it exactly equals the step out of
                        // it. chain keeps the start of the current run. For
                        // (0,0),(1,0),(2,0),(2,1): i=1 is skipped, i=2 draws (0,0)–(2,0), and i=3
                        // draws (2,0)–(2,1). The test is exact float equality, so only identical
                        // steps merge.
                        bool stays = i + 1 < point.Length && point[i] - point[i - 1] == point[i + 1] - point[i];
                        if (stays) continue;
                        DrawRouteSegment(point[chain], point[i], new Color(0.32f, 0.89f, 0.94f, 0.84f));
                        chain = i;
                    }
                }
            }
            GUI.Box(r, "", _panel);
            // With no fleet the line shows a hint about building. Otherwise it shows ships against
            // capacity, monthly upkeep to two decimals, optional settlement progress out of 6
            // months and the damaged count, and then the station, destination or return.
            string status = fleet == null ? "舰队 · 在本国港口造船，远征需两艘完好船" :
                $"舰队 {fleet.ships}/{MaritimeSystem.Capacity(player)} 艘 · {m.Maintenance(player.Id):0.00} 金/月 · " +
                (fleet.settlement != 0 ? $"定居 {fleet.settlementMonths}/6 月 · " : "") + (fleet.damaged > 0 ? $"受损 {fleet.damaged} 艘 · " : "") +
                (fleet.returning ? "返航中" : fleet.destination == 0 ? _map.ProvLabel(fleet.station) : "前往 " + _map.ProvLabel(fleet.destination));
            GUI.Label(new Rect(r.x + 8f, r.y + 3f, r.width - 16f, 22f), FitToWidth(_smallL, status, r.width - 16f), _smallL);
            // Three buttons share the width after 26 px of spacing: 8 px on the left, two gaps of
            // 5 px and 8 px on the right. The third button ends at r.xMax − 8.
            float w = (r.width - 26f) / 3f;
            // The build button depends only on the selected province being a home port, not on a
            // fleet existing, so this is how a first fleet is made. Because && short-circuits, the
            // button is not even drawn when the test fails.
            if (p != null && m.IsDomesticPort(player.Id, p.Id) && GUI.Button(new Rect(r.x + 8f, r.y + 28f, w, 25f), $"造船 · {m.CommissionCost(player, p)} 金", _btn))
                Feed(m.Commission(player, p));
            // Without a fleet, only the build button is offered.
            if (fleet == null) return;
            // A province can be settled only if it is coastal land with no owner. The next line
            // requires !settleable, so the middle slot holds at most one button.
            bool settleable = p != null && p.IsCoastal && !p.IsSea && string.IsNullOrEmpty(p.OwnerId);
            if (settleable && GUI.Button(new Rect(r.x + 13f + w, r.y + 28f, w, 25f), "定居远征 · 24 金", _btn)) Feed(m.StartSettlement(player, p));
            // The same slot offers a blockade when the player is at war with the shore's owner,
            // and escort otherwise. Both call Deploy.
            if (!settleable && p != null && p.IsCoastal && GUI.Button(new Rect(r.x + 13f + w, r.y + 28f, w, 25f), _state.Diplomacy.AtWar(player.Id, p.OwnerId) ? "封锁此岸" : "护航此港", _btn))
                Feed(m.Deploy(player, p.Id));
            if (GUI.Button(new Rect(r.x + 18f + w * 2f, r.y + 28f, w, 25f), "舰队返航", _btn))
                Feed(m.Recall(player));
        }

        // A world-space segment, projected to the screen and drawn as a 3px line.
        private void DrawRouteSegment(Vector2 start, Vector2 end, Color color)
        {
            // World points go through the camera and MapGuiPoint into GUI space. They are drawn
            // with the plain white texture, which gives hard edges, unlike the march stroke.
            Vector2 a = MapGuiPoint(_cam.WorldToScreenPoint(start));
            Vector2 b = MapGuiPoint(_cam.WorldToScreenPoint(end));
            DrawScreenSegment(a, b, color, Texture2D.whiteTexture, 3f);
        }

        // Off-screen or degenerate segments are skipped.
        private void DrawScreenSegment(Vector2 a, Vector2 b, Color color, Texture2D stroke, float width)
        {
            // A segment shorter than 0.1 px (squared length 0.01) is skipped, which also avoids an
            // undefined rotation angle.
            if ((a - b).sqrMagnitude < 0.01f) return;
            // A segment is culled only when both ends lie beyond the same edge of the screen. A
            // segment that crosses the screen is still drawn.
            if ((a.x < 0f && b.x < 0f) || (a.x > Screen.width && b.x > Screen.width) ||
                (a.y < 0f && b.y < 0f) || (a.y > Screen.height && b.y > Screen.height)) return;
            Vector2 direction = b - a;
            // The matrix and colour are restored at the end so that the rotation and tint do not
            // affect later GUI calls.
            Matrix4x4 saved = GUI.matrix;
            Color old = GUI.color;
            GUI.color = color;
            // The rotation about a lays the rect along the line towards b. The rect is centred on
            // the line across its width, and the extra 0.4 px overlaps the joins between chained
            // segments.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, direction.magnitude + 0.4f, width), stroke);
            GUI.matrix = saved;
            GUI.color = old;
        }

        /// <summary>
        /// Rebuilds which figures stand on the map and where. When figures do not apply (not in
        /// game, observer, camera missing, or zoomed out past ArmyDetailZoom), it hides the root
        /// and leaves _armiesWithMiniatures empty.
        /// </summary>
        private void RefreshMapMiniatures()
        {
            // The set is cleared first, so ArmyHitRect never enlarges the hit area of an army
            // whose figure is hidden now.
            _armiesWithMiniatures.Clear();
            if (!_inGame || _state?.Player == null || _state.IsObserver || _cam == null
                || !_cam.isActiveAndEnabled || _cam.orthographicSize > ArmyDetailZoom)
            {
                if (_armyMiniatureRoot != null) _armyMiniatureRoot.gameObject.SetActive(false);
                return;
            }
            // Setup runs once. If the troop material fails to load, the method returns before any
            // root exists, so the next call tries again.
            if (_armyMiniatureRoot == null)
            {
                Material source = Resources.Load<Material>("SandboxBattle/Troops/TroopMaterial");
                if (source == null) return;
                _armyMiniatureRoot = new GameObject("World army miniatures").transform;
                _armyMiniatureRoot.SetParent(transform, false);
                // One copy of the troop material is shared by every figure, and team colours are
                // applied through the property block rather than by changing the material.
                _armyMiniatureMaterial = new Material(source);
                _armyTeamPaint = new MaterialPropertyBlock();
                _armyMiniatureRelief = GetComponentInChildren<WorldReliefView>();
            }
            _armyMiniatureRoot.gameObject.SetActive(true);
            // _activeMiniatures collects the models used in this refresh. Pooled models not in it
            // are hidden at the end.
            _activeMiniatures.Clear();
            // The selected armies are placed first; everything else shares the cap.
            foreach (ProvinceArmy selected in _selectedMapArmies)
                PlaceArmyMiniatures(selected, ArmyMarker(selected), _state.Player.Color);
            // Campaign armies need a visible marker and a known nation, and they take that
            // nation's colour.
            foreach (CampaignArmy army in _state.Campaign.Armies)
            {
                if (_activeMiniatures.Count >= ArmyMiniatureLimit) break;
                if (!VisibleCampaignMarker(army, out var marker)) continue;
                Nation nation = _map.GetNation(army.nation);
                if (nation != null) PlaceArmyMiniatures(army.unit, marker, nation.Color);
            }
            // Selected armies were placed already, so they are skipped here to avoid a second
            // figure.
            foreach (ProvinceArmy army in _state.Armies.Units)
            {
                if (_activeMiniatures.Count >= ArmyMiniatureLimit) break;
                if (!_selectedMapArmies.Contains(army))
                    PlaceArmyMiniatures(army, ArmyMarker(army), _state.Player.Color);
            }
            // The pool never shrinks. Models left over from earlier refreshes are only
            // deactivated.
            foreach (MapFigure spare in _armyMiniaturePool)
                if (spare.model.activeSelf && !_activeMiniatures.Contains(spare.model))
                    spare.model.SetActive(false);
        }

        // 1.26 zoomed in, 0.82 zoomed out.
        private float ArmyDisplayScale =>
            Mathf.Lerp(0.82f, 1.26f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ArmyDetailZoom, 6f, _cam.orthographicSize)));

        /// <summary>
        /// Adds at most one figure for an army and records the army for ArmyHitRect, but only if a
        /// figure was actually placed.
        /// </summary>
        private void PlaceArmyMiniatures(ProvinceArmy army, Rect marker, Color team)
        {
            // Armies carried by sea and armies with no strength get no figure, and the shared cap
            // is checked again here for callers that do not check it.
            if (army.SeaTransport || army.strength <= 0 || _activeMiniatures.Count >= ArmyMiniatureLimit) return;
            // Off-screen markers, or ones too close to the top bar for the figure to fit, get none.
            if (marker.xMax < 0f || marker.xMin > Screen.width || marker.yMin > Screen.height
                || marker.yMin <= MapTopBarRect().yMax + 48f * ArmyDisplayScale) return;
            // One figure per army: the dominant troop kind picks the model; on the march it
            // faces the next province and its stride cycles scale with the leg's length.
            TroopKind kind = TroopPresentation.Dominant(army.Roster, -1);
            // When the army is not marching on, these defaults apply: a fixed 24° facing and a
            // cycle value of −1.
            float facing = 24f;
            float cycles = -1f;
            if (army.IsMarching && !_state.Armies.InBattle(army)
                && _map.TryProvinceAnchor(army.province, out Vector2 from)
                && _map.TryProvinceAnchor(army.route[army.next], out Vector2 to))
            {
                Vector2 course = to - from;
                // The yaw is measured from +y, with the x component scaled by sin(0.3π), about
                // 0.81. A course of (0,10) gives 0° and a course of (10,0) gives 90°.
                facing = Mathf.Atan2(course.x * Mathf.Sin(Mathf.PI * 0.30f), course.y) * Mathf.Rad2Deg;
                // The number of stride loops follows the leg length: length/35, clamped to
                // 0.4–2.5, times 1.3, rounded, at least 1. A leg of 70 gives 2.6, so 3 loops; a
                // leg of 10 gives 0.52, so 1; a leg of 200 clamps to 3.25, so 3.
                int loops = Mathf.Max(1, Mathf.RoundToInt(Mathf.Clamp(course.magnitude / 35f, 0.4f, 2.5f) * 1.3f));
                cycles = army.progress * loops;
            }
            // Feet down on the marker's lower edge.
            if (PlaceArmyMiniature(kind, marker.center.x, marker.yMin - 1f, facing, cycles, team))
                _armiesWithMiniatures.Add(army);
        }

        /// <summary>
        /// Returns false only when the prefab for this troop kind is missing. Otherwise it reuses
        /// or creates a model, then paints, poses, positions and scales it.
        /// </summary>
        private bool PlaceArmyMiniature(TroopKind kind, float x, float y, float facing, float cycles, Color team)
        {
            // Prefabs load lazily, once per kind.
            int index = (int)kind;
            // A separate loaded flag means a prefab that failed to load is not reloaded on every
            // refresh.
            if (!_armyMiniatureLoaded[index])
            {
                _armyMiniaturePrefabs[index] = Resources.Load<GameObject>("SandboxBattle/MarchingMiniatures/" + TroopPresentation.ModelName(kind));
                _armyMiniatureLoaded[index] = true;
            }
            GameObject prefab = _armyMiniaturePrefabs[index];
            if (prefab == null) return false;
            MapFigure target = null;
            // The first pooled model of the same kind that is not yet used in this refresh is
            // reused. A new model is made only when all of that kind are taken.
            foreach (MapFigure spare in _armyMiniaturePool)
                if (spare.kind == kind && !_activeMiniatures.Contains(spare.model)) { target = spare; break; }
            if (target == null)
            {
                var model = Object.Instantiate(prefab, _armyMiniatureRoot);
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
                foreach (Renderer renderer in renderers)
                {
                    // Every unit kind renders through the one shared material, without
                    // shadows or light probes.
                    renderer.sharedMaterial = _armyMiniatureMaterial;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                }
                target = new MapFigure
                {
                    kind = kind,
                    model = model,
                    renderers = renderers,
                    skin = model.GetComponentInChildren<SkinnedMeshRenderer>()
                };
                _armyMiniaturePool.Add(target);
            }
            // The property block is reapplied only when the colour changes. A new figure has no
            // cached colour, so it is always painted once.
            if (!target.teamColor.HasValue || target.teamColor.Value != team)
            {
                _armyTeamPaint.SetColor("_TeamColor", team);
                foreach (Renderer renderer in target.renderers) renderer.SetPropertyBlock(_armyTeamPaint);
                target.teamColor = team;
            }
            target.Pose(cycles);
            GameObject instance = target.model;
            // GUI y grows downward and screen y grows upward, so y is flipped. The z value
            // computed here is replaced on the next line.
            Vector3 world = _cam.ScreenToWorldPoint(new Vector3(x, Screen.height - y,
                -_cam.transform.position.z));
            // On the relief's surface, sunk 0.18 so the figure reads planted in the land.
            world.z = (_armyMiniatureRelief != null ? _armyMiniatureRelief.SurfaceZ(world) : 0f) - 0.18f;
            // The prefab's own rotation is applied first, then the yaw about y, and last the fixed
            // −54° tilt about x.
            instance.transform.SetPositionAndRotation(
                world,
                Quaternion.Euler(-54f, 0f, 0f) * Quaternion.Euler(0f, facing, 0f) * prefab.transform.localRotation);
            // One world unit spans Screen.height / (2 × orthographicSize) pixels, so the figure
            // stays about 25 × ArmyDisplayScale px at any zoom. With size 10 and a height of 1000
            // the factor is 0.5 × ArmyDisplayScale. Max(1, …) guards against a zero height.
            instance.transform.localScale = prefab.transform.localScale *
                (ArmyDisplayScale * 25f * 2f * _cam.orthographicSize / Mathf.Max(1, Screen.height));
            instance.SetActive(true);
            _activeMiniatures.Add(instance);
            return true;
        }

        // The click rect of a marked army: just its marker, extended upward over the figure
        // while a miniature stands on it.
        private Rect ArmyHitRect(ProvinceArmy army)
        {
            Rect r = ArmyMarker(army);
            // This relies on the set from the last refresh. The 52 px lift is a little more than
            // the 48 px of headroom that PlaceArmyMiniatures demands.
            if (_armiesWithMiniatures.Contains(army))
                r.yMin -= 52f * ArmyDisplayScale;
            return r;
        }

        /// <summary>
        /// A nation hit jumps to that nation's seat province from MapPlaceSearch.Seat; any other
        /// hit jumps to its own province id.
        /// </summary>
        private void JumpPlace(MapPlaceSearch.Hit hit)
        {
            int provinceId = hit.NationId == null ? hit.Id : MapPlaceSearch.Seat(_map, _map.GetNation(hit.NationId));
            Vector2 world;
            if (!_map.TryProvinceAnchor(provinceId, out world))
            {
                // Clearing _placeDate makes the next DrawPlaceSearch run the search again and
                // reset the list scroll.
                _placeDate = null;
                Feed("该地点当前无法定位");
                return;
            }
            _camPos = world;
            // Zoom is only tightened to at most 48 and is never widened.
            _zoom = Mathf.Min(_zoom, 48f);
            ResetMapArmySelection();
            // Closing all panels also closes the search modal, and the province and nation
            // selection is set after that.
            CloseAllPanels();
            _selProvId = provinceId;
            _selNationId = (_map.GetProvinceById(provinceId)).OwnerId;
            Feed("已定位  " + _map.ProvLabel(provinceId) + "  #" + provinceId);
        }

        /// <summary>
        /// Draws a centred modal of at most 636×462 px whose top stays at least 98 px down.
        /// _modalRect and MarkHover record its area while it is open.
        /// </summary>
        private void DrawPlaceSearch()
        {
            float w = Mathf.Min(636, Screen.width - 24), h = Mathf.Min(462, Screen.height - 124);
            Rect box = new Rect((Screen.width - w) * .5f, Mathf.Max(98f, (Screen.height - h) * .5f), w, h);
            _modalRect = box;
            MarkHover(box);
            GUI.Box(box, "", _panel);
            float x = box.x + 16f, y = box.y;
            GUI.Label(new Rect(x, y + 9, w - 120, 30), "地图搜索   Ctrl+F", _title);
            if (GUI.Button(new Rect(box.xMax - 84, y + 10, 68, 28), "关闭", _btn)) { CloseAllPanels(); return; }
            Event ev = Event.current;
            // IME-aware: a candidate confirmation is not a search action.
            bool enter = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || (int)ev.keyCode == 271) && string.IsNullOrEmpty(Input.compositionString);
            if (enter) ev.Use();
            GUI.SetNextControlName("placeQuery");
            string query = GUI.TextField(new Rect(x, y + 51, w - 32, 32), _placeQuery, 64);
            // Focus is forced once, during a Repaint, and the flag is then cleared so the user can
            // move focus away.
            if (_placeFocus && ev.type == EventType.Repaint) { GUI.FocusControl("placeQuery"); _placeFocus = false; }
            string date = _state.Time.DisplayDate;
            // The search reruns when the query or the in-game date changes. The list scroll resets
            // only on a new query or when the window first opens, not on a date change alone.
            if (query != _placeQuery || date != _placeDate)
            {
                if (query != _placeQuery || _placeDate == null) _placeScroll = Vector2.zero;
                _placeDate = date; _placeQuery = query; _places = MapPlaceSearch.Find(_map, query);
            }
            int count = _places.Count;
            GUI.Label(new Rect(x, y + 89, w - 32, 26), string.IsNullOrWhiteSpace(query)
                ? "输入国家、城市、省份或编号，例如 北京、Nanjing、#695"
                : count == 0 ? "没有匹配地点，请尝试简称或省份编号" : $"找到 {count} 项   ·   点击定位，回车前往首项", _smallL);
            if (count == 0) return;
            Rect listRect = new Rect(x, y + 122, w - 32, h - 140);
            _placeScroll = GUI.BeginScrollView(listRect, _placeScroll, new Rect(0, 0, listRect.width - 20, count * 38));
            // Enter goes to the first result whatever the scroll position, and clicking a row
            // replaces that choice.
            int jumpIndex = enter ? 0 : -1;
            // Only visible rows are drawn, each 38 px tall. With a scroll of 380 and a list 300 px
            // tall, rows 10 to 18 are drawn.
            int first = Mathf.Max(0, (int)(_placeScroll.y / 38));
            for (int i = first; i < System.Math.Min(count, first + 2 + (int)(listRect.height / 38)); i++)
            {
                MapPlaceSearch.Hit hit = _places[i];
                Province p = _map.GetProvinceById(hit.Id);
                Nation owner = _map.GetNation(p.OwnerId);
                string owned = owner == null ? "无主" : string.IsNullOrEmpty(owner.NameZh) ? owner.Id : owner.NameZh;
                string title = _map.ProvLabel(p.Id) + (hit.Alias == null ? "" : $"（{hit.Alias}）");
                string display = hit.NationId == null ? "地点   " + title + "   ·   " + owned
                    : "国家   " + owned + "   ·   " + (owner != null && owner.CapitalProvinceId == p.Id ? "首都 " : "境内 ") + title;
                if (GUI.Button(new Rect(0, i * 38, listRect.width - 20, 34), display + "   #" + p.Id, _btn))
                    jumpIndex = i;
            }
            GUI.EndScrollView();
            // The jump happens after EndScrollView, so the scroll group is closed before JumpPlace
            // closes the panels.
            if (jumpIndex >= 0) JumpPlace(_places[jumpIndex]);
        }

        /// <summary>
        /// The government for the banner is taken from the live nation, then from the static nation
        /// definitions, and then from the current nation's own government.
        /// </summary>
        private void DrawDecisionFlag(Rect rect, FormationRule rule, Nation current)
        {
            string government = _map.GetNation(rule.ToTag)?.Government;
            if (string.IsNullOrEmpty(government))
                foreach (NationDef def in GameData.Nations)
                    if (def.Id == rule.ToTag) { government = def.Government; break; }
            NationalBanner.Draw(rect, rule.ToTag, _map.StableNationColor(rule.ToTag), string.IsNullOrEmpty(government) ? current.Government : government, current.Court?.house);
        }

        // Label only: previews the war goal's outcome under these terms.
        private string PeaceGoalPreview(PeaceTerms terms)
        {
            string preview = _state.Conflict.GoalResult(_state.Conflict.WarById(terms.war), terms);
            // When the preview is empty, the prefix is dropped too, leaving a blank label.
            return string.IsNullOrEmpty(preview) ? "" : "若签署此约，" + preview;
        }

        // Shared by the treaty workbench and a live offer: the draft is re-derived from the
        // editor state each frame.
        private void DrawPeaceFooter(Rect box, PeaceTerms draft)
        {
            WarConsequences c = _state.Conflict;
            // If an offer for this war is addressed to the player, the footer shows it for
            // acceptance and returns. Otherwise it draws the editor for the player's own draft.
            PeaceTerms offer = c.Offer(draft.war);
            GUI.Box(box, "", _panel);
            float x = box.x + 8f, w = box.width - 16f;
            if (offer != null && offer.recipient == _state.PlayerNationId)
            {
                // Validate returns null when there is no problem. Otherwise its text replaces the
                // outcome preview and the accept button is disabled.
                string problem = c.Validate(offer);
                GUI.Label(new Rect(x, box.y + 7, w, 125), $"收到{(offer.separate ? "单独和约" : "总和约")} · {c.PaymentText(offer)} · 停战 {offer.years} 年\n割让 {offer.cede?.Length ?? 0} 省（名单见上方条款区）\n" +
                    (offer.tradeCharter ? $"双边通商 {36} 个月 · 出口关税上限 5%\n" : "") +
                    (problem ?? PeaceGoalPreview(offer)), _wrap);
                // The previous GUI.enabled is saved and restored, so disabling accept does not
                // disable reject.
                bool wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled && problem == null;
                // The offer's JSON serves as the confirmation key. The first click stores it and a
                // second click on the same terms accepts. Any change to the offer changes the key
                // and returns the button to its first stage.
                string acceptKey = JsonUtility.ToJson(offer);
                if (GUI.Button(new Rect(x, box.yMax - 38, 160, 30), _peaceConfirmation == acceptKey ? "确认接受和约" : "接受提案", _btn))
                {
                    if (_peaceConfirmation == acceptKey) { Feed(c.Respond(draft.war, _state.PlayerNationId, true)); ResetPeaceDraft(); }
                    else _peaceConfirmation = acceptKey;
                }
                GUI.enabled = wasEnabled;
                if (GUI.Button(new Rect(x + 166, box.yMax - 38, 125, 30), "拒绝提案", _btn))
                {
                    Feed(c.Respond(draft.war, _state.PlayerNationId, false));
                    _peaceConfirmation = null;
                }
                return;
            }
            float top = box.y + 6;
            // Every edit below clears _peaceConfirmation, so a changed draft needs a fresh
            // confirmation. Switching the direction of payment also drops all province claims.
            if (GUI.Button(new Rect(x, top, 100, 27), (_peacePay ? "我方赔款" : "索取赔款") + " ↻", _btn))
                { _peacePay = !_peacePay; _peaceClaims.Clear(); _peaceConfirmation = null; }
            // Gold moves in steps of 10 and is held between 0 and 500.
            if (GUI.Button(new Rect(x + 106, top, 48, 27), "−10", _btn)) { _peaceGold = Mathf.Max(0, _peaceGold - 10); _peaceConfirmation = null; }
            if (GUI.Button(new Rect(x + 160, top, 48, 27), "+10", _btn)) { _peaceGold = Mathf.Min(500, _peaceGold + 10); _peaceConfirmation = null; }
            // The truce length cycles 3 → 5 → 8 → 3 years; any other value goes to 3.
            if (GUI.Button(new Rect(x + 214, top, 126, 27), $"停战 {_peaceYears} 年 ↻", _btn))
                { _peaceYears = _peaceYears == 3 ? 5 : _peaceYears == 5 ? 8 : 3; _peaceConfirmation = null; }
            // The white-peace button clears gold, payment, charter and claims, but keeps the truce
            // length.
            if (GUI.Button(new Rect(x + 346, top, 110, 27), "白和平草案", _btn))
                { draft.tradeCharter = _peaceCharter = false; _peaceGold = 0; _peacePay = false; _peaceClaims.Clear(); _peaceConfirmation = null; }
            // Canonicalize the draft before validation and submission.
            draft.gold = _peaceGold; draft.payGold = _peacePay; draft.years = _peaceYears;
            // The ceded ids are sorted ascending, so the same claims always give the same array,
            // and so the same JSON key, whatever order they were picked in.
            draft.cede = System.Linq.Enumerable.OrderBy(_peaceClaims, id => id).ToArray();
            // Awards are computed after cede is set, because Conference reads the finished draft.
            draft.awards = c.Conference(draft);
            // Occupied provinces that are not ceded are returned.
            int territorialSettlement = System.Linq.Enumerable.Count(c.TreatyOccupations(
                _state.Diplomacy.WarsOf(draft.proposer).Find(war => war.Id == draft.war), draft)) - draft.cede.Length;
            GUI.Label(new Rect(x, top + 32, w, 24), $"{c.PaymentText(draft)} · 割让 {draft.cede.Length} 省 / 归还 {territorialSettlement} 省 · 战分 {c.Cost(draft)} · 总扩张 +{c.Expansion(draft)}", _smallL);
            string problemText = c.Validate(draft);
            GUI.Label(new Rect(x, top + 60, w, 52), problemText ?? c.Acceptance(draft), _wrap);
            GUI.Label(new Rect(x, top + 111, w, 23), problemText == null ? PeaceGoalPreview(draft) : "草案尚不满足签署条件", _smallL);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && problemText == null;
            // The key is taken after the draft has been rebuilt from the editor, so any change to
            // the terms makes it differ from the stored confirmation.
            string submitKey = JsonUtility.ToJson(draft);
            if (GUI.Button(new Rect(x, box.yMax - 37, 200, 30), _peaceConfirmation == submitKey ? "确认送交以上条款" : "审阅并送交和约", _btn))
            {
                // After proposing, the confirmation is cleared and the editor fields are kept.
                if (_peaceConfirmation == submitKey) { Feed(c.Propose(draft)); _peaceConfirmation = null; }
                else _peaceConfirmation = submitKey;
            }
            GUI.enabled = enabled;
            GUI.Label(new Rect(x + 210, box.yMax - 35, w - 214, 30), _peaceConfirmation == submitKey ? "再次点击确认；修改条款后重新确认。" : "条款实时复核，拒绝后战争继续。", _smallL);
        }

        /// <summary>
        /// OpenPeople resets the page and selects the player's advisor; the requested id then
        /// replaces that choice.
        /// </summary>
        private void OpenPerson(string id) { OpenPeople(); _peopleFilter = 0; _personId = id; }

        private void OpenPeople()
        {
            _peopleFilter = 0;
            // The search text and both scroll positions are reset as well, so the page always
            // opens unfiltered at the top.
            _peopleQuery = "";
            // Reopening starts on the player's advisor rather than the last person viewed.
            _personId = _state.Player?.Advisor;
            _peopleList = _personNotes = Vector2.zero;
            OpenCabinet(DevelopmentPage.People);
        }

        /// <summary>
        /// The years are shown as the start label and end label from StartCalendar, joined by a
        /// dash.
        /// </summary>
        private static string PersonYears(CivilianSystem.AdvisorProfile p) =>
            StartCalendar.Label(p.Start) + " — " + StartCalendar.Label(p.End) + " 年";

        /// <summary>
        /// The profile's own Biography always wins. Otherwise a fixed line is returned for the
        /// known ids, and null for any other id.
        /// </summary>
        private static string PersonStory(CivilianSystem.AdvisorProfile p)
        {
            if (p.Biography != null) return p.Biography;
            switch (p.Id)
            {
                case "tang_duyou":
                    return "编撰《通典》，系统记述历代典章制度。";
                case "tang_jiadan":
                    return "考察各地道里，主持绘制《海内华夷图》。";
                case "song_wanganshi":
                    return "主持熙宁变法，推行农田水利法。";
                case "song_simaguang":
                    return "主持编撰编年体通史《资治通鉴》。";
                case "ming_yuqian":
                    return "巡抚河南、山西期间，参与整治地方灾荒。";
                case "ming_yangpu":
                    return "明代内阁大臣，与杨士奇、杨荣合称三杨。";
                case "joseon_hwanghui":
                    return "朝鲜世宗时期长期担任领议政，参与朝政。";
                case "joseon_kimjongseo":
                    return "朝鲜王朝大臣，曾参与北部边地的治理。";
                case "fr_jacques_coeur":
                    return "法国商人，在地中海经营贸易，并参与王室财政。";
                case "fr_dunois":
                    return "法国将领，曾参与奥尔良解围。";
                default:
                    return null;
            }
        }
    }
}
