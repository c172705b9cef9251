/*
 * Stages battles in a scene built at Origin with its own camera and directional light, kept
 * inactive until used. Toggle shows that scene and rebuilds a field of loaded or primitive models,
 * which Update then moves toward each other every frame. OpenCommand instead hosts a
 * SandboxBattlefield and hands the view to the map camera through SetMapCommand. Close undoes
 * either mode and restores the map camera and the perspective settings Build started with. All
 * scenery hangs under one root, so ClearScenery can remove it while sparing the camera and light.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// 独立的战斗视图：建在远离地图的坐标 <see cref="Origin"/>，有自己的相机和灯光。
    /// Toggle 时左右两军列阵、前推对峙；OpenCommand 时改为沙盘指挥战场。
    /// </summary>
    public class BattleView : MonoBehaviour
    {
        public static BattleView Instance;

        /// <summary>
        /// Every staged position is given as an offset from this point, so the battle scene sits
        /// apart from the map.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(200000f, 0f, 0f);
        private Camera _cam;
        private GameObject _root;
        private GameObject _mapCameraGo;
        private CityView _cityView;

        private string _title = "";
        private bool _on;
        private float _phase;
        private readonly List<Transform> _sideA = new List<Transform>();
        private readonly List<Transform> _sideB = new List<Transform>();
        private int _seedA, _seedB;
        private float _advance;
        private readonly List<Material> _mats = new List<Material>();

        public bool IsOn => _on;
        public bool OnMap { get; private set; }
        public string Title => _title;
        public SandboxBattlefield Command { get; private set; }

        public static BattleView Create(GameObject host, Camera mapCamera, CityView city)
        {
            // Only one view is kept; a later call returns it unchanged and ignores the new camera
            // and city view.
            if (Instance != null) return Instance;
            var v = host.AddComponent<BattleView>();
            v._mapCameraGo = mapCamera != null ? mapCamera.gameObject : null;
            v._cityView = city;
            v.Build();
            Instance = v;
            return v;
        }

        private void Build()
        {
            _root = new GameObject("BattleViewRoot");
            _root.transform.position = Origin;

            var camGo = new GameObject("BattleCamera");
            camGo.transform.SetParent(_root.transform, false);
            _cam = camGo.AddComponent<Camera>();
            _cam.orthographic = false;
            _cam.fieldOfView = 42f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.1f, 0.09f, 0.13f, 1f);
            _cam.transform.position = Origin + new Vector3(0, 11f, -18f);
            _cam.transform.LookAt(Origin + new Vector3(0, 1.2f, 0));
            camGo.SetActive(false);

            var lightGo = new GameObject("BattleLight");
            lightGo.transform.SetParent(_root.transform, false);
            var lg = lightGo.AddComponent<Light>();
            lg.type = LightType.Directional;
            lg.intensity = 0.95f;
            lg.color = new Color(1f, 0.94f, 0.86f);
            lg.shadows = LightShadows.Soft;
            lg.shadowStrength = 0.55f;
            lightGo.transform.rotation = Quaternion.Euler(46f, 24f, 0f);

            _root.SetActive(false);
        }

        public void Toggle(string title, string tagA, string tagB, Color colA, Color colB, int strengthA, int strengthB)
        {
            // A call while the view is on closes it instead, so the same action opens and shuts
            // the staged battle.
            if (_on) { Close(); return; }
            if (Command != null) return;
            Show(title);
            _seedA = Mathf.Abs(tagA.GetHashCode()) % 997;
            _seedB = Mathf.Abs(tagB.GetHashCode()) % 997;
            RebuildScene(colA, colB, strengthA, strengthB);
        }

        private void Show(string title)
        {
            _title = title;
            _on = true;
            _root.SetActive(true);
            if (_mapCameraGo != null) _mapCameraGo.SetActive(false);
            if (_cityView != null) _cityView.ForceOff();
            _cam.gameObject.SetActive(true);
            if (AudioManager.Instance != null) AudioManager.Instance.Drum();
        }

        /// <summary>打开沙盘指挥战场，由玩家指挥两军作战，结果经 resolve 回传。</summary>
        public void OpenCommand(string title, Color friendly, Color enemy, ProvinceAssault assault,
            TacticalTerrain terrain, System.Action<TroopRoster, TroopRoster, bool> resolve)
        {
            // Ignored while a staged battle is showing or a sandbox battle already exists; Close
            // has to run first.
            if (_on || Command != null) return;
            OnMap = false;
            // An earlier SetMapCommand may have switched the lights off, so they are turned back
            // on before building.
            foreach (var existingLight in _root.GetComponentsInChildren<Light>(true))
                existingLight.enabled = true;
            ClearScenery();
            Show(title);
            _cam.orthographic = true;
            // Both sides of the full field remain visible whatever the window's aspect.
            _cam.orthographicSize = Mathf.Max(9.5f, 15.1f / _cam.aspect);
            _cam.transform.localPosition = new Vector3(0f, 20f, -18f);
            _cam.transform.LookAt(_root.transform.position);
            _cam.backgroundColor = new Color(0.07f, 0.1f, 0.105f);
            var field = new GameObject("Sandbox command field");
            field.transform.SetParent(_root.transform, false);
            Command = field.AddComponent<SandboxBattlefield>();
            // The battlefield receives the battle camera and the resolve callback, which is handed
            // the two rosters and a flag.
            Command.Build(_cam, friendly, enemy, assault, terrain, resolve);
            SetMapCommand(true);
        }

        /// <summary>Hands the live sandbox battle over to the map camera; the battle camera and
        /// its lights are switched off.</summary>
        public void SetMapCommand(bool onMap)
        {
            if (Command == null) return;
            // OnMap and _on are kept opposite, so IsOn reports false while the battle runs on the
            // map even though Command stays alive.
            OnMap = onMap;
            _on = !onMap;
            _cam.gameObject.SetActive(!onMap);
            if (_mapCameraGo != null) _mapCameraGo.SetActive(onMap);
            foreach (var light in _root.GetComponentsInChildren<Light>(true)) light.enabled = !onMap;
            Command.SetDelegated(onMap);
        }

        public void Close()
        {
            // A sandbox battle handed to the map leaves _on false, so Command is checked as well
            // to let Close still end it.
            if (!_on && Command == null) return;
            _on = false;
            OnMap = false;
            _cam.gameObject.SetActive(false);
            _root.SetActive(false);
            if (_mapCameraGo != null) _mapCameraGo.SetActive(true);
            if (Command != null)
            {
                // Clearing the reference after the retreat and destroy is what lets OpenCommand
                // run again.
                Command.Retreat();
                Destroy(Command.gameObject);
                Command = null;
            }
            // Restores the perspective camera, background and position from Build, undoing the
            // orthographic setup of OpenCommand.
            _cam.orthographic = false;
            _cam.backgroundColor = new Color(0.1f, 0.09f, 0.13f, 1f);
            _cam.transform.localPosition = new Vector3(0f, 11f, -18f);
            _cam.transform.LookAt(Origin + new Vector3(0, 1.2f, 0));
        }

        private void ClearScenery()
        {
            // Walks the children from the end so the indices still to visit stay valid; each child
            // is deactivated first because Destroy only takes effect at the end of the frame.
            for (int i = _root.transform.childCount - 1; i >= 0; i--)
            {
                var c = _root.transform.GetChild(i);
                // The camera and light are recognised only by the names Build gives them, so
                // renaming either would get it destroyed here.
                if (c.name == "BattleCamera" || c.name == "BattleLight") continue;
                c.gameObject.SetActive(false);
                Destroy(c.gameObject);
            }
            foreach (var m in _mats) if (m != null) Destroy(m);
            _mats.Clear();
        }

        private void RebuildScene(Color colA, Color colB, int sa, int sb)
        {
            ClearScenery();
            _sideA.Clear(); _sideB.Clear();
            _phase = 0f; _advance = 0f;
            var field = new GameObject("Field");
            field.transform.SetParent(_root.transform, false);
            Make(field, "battle_ground", PrimitiveType.Cube, new Vector3(0, -0.5f, 0), new Vector3(46f, 1f, 26f),
                new Color(0.3f, 0.33f, 0.24f));
            // Each side has three ranks and 3 to 9 files: a strength of 10 gives 10 / 4 + 3 = 5
            // files and 15 soldiers, and any strength of 24 or more gives 9 files.
            int rowsA = 3, colsA = Mathf.Clamp(sa / 4 + 3, 3, 9);
            int rowsB = 3, colsB = Mathf.Clamp(sb / 4 + 3, 3, 9);
            Spawn(field, _sideA, "soldier_a", colA, rowsA, colsA, -1);
            Spawn(field, _sideB, "soldier_b", colB, rowsB, colsB, 1);
            Make(field, "banner", PrimitiveType.Cube, new Vector3(-13f, 3.2f, 6f), new Vector3(0.25f, 6.4f, 0.25f), new Color(0.35f, 0.28f, 0.2f));
            Make(field, "banner", PrimitiveType.Cube, new Vector3(-13f, 5.6f, 6f), new Vector3(3.2f, 2f, 0.12f), colA);
            Make(field, "banner", PrimitiveType.Cube, new Vector3(13f, 3.2f, 6f), new Vector3(0.25f, 6.4f, 0.25f), new Color(0.35f, 0.28f, 0.2f));
            Make(field, "banner", PrimitiveType.Cube, new Vector3(13f, 5.6f, 6f), new Vector3(3.2f, 2f, 0.12f), colB);
            for (int i = 0; i < 4; i++)
            {
                Make(field, "horse", PrimitiveType.Cube, new Vector3(-9f, 1.1f, -7f - i * 1.6f), new Vector3(2.2f, 1.8f, 1.0f), colA);
                Make(field, "horse", PrimitiveType.Cube, new Vector3(9f, 1.1f, -7f - i * 1.6f), new Vector3(2.2f, 1.8f, 1.0f), colB);
            }
        }

        private void Spawn(GameObject holder, List<Transform> into, string key, Color col, int rows, int cols, int side)
        {
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Ranks grow outward from x = 7 on the given side, 1.7 apart, and files are
                    // centred on z = 0 at 2.1 spacing, so five files sit at z = -4.2, -2.1, 0, 2.1
                    // and 4.2.
                    float x = side * (7f + r * 1.7f);
                    float z = (c - (cols - 1) * 0.5f) * 2.1f;
                    var go = Make(holder, key, PrimitiveType.Capsule, new Vector3(x, 0.9f, z), new Vector3(0.7f, 0.9f, 0.7f), col);
                    into.Add(go.transform);
                }
            }
        }

        private GameObject Make(GameObject parent, string key, PrimitiveType prim, Vector3 pos, Vector3 scale, Color color)
        {
            GameObject g = null;
            try
            {
                // When a model named by key exists under Resources/models it replaces the
                // primitive; otherwise the primitive below is built.
                var asset = Resources.Load<GameObject>("models/" + key);
                if (asset != null) g = Object.Instantiate(asset);
            }
            catch { }

            if (g == null)
            {
                g = GameObject.CreatePrimitive(prim);
                var c = g.GetComponent<Collider>();
                if (c != null) Destroy(c);
                var r = g.GetComponent<Renderer>();
                if (r != null)
                {
                    // Several built-in shaders are tried in turn so a coloured material can still
                    // be made when the Standard shader is missing.
                    Shader sh = Shader.Find("Standard") ?? Shader.Find("Diffuse")
                        ?? Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default")
                        ?? Shader.Find("Unlit/Texture");
                    if (sh != null)
                    {
                        var mat = new Material(sh);
                        _mats.Add(mat);
                        mat.color = color;
                        r.material = mat;
                    }
                    else
                        System.IO.File.AppendAllText(
                            "C:\\Users\\player\\Desktop\\deepseek\\river of history\\_trace.txt",
                            "SHADER-ALL-NULL BattleView 未换材质\n");
                }
            }

            g.transform.SetParent(parent.transform, false);
            // Positions are offsets from Origin but are set in world space, overriding the
            // parenting above; the scale stays relative to the parent.
            g.transform.position = Origin + pos;
            g.transform.localScale = scale;
            return g;
        }

        private void Update()
        {
            // Only the staged battle is animated here; a sandbox battle is left alone.
            if (!_on || Command != null) return;
            _phase += Time.deltaTime;
            // The advance ramps linearly to 3.6 over 3.5 seconds and then holds, so at 1.75 s it
            // is 1.8. Leaving sway aside, side A's base x moves from -7 to -3.4 and side B's from
            // 7 to 3.4.
            _advance = Mathf.Clamp01(_phase / 3.5f) * 3.6f;
            float sway = Mathf.Sin(_phase * 3.1f) * 0.55f;
            for (int i = 0; i < _sideA.Count; i++)
            {
                var t = _sideA[i];
                if (t == null) continue;
                var pos = t.position;
                // Only x and y are rewritten, so each soldier keeps the z of its file from Spawn;
                // Spawn laid the soldiers out rank by rank, so the rank is the index over the file
                // count and keeps its 0, 1.7 or 3.4 further out, and the bob stays within 0.12
                // above 0.9.
                pos.x = Origin.x + (-7f + _advance + sway) - (i / (_sideA.Count / 3)) * 1.7f;
                pos.y = Origin.y + 0.9f + Mathf.Abs(Mathf.Sin(_phase * 6f + i)) * 0.12f;
                t.position = pos;
            }
            for (int i = 0; i < _sideB.Count; i++)
            {
                var t = _sideB[i];
                if (t == null) continue;
                var pos = t.position;
                // Side B mirrors side A in x and bobs on a cosine, so the two armies step out of
                // time.
                pos.x = Origin.x + (7f - _advance - sway) + (i / (_sideB.Count / 3)) * 1.7f;
                pos.y = Origin.y + 0.9f + Mathf.Abs(Mathf.Cos(_phase * 6f + i)) * 0.12f;
                t.position = pos;
            }
        }
    }
}
