/*
 * Draws the troop screen's unit list and art panel for the game's main controller, and declares
 * much of the interface state that the map, audit, search and technology screens share. Clicking a
 * list row writes the chosen troop into _detailTroop and resets the recruit batch count, art tab
 * and detail scroll. DrawTroopArt then reads _detailTroop and _troopArt to choose a texture,
 * falling back when one is missing. EnsurePaperStyles must run before TroopText, because TroopText
 * hands the paper heading and body styles to ProvincePaperLine. MapFigure animates an army
 * miniature by blending between neighbouring blend shapes of its skinned mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiverOfHistory
{
public partial class GameManager : MonoBehaviour
{
    /// <summary>
    /// The tab strip is capped at 306 pixels wide, and the image fills the rest of the area below
    /// it.
    /// </summary>
    private void DrawTroopArt(Rect area)
    {
        bool mounted = _detailTroop == TroopKind.MongolHorseArchers;
        var width = Mathf.Min(area.width, 306f);
        // Two tabs share one 4 px gap; mounted troops get a third tab and two gaps. For example,
        // at width 306 a mounted troop gets tabs of (306-8)/3 = 99.33 at offsets 0, 103.33 and
        // 206.67, while any other troop gets (306-4)/2 = 151 at offsets 0 and 155.
        float tabWidth = (width - (mounted ? 8f : 4f)) / (mounted ? 3f : 2f);
        DrawTroopArtTab(new Rect(area.x, area.y, tabWidth, 28f), "立绘", TroopArt.Portrait);
        if (mounted) DrawTroopArtTab(new Rect(area.x + tabWidth + 4f, area.y, tabWidth, 28f), "骑乘", TroopArt.Mounted);
        DrawTroopArtTab(new Rect(area.x + width - tabWidth, area.y, tabWidth, 28f), "兵模参考", TroopArt.Model);
        var texture = _troopArt == TroopArt.Model
            ? TroopPresentation.ModelPreview(_detailTroop)
            : _troopArt == TroopArt.Mounted ? TroopPresentation.MountedPortrait() : TroopPresentation.Portrait(_detailTroop);
        // If the chosen view has no texture, the portrait is tried and then the icon. When all
        // three are null, only the tabs are drawn.
        texture ??= TroopPresentation.Portrait(_detailTroop) ?? TroopPresentation.Icon(_detailTroop);
        if (texture == null) return;
        var image = new Rect(area.x, area.y + 34f, area.width, area.height - 34f);
        // A single scale keeps the aspect ratio and fits both dimensions. For a 300x400 area and a
        // 600x600 texture, scale = min(0.5, 0.667) = 0.5, so a 300x300 image is drawn, centred
        // horizontally and top-aligned.
        float scale = Mathf.Min(image.width / texture.width, image.height / texture.height);
        image = new Rect(image.center.x - texture.width * scale * 0.5f,
            image.y, texture.width * scale, texture.height * scale);
        // Drawing happens only on Repaint so other IMGUI event passes do not paint. The fill is 1
        // px larger on every side, leaving a brass frame around the texture.
        if (Event.current.type == EventType.Repaint)
        {
            UiTheme.Fill(new Rect(image.x - 1f, image.y - 1f, image.width + 2f, image.height + 2f), UiTheme.BrassDeep);
            GUI.DrawTexture(image, texture);
        }
        // An invisible button over the image toggles _troopArtExpanded. Its tooltip names the
        // action the next click will perform.
        if (GUI.Button(image, new GUIContent("", _troopArtExpanded ? "点击返回详情" : "点击放大立绘"), GUIStyle.none))
            _troopArtExpanded = !_troopArtExpanded;
    }

    /// <summary>
    /// The click sets the active tab, and on Repaint the active tab gets a 2 px brass underline,
    /// inset 2 px and placed 3 px above its bottom edge.
    /// </summary>
    private void DrawTroopArtTab(Rect rect, string title, TroopArt tab)
    {
        if (GUI.Button(rect, title, _btn)) _troopArt = tab;
        if (Event.current.type == EventType.Repaint && _troopArt == tab)
            UiTheme.Fill(new Rect(rect.x + 2f, rect.yMax - 3f, rect.width - 4f, 2f), UiTheme.Brass);
    }

    /// <summary>
    /// Only _paperTitle is checked, so the three styles are always created together. Fonts are
    /// reassigned on every call, so a font that loads later still takes effect. The body prefers
    /// _readingFont and falls back to _cjkFont. Only the title and body styles wrap; the heading
    /// does not.
    /// </summary>
    private void EnsurePaperStyles()
    {
        if (_paperTitle == null)
        {
            _paperTitle = UiTheme.Text(UiTheme.SizeTitle, UiTheme.PapyrusInk, TextAnchor.UpperLeft, bold: true);
            _paperHeading = UiTheme.Text(UiTheme.SizeBody, UiTheme.PapyrusInk, TextAnchor.UpperLeft, bold: true);
            _paperBody = UiTheme.Text(UiTheme.SizeSmall, UiTheme.PapyrusInk, TextAnchor.UpperLeft);
            _paperTitle.wordWrap = _paperBody.wordWrap = true;
        }
        if (_cjkFont != null) _paperTitle.font = _paperHeading.font = _cjkFont;
        _paperBody.font = _readingFont != null ? _readingFont : _cjkFont;
    }

    /// <summary>
    /// The heading starts 7 px below y at x 0, and the body follows wherever the heading ended. The
    /// returned y lies below the body, so calls can be chained down a page.
    /// </summary>
    private float TroopText(float y, float width, string title, string body)
    {
        y = ProvincePaperLine(0f, y + 7f, width, title, _paperHeading);
        return ProvincePaperLine(0f, y, width, body, _paperBody);
    }

    /// <summary>
    /// Each row is 46 px tall on a 51 px pitch, so ten troops give a 510 px scroll view. The
    /// content is 18 px narrower than the list, leaving room for the scrollbar.
    /// </summary>
    private void DrawTroopList(Rect list, Nation nation)
    {
        float viewWidth = list.width - 18f;
        _troopListScroll = GUI.BeginScrollView(list, _troopListScroll,
            new Rect(0f, 0f, viewWidth, TroopCatalog.Count * 51f));
        for (int i = 0; i < TroopCatalog.Count; i++)
        {
            // Casting the index assumes the TroopKind values run 0..Count-1 in catalog order.
            var kind = (TroopKind)i;
            var rect = new Rect(0f, i * 51f, viewWidth, 46f);
            // Picking a troop resets the batch count, the art tab and the detail scroll, so no
            // state from the previous troop carries over.
            if (GUI.Button(rect, "", _btn))
            {
                _detailTroop = kind;
                _recruitBatches = 1;
                _troopArt = TroopArt.Portrait;
                _troopDetailsScroll = Vector2.zero;
            }
            // A 3 px brass bar on the left edge marks the selected row.
            if (kind == _detailTroop)
                GUI.DrawTexture(new Rect(rect.x + 1f, rect.y + 1f, 3f, rect.height - 2f), UiTheme.Rule(UiTheme.Brass));
            var icon = TroopPresentation.Icon(kind);
            if (icon != null) GUI.DrawTexture(new Rect(8f, rect.y + 7f, 30f, 30f), icon, ScaleMode.ScaleToFit);
            string name = TroopCatalog.Get(kind).Name;
            var nameRect = new Rect(44f, rect.y + 2f, rect.width - 49f, 22f);
            GUI.Label(nameRect, FitToWidth(_smallL, name, nameRect.width), _smallL);
            // Status text: recruitable means unlocked; the nation's own specialty that it cannot
            // yet recruit awaits research; anything else is barred by national tradition.
            string detail = TroopCatalog.CanRecruit(kind, nation)
                ? "已解锁"
                : TroopCatalog.Specialty(nation.Id) == kind ? "待研究" : "国家传统限制";
            GUI.Label(new Rect(nameRect.x, rect.y + 22f, nameRect.width, 21f), detail, _meta);
        }
        GUI.EndScrollView();
    }

    private Vector2 _camPos = Vector2.zero;
    private float _zoom = 240f;

    int _endTestYear = int.MinValue;
    string _playTag = "";
    readonly Dictionary<string, string> _auditLine = new Dictionary<string, string>();

    int _uiSeqStep = -1;
    int _uiSeqGroup = 1;
    int _audioInitAtFrame = -1;
    float _uiScale = -1f;
    string _bookSearch = "";
    List<HistoryHit> _bookHits = new List<HistoryHit>();
    readonly List<int> _bookOrder = new List<int>();
    int _bookOrderEra = int.MinValue;
    readonly List<string> _mentions = new List<string>();
    int _mentionsDoc = -1;
    int _mentionsFrom = -1, _mentionsTo = -1;

    string _feedback = "";

    /// <summary>
    /// _speedIndex indexes _speedLabels, so the default of 2 is the middle speed. _speedBeforePause
    /// keeps the speed to restore after a pause.
    /// </summary>
    int _speedIndex = 2;
    int _speedBeforePause = 2;
    readonly string[] _speedLabels = { "暂停", "慢速", "中速", "快速", "极速" };

    int _startEraIndex = 6;

    string _search = "";
    bool _historicalMode = true;

    readonly List<Rect> _placedMapNames = new List<Rect>(256);
    readonly Dictionary<string, float> _nationLabelAreas = new Dictionary<string, float>();

    int _saveSlot = 1;
    readonly List<Nation> _playable = new List<Nation>();

    private readonly List<Rect> _rowCtl = new List<Rect>();
    private readonly List<string> _rowCtlTag = new List<string>();

    private readonly List<string> _rcGroup = new List<string>();
    private readonly List<Rect> _rcRow = new List<Rect>();
    private readonly List<string> _rcRowTag = new List<string>();
    private readonly List<Rect> _rcChild = new List<Rect>();
    private readonly List<string> _rcChildTag = new List<string>();
    private readonly HashSet<string> _rcSeen = new HashSet<string>();
    private readonly List<string> _rcText = new List<string>();
    private readonly List<GUIStyle> _rcStyle = new List<GUIStyle>();
    private readonly Dictionary<string, int> _rcIndex = new Dictionary<string, int>();

    readonly List<string> _invTags = new List<string>();
    readonly List<Rect> _invRects = new List<Rect>();
    readonly List<string> _invTexts = new List<string>();
    readonly List<GUIStyle> _invStyles = new List<GUIStyle>();

    string _mapLabelWorstTag = "";
    string _mapLabelWorstTxt = "";
    float _mapLabelWorstOver = float.NegativeInfinity;

    readonly Dictionary<string, string> _auditBad = new Dictionary<string, string>();
    readonly Dictionary<string, string> _auditAll = new Dictionary<string, string>();
    float _mapTopBarHeight = 73f;
    readonly Dictionary<string, Vector3> _labelPos = new Dictionary<string, Vector3>();
    string _mapNameDiag = "";
    bool _mapChangedForLabels = true;
    float _inputBeatT = -99f;
    float _lastMapBuild = -99f;
    float _labelPosTime = -99f;
    readonly Dictionary<(string, int), NationLabelText> _nationLabelText = new Dictionary<(string, int), NationLabelText>();
    readonly Dictionary<string, Rect> _nationLabelBounds = new Dictionary<string, Rect>();

    int _verifyProvId = -1;
    string _hrePanelTag = "";

    float _provinceDetailsHeight = 300f;
    readonly List<Rect> _pnRowRects = new List<Rect>();
    readonly List<string> _pnRowTags = new List<string>();
    int _peaceYears = 5;
    readonly HashSet<int> _peaceClaims = new HashSet<int>();

    readonly BuildingId[] _publicWorks = { BuildingId.Granary, BuildingId.Market, BuildingId.School, BuildingId.Office };

    readonly HashSet<ProvinceArmy> _selectedMapArmies = new HashSet<ProvinceArmy>();
    readonly List<Vector2> _marchScreenPoints = new List<Vector2>();

    int _splitStrength = 10;

    /// <summary>
    /// One count per troop kind, indexed by the kind's integer value.
    /// </summary>
    readonly int[] _selectedTroopCounts = new int[TroopCatalog.Count];

    /// <summary>
    /// The miniature prefab slots and their loaded flags are parallel arrays of eight entries.
    /// </summary>
    readonly GameObject[] _armyMiniaturePrefabs = new GameObject[8];
    readonly bool[] _armyMiniatureLoaded = new bool[8];
    readonly List<MapFigure> _armyMiniaturePool = new List<MapFigure>();
    readonly HashSet<ProvinceArmy> _armiesWithMiniatures = new HashSet<ProvinceArmy>();
    readonly HashSet<GameObject> _activeMiniatures = new HashSet<GameObject>();

    string _placeQuery = "";

    readonly List<(string owner, CivilianSystem.AdvisorProfile profile)> _people = new List<(string, CivilianSystem.AdvisorProfile)>();
    string _peopleQuery = "";

    readonly List<Rect> _visibleStrategyLabels = new List<Rect>();
    readonly List<Rect> _strategyArmyRects = new List<Rect>();
    readonly Dictionary<int, string> _flowLabels = new Dictionary<int, string>();
    long _topicMonth = long.MinValue;
    int _techPanButton = -1;
    float TechGraphHeight = 620f;
    /// <summary>
    /// The technology graph keeps one lane height per branch and six slots per branch.
    /// </summary>
    readonly float[] _techLaneY = new float[TechBranches.Length];
    readonly int[,] _techSlots = new int[TechBranches.Length, 6];
    float TechGraphWidth = 1114f;
    int _treeEra = -1;
    /// <summary>
    /// These arrays are indexed by technology node position in TechnologyTree.Nodes.
    /// </summary>
    readonly int[] _depthRows = new int[TechnologyTree.Nodes.Length];
    readonly int[] _eraDepth = new int[TechnologyTree.Nodes.Length];
    string _techQuery = "";
    readonly int[] _catalogCounts = new int[System.Enum.GetValues(typeof(TechnologyTree.Subject)).Length];
    readonly Rect[] _techCards = new Rect[TechnologyTree.Nodes.Length];

    float _troopDetailsHeight = 650f;

    // 兵种详情
    int _recruitBatches = 1;

    sealed class NationLabelText { public GUIContent Content; public Vector2[] Sizes; }

    sealed class MapFigure
    {
        public TroopKind kind;
        public GameObject model; public SkinnedMeshRenderer skin; public Renderer[] renderers;
        public Color? teamColor;
        /// <summary>
        /// last and next are the two blend shapes currently weighted; a last value of -1 means no
        /// weights are set.
        /// </summary>
        int last = -1, next;
        public void Pose(float cycles)
        {
            // The previous pair is cleared first, so at most two shapes are ever non-zero.
            if (last >= 0) { skin.SetBlendShapeWeight(last, 0f); skin.SetBlendShapeWeight(next, 0f); last = -1; }
            if (cycles < 0f) return;   // -1：不跑
            int shapes = skin.sharedMesh.blendShapeCount;
            // With 4 shapes and cycles 2.3, point = 0.3 × 4 = 1.2. Shapes 1 and 2 get weights of
            // 0.8 and 0.2 times ArmyMarkerWidth, and the last shape wraps to shape 0.
            float point = Mathf.Repeat(cycles, 1f) * shapes;
            last = Mathf.FloorToInt(point) % shapes; next = (last + 1) % shapes;
            float blend = point - Mathf.Floor(point);
            skin.SetBlendShapeWeight(last, ArmyMarkerWidth * (1f - blend)); skin.SetBlendShapeWeight(next, ArmyMarkerWidth * blend);
        }
    }
}
}
