/*
 * Builds a small 3D town for one province in its own scene, set far from the map at a fixed
 * offset, and shows it in place of the map camera. Create makes the single instance, and Build
 * sets up the permanent root (camera, light, ground) inactive. Toggle flips the view, stores the
 * province and game state, and then has RebuildScene wipe the old scenery and rebuild it.
 * BuildTown lays down scenery chosen by the coastal flag, tier, observer status and religion.
 * PlaceProvinceBuildings then adds a model for each built building, plus a scaffold and tent for
 * the one under construction. All flat-coloured primitives go through Block, which shares one
 * static material and property block.
 */
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// Strategic view of a province: a small town rendered in its own off-map playfield.
    /// Toggling it on hides the map camera; toggling it off shows the map camera again.
    /// </summary>
    public class CityView : MonoBehaviour
    {
        /// <summary>
        /// Set only by Create, so a second Create call returns this component instead of adding
        /// another one.
        /// </summary>
        public static CityView Instance;

        Camera _cam;
        GameObject _root;
        string _title = "";
        GameObject _mapCameraGo;
        /// <summary>
        /// All town geometry is positioned relative to this point. Objects that set a world
        /// position add it explicitly.
        /// </summary>
        static readonly Vector3 Origin = new Vector3(100000f, 0f, 0f);
        /// <summary>
        /// Flipped by Toggle and cleared by ForceOff, and kept equal to the root's active state.
        /// </summary>
        bool _on;

        GameState _state;
        Province _province;

        public bool IsOn { get { return _on; } }
        public string Title { get { return _title; } }

        public static CityView Create(GameObject host, Camera mapCamera)
        {
            if (Instance != null) return Instance;
            var cv = host.AddComponent<CityView>();
            // Held so Toggle can deactivate the map camera. When no camera is given this is null
            // and no swap happens.
            cv._mapCameraGo = mapCamera != null ? mapCamera.gameObject : null;
            // Build must run before any Toggle or RebuildScene call, since both dereference _root.
            cv.Build();
            Instance = cv;
            return cv;
        }

        void Build()
        {
            _root = new GameObject("CityViewRoot");
            _root.transform.position = Origin;

            // City camera
            var camGo = new GameObject("CityCamera");
            camGo.transform.SetParent(_root.transform, false);
            _cam = camGo.AddComponent<Camera>();
            _cam.orthographic = false;
            _cam.fieldOfView = 38f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.08f, 0.1f, 0.16f, 1f);
            // World position is about 21 units up and 24 back from the town centre, slightly east.
            // LookAt then aims it at a point 1 unit above the centre, giving a steep view down
            // onto the town.
            _cam.transform.position = Origin + new Vector3(3.5f, 21f, -24f);
            _cam.transform.LookAt(Origin + new Vector3(0f, 1f, 0f));
            _cam.farClipPlane = 200f;

            // A sun-like light so the 3D meshes are readable.
            var lightGo = new GameObject("CityLight");
            lightGo.transform.SetParent(_root.transform, false);
            var l = lightGo.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = 1.05f;
            l.color = new Color(1f, 0.96f, 0.88f);
            // Soft shadows pair with receiveShadows on the ground so the props cast visible shade.
            l.shadows = LightShadows.Soft;
            l.shadowStrength = 0.62f;
            lightGo.transform.rotation = Quaternion.Euler(48f, 32f, 0f);

            // Low-relief ground.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "CityGround";
            ground.transform.SetParent(_root.transform, false);
            ground.transform.localScale = new Vector3(4.5f, 1f, 4.5f);
            // If the shader is missing from Resources, the ground keeps the primitive's default
            // material.
            var groundShader = Resources.Load<Shader>("SandboxBattle/BuildingLit");
            if (groundShader != null)
            {
                var groundMat = new Material(groundShader) { name = "City ground" };
                groundMat.SetColor("_Tint", new Color(0.23f, 0.22f, 0.19f));
                groundMat.SetFloat("_Ambient", 0.1f);
                ground.GetComponent<Renderer>().sharedMaterial = groundMat;
            }
            ground.GetComponent<Renderer>().receiveShadows = true;

            // The town itself is built in RebuildScene for the province being viewed.
            _root.SetActive(false);
        }

        /// <summary>
        /// Toggle the view for a province. Flips it on/off and swaps the map camera, unless
        /// the map camera lives on this view's own host object.
        /// </summary>
        public void Toggle(string title, Color color, int tier,
                           Province province = null, GameState state = null)
        {
            // Every call flips the state. The title, color, tier, province and state are used only
            // when turning on; turning off leaves the stored province and state as they were.
            _on = !_on;
            _root.SetActive(_on);
            // Deactivating the map camera's object when it is this component's own host would
            // deactivate this view too, so the swap is skipped in that case.
            if (_mapCameraGo != null && _mapCameraGo != gameObject)
                _mapCameraGo.SetActive(!_on);              // only the real map host swaps cameras

            if (_on)
            {
                _title = title; _province = province; _state = state;
                // The scene is rebuilt on every turn-on, so changes to the province since the last
                // view appear.
                RebuildScene(color, tier);
                if (AudioManager.Instance != null) AudioManager.Instance.Chime();
            }
        }

        /// <summary>Force the view off (e.g. the province was lost).</summary>
        public void ForceOff()
        {
            // Touches only the flag and the root. The null check covers a component whose Build
            // never ran.
            _on = false;
            if (_root != null) _root.SetActive(false);
        }

        void RebuildScene(Color color, int tier)
        {
            // Clear old scenery
            for (int i = _root.transform.childCount - 1; i >= 0; i--)
            {
                var c = _root.transform.GetChild(i);
                // Children are matched by name. Every other child, including the ground cube made
                // in Build, is removed here.
                if (c.name == "CityCamera" || c.name == "CityLight") continue;   // keep camera & light
                // Destroy only takes effect at the end of the frame, so the object is deactivated
                // first to keep old scenery from rendering beside the new scene.
                c.gameObject.SetActive(false); UnityEngine.Object.Destroy(c.gameObject);
            }

            // A single holder for the whole town, so the next rebuild removes all of it as one
            // child.
            var town = new GameObject("Scenery");
            town.transform.SetParent(_root.transform, false);
            BuildTown(town.transform, color, tier);
            PlaceProvinceBuildings(town);
        }

        /// <summary>
        /// A small town: a ground plate (over a sea floor for coastal provinces), painted roads,
        /// a quay and jetty on the coast, fixed props, more buildings with higher tiers, a chapel
        /// for a Christian province, an owner-coloured guidon and a row of trees.
        /// </summary>
        void BuildTown(Transform town, Color owner, int tier)
        {
            // A null province counts as inland.
            bool coastal = _province?.IsCoastal ?? false;

            // Coastal: a sea floor under a narrower ground plate.
            if (coastal)
            {
                Block(town, new Vector3(0, -0.46f, 0), new Vector3(32f, 0.44f, 22f),
                    new Color(0.26f, 0.53f, 0.60f), PrimitiveType.Cube);                 // sea floor
            }
            // A coastal plate is centred at x -3.5 and is 25 wide, spanning x -16 to 9. The sea
            // floor fills the strip from 9 to 16, where the jetty and the dockside plots sit. An
            // inland plate spans -16 to 16.
            Block(town, new Vector3(coastal ? -3.5f : 0, -0.25f, 0),
                new Vector3(coastal ? 25f : 32f, 0.5f, 22f),
                new Color(0.52f, 0.62f, 0.37f),
                PrimitiveType.Cube);   // ground plate

            // Painted roads (thin ground strips): an east–west road and a north–south road;
            // coastal towns add a quay strip and a jetty.
            Color roadPaint = new Color(0.71f, 0.63f, 0.47f);
            // The plate's top is at y 0. Each road strip sits at a slightly different height above
            // it, so where strips cross they never share a surface.
            Block(town, new Vector3(-2f, 0.012f, -3.4f), new Vector3(21f, 0.024f, 1.15f), roadPaint);
            Block(town, new Vector3(-0.6f, 0.013f, 2.3f), new Vector3(0.68f, 0.026f, 11.2f), roadPaint);
            if (coastal)
            {
                // The quay strip covers x 8.1 to 9.0 over the full 22-unit depth, along the
                // coastal plate's east edge.
                Block(town, new Vector3(8.55f, 0.015f, 0f), new Vector3(0.9f, 0.03f, 22f), roadPaint);
                Prop(town, "Bld_Jetty", 9.15f, -7.4f, 0, 1.25f);
            }
            // West gate with fences, a cart and a well
            Prop(town, "Bld_Gatehouse", -12.2f, -3.4f, 90, 1.10f);
            Prop(town, "Bld_Fence", -12.2f, -0.5f, 90, 1.10f);
            Prop(town, "Bld_Fence", -12.2f, -6.4f, 90, 1.10f);
            Prop(town, "Bld_Cart", -10.2f, -4.8f, 30, 1.0f);
            Prop(town, "Bld_Well", 2.3f, -5.2f, 185, 1.0f);
            // A cottage, a haystack and a longhouse
            Prop(town, "Bld_CottageA", -8.6f, -7.0f, 150, 1.0f);
            Prop(town, "Bld_Haystack", -6.3f, -7.7f, 25, 1.0f);
            Prop(town, "Bld_Longhouse", -8.6f, 7.5f, 185, 1.0f);

            // Tier thresholds add buildings cumulatively: one extra cottage from tier 2, and in a
            // non-observer game a small cottage from 3 and a longhouse from 4.
            if (tier >= 2)       // a second cottage
                Prop(town, "Bld_CottageB", 3.2f, 7.5f, 190, 1.0f);
            // For a non-observer game state: a small cottage from tier 3 and a longhouse from tier 4.
            if (_state != null && !_state.IsObserver)
            {
                if (tier >= 3) Prop(town, "Bld_CottageA", -7.1f, -1.2f, 175, 0.8f);
                if (tier >= 4) Prop(town, "Bld_Longhouse", 4.6f, -7.6f, 180, 0.78f);
            }
            // A Christian town raises a chapel; otherwise a cottage stands there from tier 4.
            string rel = _province?.Religion;
            // Religion is compared exactly and case-sensitively. A null religion falls through to
            // the tier check.
            if (rel == "catholic" || rel == "orthodox" || rel == "protestant" || rel == "reformed")
                Prop(town, "Bld_Chapel", -3.5f, 7.7f, 178, 1.0f);
            else if (tier >= 4) Prop(town, "Bld_CottageB", -3.5f, 7.7f, 178, 1.0f);

            // Owner-coloured guidon and a row of small trees.
            Block(town, new Vector3(-11.1f, 0.93f, -2.1f), new Vector3(0.1f, 1.86f, 0.1f),
                new Color(0.31f, 0.24f, 0.18f), PrimitiveType.Cube);
            // The pole is at x -11.1. The cloth is centred 0.36 east of it and is 0.76 wide, so it
            // spans about -11.12 to -10.36, with its near edge at the pole.
            Block(town, new Vector3(-10.74f, 1.62f, -2.1f), new Vector3(0.76f, 0.43f, 0.06f),
                owner, PrimitiveType.Cube);
            for (int i = 0; i < 6; i++)
            {
                // Trees run from x -12 to 6 in steps of 3.6, and their z alternates between 9.2
                // and 9.7.
                float x = -12f + i * 3.6f;
                float z = 9.2f + (i % 2) * 0.5f;          // along the north edge
                Block(town, new Vector3(x, 0.51f, z), new Vector3(0.2f, 1.02f, 0.2f),
                    new Color(0.38f, 0.27f, 0.18f), PrimitiveType.Cube);        // trunk
                Block(town, new Vector3(x, 1.55f, z), new Vector3(1.26f, 1.7f, 1.26f),
                    new Color(0.25f, 0.43f, 0.25f), PrimitiveType.Sphere);      // crown
            }
        }

        /// <summary>
        /// Silently places nothing when no prefab exists for the key. The position is local to the
        /// town holder, at ground height 0.
        /// </summary>
        static void Prop(Transform town, string key, float x, float z, float yaw, float scale = 1f)
        {
            var prefab = BuildingModels.Battlefield(key);
            if (prefab == null) return;
            BuildingModels.Place(prefab, town, new Vector3(x, 0f, z),
                Quaternion.Euler(0f, yaw, 0f), scale);
        }

        /// <summary>Shared recolorable flat material + property block.</summary>
        static Material _solid;
        /// <summary>
        /// Created lazily by Block and kept across all rebuilds.
        /// </summary>
        static MaterialPropertyBlock _solidColor;

        /// <summary>
        /// The collider is disabled and only the renderer matters. Every block shares one material,
        /// and its color comes from the property block.
        /// </summary>
        static void Block(Transform parent, Vector3 local, Vector3 size, Color color,
                          PrimitiveType shape = PrimitiveType.Cube)
        {
            var go = GameObject.CreatePrimitive(shape);
            var col = go.GetComponent<Collider>();
            if (col != null) col.enabled = false;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localScale = size;

            var r = go.GetComponent<Renderer>();
            if (_solid == null)
            {
                // Uses the shader of BuildingModels.Paint when available, else falls back to the
                // built-in UI/Default shader.
                _solid = new Material(BuildingModels.Paint != null ? BuildingModels.Paint.shader
                    : Shader.Find("UI/Default"))
                { name = "City scenery colors" };
            }
            r.sharedMaterial = _solid;
            if (_solidColor == null) _solidColor = new MaterialPropertyBlock();
            // SetPropertyBlock copies the values into the renderer, so overwriting this shared
            // block on the next call leaves earlier blocks' colors intact. Both color properties
            // are set so whichever one the shader reads gets the tint.
            _solidColor.SetColor("_TeamColor", color);
            _solidColor.SetColor("_Color", color);
            r.SetPropertyBlock(_solidColor);
        }

        // ------------------------------------------------------------------
        // Province buildings

        /// <summary>
        /// Place every building this province has into the town scene, plus a construction
        /// scaffold and a tent where one is underway. Coastal provinces put their harbour works
        /// on dockside plots; the other buildings take up to three dry plots.
        /// </summary>
        void PlaceProvinceBuildings(GameObject holder)
        {
            // Without a province or development data there is nothing to place.
            if (_province == null || _state?.Development == null) return;
            var dev = _state.Development;

            // Dry plots for buildings without a dockside plot.
            var dry = new[] { new Vector3(-7.6f, 0f, 1.2f), new Vector3(-2.1f, 0f, 1.1f), new Vector3(4f, 0f, 1.4f) };
            // Counts dry plots taken. Dockside buildings do not consume one.
            int used = 0;
            // At most one construction per province is checked. Its building field is compared
            // against the spec id cast to int.
            var cons = dev.Construction(_province);
            foreach (var spec in ProvinceDevelopment.Buildings)
            {
                int lvl = dev.Level(_province, spec.Id);
                bool building = cons != null && cons.building == (int)spec.Id;
                // Skipped only when the building is neither built nor underway.
                if (lvl <= 0 && !building) continue;

                // Shore buildings take a dockside plot; the rest take the next free dry plot.
                Vector3? plot = _province.IsCoastal ? ShorePlot(spec.Id) : null;
                // Once all three dry plots are used, further dry-plot buildings are dropped. For
                // example, an inland province with four built buildings shows only the first three
                // in Buildings order. A coastal harbour still takes its dockside plot.
                if (plot == null && used >= dry.Length) continue;
                var pos = plot ?? dry[used++];
                // Dockside buildings face yaw 0 and dry-plot buildings face 180.
                float yaw = plot != null ? 0f : 180f;

                if (lvl > 0) SpawnProvinceModel(holder, spec, lvl, pos, yaw);
                if (building)                          // beside an existing building, else on its plot
                {
                    // For an upgrade, the scaffold stands 2.4 units in +z from the existing model.
                    // For a new building it stands on the plot itself. The tent always goes 1.5
                    // units west of the scaffold.
                    var sc = lvl > 0 ? pos + new Vector3(0f, 0f, 2.4f) : pos;
                    SpawnScaffold(holder, sc, yaw);
                    Prop(holder.transform, "Bld_TentLarge", sc.x - 1.5f, sc.z, 180f, 0.55f);
                }
            }
        }

        /// <summary>Dockside plot for a coastal building (near the jetty), or null.</summary>
        static Vector3? ShorePlot(BuildingId id)
        {
            // Only these three ids have dockside plots. Every other id returns null and takes a
            // dry plot.
            switch (id)
            {
                case BuildingId.Harbor: return new Vector3(8.4f, 0f, 0.5f);
                case BuildingId.Shipyard: return new Vector3(8.4f, 0f, 5.9f);
                case BuildingId.CoastalWorks: return new Vector3(7.2f, 0f, -4.1f);
            }
            return null;
        }

        void SpawnProvinceModel(GameObject holder, ProvinceDevelopment.Building spec,
                                int level, Vector3 offset, float yaw)
        {
            // The lookup receives the building id, its level and the province's culture set.
            var prefab = BuildingModels.Province(spec.Id, level, BuildingModels.CultureSet(_province));
            if (prefab == null)
            {
                BuildFallbackBuilding(holder, spec, offset, yaw);   // no model available
                return;
            }
            // Position and rotation are local to the holder, with a fixed scale of 1.15.
            BuildingModels.Place(prefab, holder.transform, offset,
                Quaternion.Euler(0f, yaw, 0f),
                1.15f);
        }

        /// <summary>Simple building volume: a body coloured by the building's category and a
        /// roof slab on top.</summary>
        void BuildFallbackBuilding(GameObject holder, ProvinceDevelopment.Building spec,
                                   Vector3 offset, float yaw)
        {
            // The body color is picked by category, and categories not listed get a neutral grey.
            Color bodyC = spec.Category == ProvinceDevelopment.Branch.Economy
                ? new Color(0.72f, 0.58f, 0.36f)
                : spec.Category == ProvinceDevelopment.Branch.Research
                    ? new Color(0.55f, 0.62f, 0.72f)
                    : spec.Category == ProvinceDevelopment.Branch.Manpower
                        ? new Color(0.66f, 0.42f, 0.34f)
                        : spec.Category == ProvinceDevelopment.Branch.Control
                            ? new Color(0.56f, 0.48f, 0.62f)
                            : spec.Category == ProvinceDevelopment.Branch.Logistics
                                ? new Color(0.58f, 0.56f, 0.40f)
                                : new Color(0.52f, 0.54f, 0.50f);
            var go = new GameObject("province_" + spec.Id.ToString());
            go.transform.SetParent(holder.transform, false);
            // The holder sits at Origin with no rotation, so this world position equals the offset
            // in holder space, matching where Place puts real models.
            go.transform.position = Origin + offset;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            Block(go.transform, new Vector3(0, 0.55f, 0), new Vector3(1.2f, 1.1f, 1.1f), bodyC);
            Block(go.transform, new Vector3(0, 1.28f, 0), new Vector3(1.4f, 0.46f, 1.3f),
                new Color(0.45f, 0.30f, 0.22f));
        }

        /// <summary>A timber frame at a building's plot while it is under construction.</summary>
        void SpawnScaffold(GameObject holder, Vector3 offset, float yaw)
        {
            var go = new GameObject("province_scaffold");
            go.transform.SetParent(holder.transform, false);
            go.transform.position = Origin + offset;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var wood = new Color(0.52f, 0.40f, 0.26f);
            // The two low bits of i pick the corner signs: 0 is (-,-), 1 is (+,-), 2 is (-,+), 3
            // is (+,+). This puts a 1.5-high post at each corner, ±0.55 from the centre.
            for (int i = 0; i < 4; i++)
            {
                float sx = ((i & 1) == 0) ? -1f : 1f;
                float sz = ((i & 2) == 0) ? -1f : 1f;
                Block(go.transform, new Vector3(sx * 0.55f, 0.75f, sz * 0.55f),
                    new Vector3(0.1f, 1.5f, 0.1f), wood);
            }
            // Crossbeams
            Block(go.transform, new Vector3(0f, 1.42f, -0.55f), new Vector3(1.2f, 0.08f, 0.08f), wood);
            Block(go.transform, new Vector3(0f, 1.42f, 0.55f), new Vector3(1.2f, 0.08f, 0.08f), wood);
            Block(go.transform, new Vector3(-0.55f, 1.42f, 0f), new Vector3(0.08f, 0.08f, 1.2f), wood);
            Block(go.transform, new Vector3(0.55f, 1.42f, 0f), new Vector3(0.08f, 0.08f, 1.2f), wood);
        }
    }
}
