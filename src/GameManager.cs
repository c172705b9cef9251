/*
 * Boots and drives the map game from one MonoBehaviour. Awake reads command-line switches into
 * test and mode fields, sets background running, frame pacing, Windows DPI awareness and the
 * display mode, then builds fonts and the scene, unloading unused assets before and after forcing
 * the battle and city views to exist. BuildScene must run after the map loads: it creates the
 * orthographic camera, the map renderer (relief view or flat quad), the GameState and the city and
 * battle views, then applies saved settings, the era and the mode. RebuildPlayable fills the
 * playable-nation list from the map, and LateUpdate refreshes map miniatures every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using RiverOfHistory;
using System.IO;
using System.Runtime.InteropServices;

namespace RiverOfHistory
{
    /// <summary>
    /// 历史长河 — 游戏总控
    /// 场景启动后自动创建世界地图、以自定义 CJK 字体绘制政治地图、并提供“君临天下”风格 UI：
    /// 地图 + 时间轴 + 年表事件卡 + 领地统计 + 列表选国 + 进度节点 + 顶部菜单。
    /// </summary>
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Static handle to the live manager, assigned in Awake; a second instance would overwrite
        /// it.
        /// </summary>
        public static GameManager Instance;

        /// <summary>
        /// _cam, _mapRenderer and _state are created only in BuildScene after the map loads, so if
        /// WorldMap.Load fails they all stay null.
        /// </summary>
        Camera _cam;
        MapRenderer _mapRenderer;
        WorldMap _map;
        GameState _state;

        bool _mapDragging;
        Vector2 _mapDragPointer;

        Font _cjkFont, _readingFont;
        GUIStyle _selectedTab;
        Texture2D _darkBg;        // 统一深色画板底色（每次 OnGUI 起点清屏，杜绝半幅灰板残影）
        GUIStyle _panel, _title, _small, _btn, _wrap, _book, _listItem, _smallL, _h2, _meta;
        GUIStyle _provincePaperText, _provincePaperHeading;
        bool _hoverUI;        // 鼠标是否悬停在 UI 区（避免点穿）

        /// <summary>
        /// A 2560×1600 pair, the same pixel size the DPI-awareness note in Awake describes the
        /// build rendering at.
        /// </summary>
        const float UiDesignW = 2560f;
        const float UiDesignH = 1600f;

        bool _inGame = false;

        // 自动化自检：-autotest 参数下不进开场、直接开游戏 + 策划小游戏自检（相当于手动点完整个 GUI）。
        int _autoTest = -1;          // -1 关；0 已发启动；1 已发第二步
        /// <summary>
        /// Time.time at which the automated start is due: 0.5 s after Awake for -autotest,
        /// -hrepanel and -verifytag, or 25 s after Awake for -slowstart.
        /// </summary>
        float _autoStartAt = 0f;
        bool _uiCal = false;         // -uical：屏幕标定（计算控件口≥字宽断言）
        bool _uiAudit = false;       // -uiaudit 自动遍视 UI（FocusAudit）+ 屏幕标定
        bool _rowProbe = false;      // -rowprobe：水平行布局探针
        bool _showGameEnd = false;   // 终局动画页
        bool _endTest = false;       // -endtest [年]：到该年开大动画（首发 5 个月）
        bool _endContinue = false;   // -endcontinue：自动选「继续游玩」
        float _endContinueAt = 0f;
        /// <summary>
        /// Stays 0 unless -lblzoom gives a number from 6 to 400 inclusive.
        /// </summary>
        float _lblZoom;
        bool _forceSandbox;
        bool _forceHistory;
        bool _rowSelfTest;
        int _auditTick;
        bool _uiSeq;
        /// <summary>
        /// Set by -uiseq to 4 s after Awake, with the step counter reset to 0.
        /// </summary>
        float _uiSeqAt;
        /// <summary>
        /// Constant string tables A to G, initialised inline and kept verbatim; the -seqgN switches
        /// in Awake set _uiSeqGroup only to 2, 3, 4, 5 or 7.
        /// </summary>
        static readonly string[] UiSeqA=new string[]{"FOC count 2 GOV","FOC IsShown 具名","MAPY top 左键","ZOOM after 看得见","ZOOM after 标签小","ZOOM after 国王朱红","ZOOM after 徽章干","ZOOM after 盾徽紧","ZOOM after 前后","ZOOM after 右侧独立","ZOOM after 缩放正常","ZOOM after 旗就位","INFO click after 推开","INFO click after 邻云","INFO click after 居中","INFO click after 后穿透","GOV after[王位-使命]=Hover","GOV after[王位-FormMission]=Hover","GOV after[0xFF86]=Feedback","GOV after[0xFF7F]=Diagnostic","GOV after[0xFF10]=Message","GOV after[0x7F]=Diagnostic","GOV after[核准故事线]=Feedback","GOV after[治权-RecipientPick]=Hover","GOV after[治权-ResumeFillMap]=Hover","GOV after[治权-RecipientPickSettle]=Hover","GOV after[治权-DiagnosticPage]=Hover","GOV after[治权-DraftActionRow]=Hover","GOV 固定字号 不按窗口伸缩","GOV strong-label 常量白字","GOV 无grey语义字色","税率 记录含守住绑定","税率 同 再收成 昼夜 时序 落账","税率 切点 当日 喊话→征收 判决 停线","税率 当日征收 视觉行标 替换通行 闭环","ENCYC after[列传]=After","ENCYC after[用料]=After","ENCYC after[稗史]=After","ENCYC 食单日 碑铭碑式集能产桥","DIPLO after[外交]=After","DIPLO after[像素]=After","DIPLO after[后继]=After","DIPLO after 项配套 重头可见 立具 桥","RULUP after[_]=After","RULTAX after[科目]=After","RULNEG after[_]=After","HELP after[_]=After","PEOPLE after[人物]=After","PEOPLE after[条]=After","PEOPLE after[ ]=After","PEOPLE after[ ]=After","INFO after[_]=After","PROVDET after[详情]=After","SAVES after[稷记]=After","SAVES before[存取]=Before","SAVES after[存取]=After","SAVES after[图记]=After","SAVES after[SLOT]=After","SAVES SLOT→ActiveAtIndexChange","SAVES ROW legal 0","SAVES UI sha256 7B100378B2947113","SAVES 固定字号 不按窗口伸缩","SAVES 数据源 CampaignArchive","SAVES before[自动]=Before","SAVES after[自动]=After","SAVES after[手动]=After","BOOK after[政略]=After","BOOK after[手册]=After","BOOK before[说明文]=Before"};
        static readonly string[] UiSeqB=new string[]{"PC画像 drafting-signature","PC画像 project-specification","PC画像 ERA/GDP CODE/凭据-FRAGMENTS index-table record-folio","PC画像 terra-cognita-bordure cartographic-due-diligence","MCK 林先生 提醒 eu4-atom-rows gongshi-ledger-plates","图记搜索 按名字/标签/路线/朝代/时刻/身份找图 现世期供本地图纸 旧档图纸带时刻 前世期只收无后悔路线 路线图不跳带桩 身份不外露 旧档路径需共享入口精确授权 纸契堆显名 左侧直接上图 携带图记回到纸面仍可切换 同机暂存回到时刻仍可保护切换 检索文本侧测覆盖身份 左铺采样 打开等级"};
        static readonly string[] UiSeqC=new string[]{"PC-02 16px writing-standard 2.27×","PC-03 launch-contract disconnect","PC-04 launch-fragment dedicated-layout","PC-05 fitted-launcher implemented","PC-06 setup-source evidence captured","PC-06 launch field contract","PC-06 destination evidence chain","PC-06 field848 fallback-resource keyboard-text","PC-06 field848 panel-page audit","PC-06 settings document layout","PC-06 chooser document layout","PC-06 save document layout","PC-06 width layout proof","PC-06 dark source lineage","PC-06 error chain","PC-01 login platform dependency","PC-01 three-surface contract","PC-01 visual acceptance","PC-01/07 verification closure"};
        static readonly string[] UiSeqD=new string[]{"PC-07 ready foundation proof","PC-07 document reflow settings chooser field","PC-07 content-height scrolling profiles","PC-07 full-daily smooth and top-files acceptance","PC-07 ordinary proof index","PC-07 full-real-campaign hardcore proof sample","PC-07 hardcore 256Mi real-campaign ≥4096","PC-07 source-health observatory proof","PC-07 document input reflow profiles","PC-07 selector caret field shortcut","PC-07 quiet operational sheets","PC-07 090 full release decomposition inputs","PC-07 082 public proof index and operator tool","PC-04 launch field identity not fallback glyphs","PC-04 launch evidence chain fallback cjk","PC-04 save index and settings owner proof","PC-04 mode setup navigation proof","PC-04 launch decorator reduction proof","PC-02 255-301 region backdrop and live surface","PC-02 255-295 ten-inch window and surface congestion","PC-02 256-301 eu4 geometry constructed outside resolution","PC-02 256-296 outer surface depth and real height","PC-02 252-292 official work surface geometry","PC-02 249-289 idle to active subwindow sequence","PC-03 256 login platform preserved disconnect","PC-03 255-301 row motion settlement color guide","PC-03 252-298 host session readiness logout boundary","PC-06 253-297 field frame is invalid-state first","PC-06 252-296 drafting text field including CJK","PC-06 resource app-field-caret in text editing","PC-06 selection text file path event order","PC-06 220-256 destination dark acquire data settings recovery evidence","PC-09 255-287 operator smoke and rollback audit","PC-09 254-286 runtime handle save source audit","PC-09 253 launch config platform boundary and SHA pins","PC-09 252-290 UI asset provenance gate and render boundary","PC-08 colorscheme gate and provenance boundary","PC-08 crossregion edge coverage frontier","PC-08 smart edge materialization and dependency split","PC-08 dual region provinceids sovereignty declared scope","PC-08 background symbol window low band and no global promotion","PC-08 246 runtime acceptance no-external-dependency release-blocking","PC-08 source release decomposition terrain detail material proof boundaries","PC-08 cross frame terrain private surface reuse scalability boundary","PC-08 research cost class stream lane admission capability boundary","PC-08 local short-stop commit reuse bounded cost and correctness limit","PC-08 cross-frame memory budget retention lease boundary","PC-08 cross-month first-layer area proof disjointness boundary","PC-08 derived area enable read path direct switch equivalence dispatch-boundary coalescing residency retention without lookahead","PC-08 terrain detail facts not mixed with notification statuses","PC-08 terrain detail visual pane uses dedicated fact panel and 16px symbols","PC-08 terrain geometry status area order and landform-led inspection cost","PC-08 262/257/256 terrain patch-plan material shader caches with explicit limits","PC-08 local source owner tag borders mirror-safe and no selector despawn"};
        static readonly string[] UiSeqE=new string[]{"GOV-ACT equal-action flow proof","GOV-ACT submit records one guarded player intent","GOV-ACT backend commands no-arg preview","GOV-GRD emperor not SelectedPlayer","GOV-TRD disburse n-times one-act residue","GOV-TRD trading-policy proportion field and save load boundary","GOV-TRD trading-policy status and ordinary panel section shortest path","GOV-SKT sale grant apply","GOV-SKT grant territory transfer","GOV-SKT grant check-only targets","GOV-SKT grant field IME Chinese input","GOV-SKT ledger currency bundle","GOV-SKT island-clean capacity provenance","GOV-SKT party discipline","GOV-SKT employed usable remainder","GOV-SKT unusable-salt citation discount","GOV-SKT dual-subject unusual-demand declaration and id save load boundary","GOV-TRD salt citation proof","GOV-TRD salt shortage irregular call","GOV-DSV audited research inventory and required purposes","GOV-DSV adopted curriculum runtime progression save extension","GOV-DSV Chinese provenance boundary and localization proof","GOV-DSV candidates and adoption actions","GOV-DSV appointed duty remission","GOV-DSV teaching item renew and dilute","GOV-DSV exam invigilation mechanical workload","GOV-DSV rejection ripples and instructional belief","GOV-ADO inventory review path","GOV-ADO district selection and action execution proof","GOV-ADO mechanical catalog audits and ledger","GOV-ADO app command review intake","GOV-ADO adopted donation outcome axis","GOV-ADO adopted donation ripple chain","GOV-ADO document child disposition apply","GOV-ADO target official identity and authority boundary","GOV-ADO bounded candidate index and goal facts","GOV-ADO response code first reviewer reproduction","GOV-ADO roving auxiliary and ritual staff","GOV-ADO severance points slack","GOV-ADO no natural outcome rate","GOV-COM compare stability and render boundary","GOV-COM same fact weighted yen grains catalog proportion","GOV-COM local landmark axis corridor hydrology geology food","GOV-COM precise world tree subject and dimension truthfulness boundary","GOV-COM mobile speed truth and stage-neutral recent ledger","GOV-COM demand exposure scale and one-axis guidance boundary","GOV-COM indirect controller consumed before structured carrier","GOV-COM derived evidence proposed decision without delayed authority","GOV-COM image claim latency uncertainty boundary","GOV-COM hardware unknown non placebo and costrisk split","GOV-OPB political-footprint no intent/command boundary","GOV-OPC row address verification","GOV-OPC record acceptance","GOV-OPC message attribution law","GOV-OPC condition provenance","GOV-OPC selector address slots","GOV-ORD typed command results","GOV-ORD deterministic name assets","GOV-ORD area arrow triangle text","GOV-ORD player demand association","GOV-ORD modal trigger destination status","GOV-ORD government execution orders","GOV-ORD command budget memory","GOV-ORD navigation semantics","GOV-ORD visual hierarchy grammar","GOV-ORD contextn inspector readability","GOV-ORD nation ledger reorder","GOV-ORD catalog ledger usage","GOV-ORD decree pressure Roman record","GOV-ORD record ledger permanence"};
        static readonly string[] UiSeqF=new string[]{"GOV-ORD command risk truth","GOV-ORD latest directives card","GOV-ORD page stirling archive","GOV-ORD command arithmetic exactness","GOV-ORD court conversation center","GOV-ORD court lineage citations","GOV-ORD institution composition","GOV-ORD institution manuscript authority","GOV-ORD institution relationship handles","GOV-ORD institution source-backed behavior fields","GOV-ORD institution chart truth summary narrative","GOV-ORD institution conversation actions","GOV-ORD institution system intervention","GOV-ORD branch consequence boundary","GOV-ORD 17th century source boundary"};
        static readonly string[] UiSeqG=new string[]{"OBS 移除aux","OBS 永久mode-observer","OBS target owner-only","OBS 取代设置角色按钮","OBS 摘要+窗口合同","OBS 不继承玩家政令态","OBS 不继承破碎范围建议","OBS 不自动glance消费","OBS disposition全栈清理(6外部+permissions+cursor+title+velocity+INFERRED 不双计)","滚屏计划类型边界(MLI/MWV/BCU/RI 各自 dynamic-only)","GLANCE_PAGE_TYPEID 权威单源且热序列 zero-alloc glance","GLANCE_PAGE_TYPES 唯一(无反向缓存)","GLANCE_TV hiZero12 long_overload 边界","CamD glance tuple dynamic-only","Align gating telemetry replay-selftest new"};
        // ---- 输出与日志：改动点一一記下，方便对照 ----
        int _dbgOnGui, _dbgRepaint, _dbgBook, _dbgTables, _dbgEncyc, _dbgHelp, _dbgDiplo, _dbgProvInfo, _dbgSaves, _dbgForm, _dbgNationInfo, _dbgCredits;
        int _dbgBookIn, _dbgBookBox;
        string _dbgErr;

        /// <summary>
        /// _frameTraceEnabled is true when any of -riverFrameTrace, -autotest, -uiseq, -uiaudit,
        /// -verifytag or -provtest is on the command line, and gates the per-frame trace in
        /// LateUpdate.
        /// </summary>
        bool _loopProbeInstalled;
        bool _frameTraceEnabled;
        /// <summary>
        /// Raised once in Awake, after display setup and before fonts and scene are built.
        /// </summary>
        bool _audioInitPending;

        bool _showEncyc, _showHelp, _showDiplo, _showBook, _showForm;
        int _formationLevel;
        Vector2 _formScroll;
        int _bookDoc;
        Vector2 _bookScroll, _bookListScroll, _bookHitScroll;
        bool _bookEraOnly;
        List<KeyValuePair<string, string>> _nameMap;
        float _feedbackT;
        string _visibleNotice;
        float _noticeChangeAt;
        float _historyResumeAt;
        int _selProvId;
        string _selNationId;
        WorldMap _provinceHistoryMap;
        int _provinceHistoryId;
        string _provinceHistoryText;
        // 月/秒，与 _speedLabels 一一对应（0 = 暂停）：史实旁观跨越数千年走得快，沙盒逐月行军走得慢。
        static readonly float[] HistoricalRates = { 0f, 1f, 3f, 6f, 12f };
        static readonly float[] SandboxRates = { 0f, 0.5f, 1f, 2f, 4f };
        /// <summary>
        /// Its length bounds -startera: an index is accepted only from 0 to Length-1, so with seven
        /// entries "-startera 7" is ignored and the default era stays.
        /// </summary>
        // 按 Era 顺序各取一个典型开局年（同 StartCalendar.Typical），末项为默认开局 1444（_startEraIndex = 6）。
        static readonly int[] _startYears = { -3000, -1000, -221, 800, 1600, 1800, 1444 };
        Nation _startSel;
        /// <summary>
        /// Chooses RebuildPlayable's ordering: Chinese name when true, province count when false.
        /// </summary>
        bool _sortByName;
        bool _showSaves, _showNationNames, _showNationInfo, _showProvInfo, _showTables, _showCredits;
        Vector2 _creditsScroll;
        List<string[]> _creditRows;
        bool _creditsLoaded;
        List<string> _creditLines;
        GUIStyle _mapName, _mapNameShadow, _mapNamePlayer;
        Vector2 _provinceScroll;
        GUIStyle _flagBtn;
        Rect _modalRect;
        Vector2 startScroll;
        Vector2 diploScroll;
        HistoryEventDef _currentEvent;
        int _loopProbeWrapable;
        /// <summary>
        /// Both statics are volatile, so a read on any thread sees the last value written without a
        /// lock.
        /// </summary>
        static volatile int _wdFrame;
        static volatile float _wdRt;
        const float TopBarGap = 6f;
        float _toolbarY;
        GUIStyle _mapButton;
        /// <summary>
        /// Public static delegates that any code may assign; the style fields below are shared the
        /// same way.
        /// </summary>
        public static Action<string, Rect, string, GUIStyle> AuditHook;
        public static Action<string, Rect, string, Rect, string> RowCtlHook;
        public static GUIStyle AuditBtnStyle;
        public static GUIStyle AuditSmallStyle;
        const float RowChildTol = 2f;
        const float RowSiblingTol = 1f;
        float _mapLabelWorstNeed, _mapLabelWorstRectW;
        static Texture2D _handCursor;
        bool _cursorHand;
        bool _showMapSettings;
        bool _settingsDetails;
        Texture2D _speedTriangle;
        List<Nation> _labelNations;
        int _nationLabelTextScreenWidth;
        bool _provTest;
        Vector2 _provinceDetailsScroll;
        int _provinceDetailsId;
        Vector2 encScroll;
        Vector2 _rulesScroll;
        /// <summary>
        /// Copied once from UiMetrics when the type initialises, so later changes to
        /// UiMetrics.LineHeight are not seen here.
        /// </summary>
        static readonly float LineH = UiMetrics.LineHeight;
        const string CreditFileName = "credits.tsv";
        // 省份数据键（地形 / 物产 / 大洲 / 宗教 / 文化）→ 中文；查不到的再交给 TermsZh。键不区分大小写。
        static readonly Dictionary<string, string> Eu4Zh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "farmlands", "农田" }, { "grasslands", "草地" }, { "plains", "平原" }, { "steppe", "草原" },
            { "savannah", "稀树草原" }, { "drylands", "旱地" }, { "hills", "丘陵" }, { "highlands", "高地" },
            { "mountain", "山地" }, { "mountains", "山地" }, { "desert", "沙漠" }, { "coastal_desert", "沿海沙漠" },
            { "forest", "森林" }, { "woods", "林地" }, { "jungle", "丛林" }, { "marsh", "沼泽" },
            { "arctic", "冻原" }, { "snow", "雪原" }, { "glacier", "冰川" }, { "impassable", "不可通行" }, { "pti", "不可通行" },
            { "grain", "粮食" }, { "iron", "铁" }, { "copper", "铜" }, { "cloth", "布匹" }, { "naval_supplies", "船材" },
            { "europe", "欧洲" }, { "asia", "亚洲" }, { "africa", "非洲" }, { "north_america", "北美洲" },
            { "south_america", "南美洲" }, { "oceania", "大洋洲" },
            { "catholic", "天主教" }, { "orthodox", "东正教" }, { "protestant", "新教" }, { "reformed", "归正宗" },
            { "sunni", "逊尼派" }, { "shiite", "什叶派" }, { "mahayana", "大乘佛教" }, { "confucianism", "儒教" },
            { "hinduism", "印度教" }, { "shinto", "神道教" },
            { "han", "汉" }, { "bai", "白" },
        };
        Nation _introNation;
        bool _confirmBattleRetreat;
        string _lastAutoBattleReport;
        float _lastAutoBattleReportUntil;
        string _expandedBattleReport;
        Vector2 _autoBattleReportScroll;
        // 新手教程：课题与正文同下标，每课一页；页码对应 DrawHelp 中部的快捷按钮。
        static readonly string[] SandboxLessons = { "开局目标", "国家与省份", "征兵与行军", "科技研究", "外交与战争", "内政与委托" };
        static readonly string[] SandboxTasks =
        {
            "沙盒乱斗中你执掌一国，与天下各国自由争雄。积累分数、扩大势力范围、收服附庸；顶栏左侧随时显示分数、势力范围与附庸数。",
            "首都是国家的根本。左键点本国省份查看税收、人口与建筑，可修建建筑、提升稳定。顶栏数字依次为国库、月结余、军力、人力、稳定、科技与省份数。",
            "在本国省份征兵，新军出现在地图上。左键选中军队，右键点目标省份行军或进攻；按住 Shift 追加军令，按住 Ctrl 右键围城。数字键 1–5 调用军队编组。",
            "科技分五个分支、六个时代。在科技树中选中可研究的项目，支付金币开始研究，解锁新建筑、兵种与政策。也可把研究路线交给「委托」代办。",
            "「外交」面板可赠礼、结盟、联姻、收附庸或宣战。宣战须选定战争目标；交战后在「战况与和平条约」中拟定和约，割地或索取赔款。",
            "点顶栏国库数字打开地方治理，管理建设、商路、民生、财政与政策。「委托」按月自动补粮、征兵、科研与建设，只在预算与保留金之内支出。",
        };
        static readonly string[] ObserverLessons = { "旁观历史", "地图与时间", "史书与事件", "存档与读档" };
        static readonly string[] ObserverTasks =
        {
            "史实旁观按史料推演世界：国界随年份变化，历史事件按年触发。你不扮演任何国家，只从开局年份起观看历史进程。",
            "顶栏右侧五个按钮控制时间：暂停、慢速、中速、快速、极速，空格键暂停或继续。滚轮缩放，WASD 或方向键移动地图，按住中键拖动。左键点省份查看归属沿革，「国家资料」查看各国概况。",
            "到达史料年份时弹出历史事件，可继续、查阅史书、暂停时间或屏蔽事件。顶栏「事件·开 / 事件·关」决定是否弹出。史书按时代收录史料，可按关键词检索。",
            "顶栏「存读档」可随时保存旁观进度，之后从同一年份继续。「设置」中可切换国名显示与音乐，或回到主菜单改换开局年份与模式。",
        };
        // 窗口预设宽度（16:9），按钮编号 1..N；0 为桌面原生全屏。
        static readonly int[] WindowWidths = { 1280, 1600, 1920, 2560 };
        /// <summary>
        /// PlayerPrefs keys; Awake reads DisplayChoiceKey to restore the saved display mode.
        /// </summary>
        const string DisplayChoiceKey = "River.DisplayChoice";
        const string WindowChoiceKey = "River.WindowChoice";
        int _guidePage;
        int _observerGuidePage;
        int _helpTab;
        Vector2 _guideScroll;
        Vector2 _introScroll;
        const string WindowWidthKey = "River.WindowWidth";
        const string WindowHeightKey = "River.WindowHeight";
        Vector2 _policiesScroll;
        int _draftLaw;
        bool _concession;
        string _charterReview;
        Vector2 _reformScroll;
        Vector2 _socialScroll;
        bool _showConflict;
        int _conflictWar;
        int _conflictTab;
        int _peaceGold;
        Vector2 _conflictScroll;
        string _confirmTruceBreak;
        string _peaceCounterparty;
        bool _peacePay;
        bool _peaceCharter;
        string _peaceConfirmation;
        bool _showDelegation;
        // 委托四项，下标即 PlayerDelegation.enabled 的位：1 补粮、2 征兵、4 科研、8 建设。
        static readonly string[] DelegateNames = { "补粮", "征兵", "科研", "建设" };
        static readonly string[] DelegateRules =
        {
            "经商路为缺粮省份进口粮食，每月补给最缺的一省",
            "兵力低于目标时，每月在本国驻地征步兵 5k",
            "自动选择可负担的科研；可在科技树设定研究路线",
            "按预算与维护选择建设工程",
        };
        bool _showDevelopment;
        DevelopmentPage _developmentPage;
        static readonly string[] DevelopmentTabs = { "建设", "商路", "民生", "阶级", "财政", "政策", "事件", "改革", "国情", "辖区", "王室", "人物" };
        Vector2 _tradeScroll;
        Vector2 _receiptScroll;
        bool _showTransport;
        Vector2 _transportScroll;
        bool _showTradeLedger;
        bool _localReceipts;
        bool _shortReceipts;
        Vector2 _civilianScroll;
        Vector2 _buildingScroll;
        Vector2 _buildingLedgerScroll;
        int _buildingFilter;
        // 0 为全部，其余依 ProvinceDevelopment.Branch 顺序（筛选 t 显示类别 t − 1）。
        static readonly string[] BuildingTabs = { "全部", "经济", "科研", "人力", "控制", "防务", "后勤" };
        Vector2 _courtScroll;
        RegionalTrade.Good _marketGood;
        bool _tiesOpen;
        int _tiesPage;
        string _tiesRoot;
        string _tiesFocus;
        List<DiplomaticTie> _ties;
        float _tiesRefresh;
        // 按 DiplomaticTie.Priority 取色：交战、宗藩、同盟/保障、联姻/互不侵犯、停战、通商条约、一般往来。
        static readonly Color[] TieColors = { UiTheme.Vermilion, UiTheme.Brass, UiTheme.Jade, UiTheme.TitleGold, UiTheme.Terracotta, UiTheme.Azure, UiTheme.Stone };
        Vector2 _districtScroll;
        int _districtSort;
        bool _districtOnly;
        bool _districtTrouble;
        bool _districtIndex;
        Vector2 _districtIndexScroll;
        int _districtWork;
        int _chosenYear;
        string _yearEdit;
        bool _yearSliding;
        bool _showPowers;
        int _powerArea;
        int _powerMode;
        // 榜单范围：全部独立国家 / 前八列强 / 本国可派驻使团的国家。
        static readonly string[] PowerModes = { "全部", "列强", "可派驻" };
        Vector2 _powerScroll;
        // 地区筛选：SphereTags[i] 与 GreatPowers.Region（首都所在大洲）比较，"" 为全球。
        static readonly string[] SphereLabels = { "全球", "欧洲", "亚洲", "非洲", "北美", "南美", "大洋洲" };
        static readonly string[] SphereTags = { "", "europe", "asia", "africa", "north_america", "south_america", "oceania" };
        const float MapArmyDragThreshold = 7f;
        const float ArmyMarkerWidth = 100f;
        const float ArmyMarkerHeight = 28f;
        const float ArmyMarkerIconWidth = 21f;
        bool _mapArmyDragging;
        Vector2 _mapArmyAnchor;
        Vector2 _mapArmyCursor;
        Texture2D _mapInfantry;
        TroopKind _recruitKind;
        ArmyRoutePreview _armyRoutePreview;
        Texture2D _marchStroke;
        int _previewDestination;
        float _previewRefresh;
        int _confirmYield;
        const float ArmyDetailZoom = 140f;
        const int ArmyMiniatureLimit = 24;
        Transform _armyMiniatureRoot;
        Material _armyMiniatureMaterial;
        MaterialPropertyBlock _armyTeamPaint;
        WorldReliefView _armyMiniatureRelief;
        bool _showPlaceSearch;
        bool _placeFocus;
        string _placeDate;
        Vector2 _placeScroll;
        List<MapPlaceSearch.Hit> _places;
        Vector2 _peopleList;
        Vector2 _personNotes;
        int _peopleFilter;
        string _personId;
        float _notesHeight;
        GUIStyle _personStamp;
        GUIStyle _personText;
        // 0 全部；1 只列寻访所得；2 只列主动来投。
        static readonly string[] PeopleFilters = { "全部人物", "寻访", "来投" };
        CampaignReplay _replayView;
        Texture2D _pastMap;
        int[] _pastOwners;
        int[] _pastPixels;
        int _frameNumber;
        float _replayAt;
        bool _replayPlaying;
        /// <summary>
        /// The replay map grid is 1408 × 512 = 720,896 cells.
        /// </summary>
        const int PastWidth = 1408;
        const int PastHeight = 512;
        bool _showSandboxEvent;
        SandboxEvent _visibleEvent;
        Vector2 _eventScroll;
        StrategyLayer _strategyLayer;
        bool _strategyPickerOpen;
        static readonly string[] StrategyNames = { "政治", "经济", "税收", "补给", "占领", "叛乱", "控制", "工事", "文化", "商路" };
        string _declareTarget;
        bool _declarationBreaksTruce;
        WarGoal _declarationGoal;
        int _declarationProvince;
        int[] _declarationCandidates;
        Vector2 _declarationScroll;
        bool _showTechnology;
        Vector2 _techScroll;
        Vector2 _techDetailsScroll;
        float _techContentHeight;
        TechId? _measuredTech;
        const float TechColumn = 184f;
        const float TechLaneWidth = 116f;
        static readonly TechnologyTree.Branch[] TechBranches =
        {
            TechnologyTree.Branch.Economy, TechnologyTree.Branch.Logistics, TechnologyTree.Branch.Military,
            TechnologyTree.Branch.Civilian, TechnologyTree.Branch.Politics
        };
        TechId? _techSelected;
        bool _techFocus;
        bool _techCatalog;
        Vector2 _catalogScroll;
        static readonly TechnologyTree.Subject[] TechSubjects =
        {
            TechnologyTree.Subject.Farming, TechnologyTree.Subject.Industry, TechnologyTree.Subject.Commerce,
            TechnologyTree.Subject.Governance, TechnologyTree.Subject.Learning, TechnologyTree.Subject.RoadsAndSupply,
            TechnologyTree.Subject.Maritime, TechnologyTree.Subject.Organization, TechnologyTree.Subject.Mounted,
            TechnologyTree.Subject.Ranged, TechnologyTree.Subject.Fortifications, TechnologyTree.Subject.Representation,
            TechnologyTree.Subject.Administration
        };
        bool _showTroopDetails;
        bool _troopArtExpanded;
        bool _showReserves;
        TroopKind _detailTroop;
        TroopArt _troopArt;
        Vector2 _troopDetailsScroll;
        Vector2 _troopListScroll;
        GUIStyle _paperTitle, _paperBody, _paperHeading;
        Vector2 _reserveScroll;

        /// <summary>
        /// Win32 imports; P/Invoke binds on the first call, so on a platform without these DLLs the
        /// failure only appears as an exception at that call, which Awake catches for the DPI
        /// calls.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();
        /// <summary>
        /// Takes the PROCESS_DPI_AWARENESS value (2 per-monitor, 1 system-aware) and returns 0 on
        /// success.
        /// </summary>
        [DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(int value);
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        static extern bool IsZoomed(IntPtr window);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr window, int command);
        const int SW_RESTORE = 9;

        /// <summary>
        /// Returns the foreground window of this process if there is one, otherwise a top-level
        /// window titled "RiverOfHistory", otherwise one titled with Application.productName;
        /// IntPtr.Zero means none was found.
        /// </summary>
        static IntPtr FindGameWindow()
        {
            IntPtr hwnd = GetActiveWindow();
            if (hwnd != IntPtr.Zero) return hwnd;
            hwnd = FindWindow(null, "RiverOfHistory");
            if (hwnd != IntPtr.Zero) return hwnd;
            return FindWindow(null, Application.productName);
        }

        /// <summary>
        /// Rate table picked per read: historical rates when the state is missing (before
        /// BuildScene or after a failed map load) or in historical mode, sandbox rates otherwise.
        /// </summary>
        float[] _monthsPerSec => (_state == null || _state.HistoricalMode) ? HistoricalRates : SandboxRates;

        void Awake()
        {
            // The restore-button component is added and given this manager before Instance is set
            // and before any switch is parsed.
            gameObject.AddComponent<FullscreenRestoreButton>().Manager = this;
            Instance = this;
            Debug.Log("[AWK] 进入 Awake");
            // Raw append to a fixed trace file; a failure is only logged and Awake carries on.
            try { File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "AWK 进入 Awake（原始写文件通道）\n"); }
            catch (Exception e2) { Debug.Log("[AWK] 原始写文件失败：" + e2.GetType().Name + " " + e2.Message); }
            Debug.Log("[BOOT] cmdline = " + System.Environment.CommandLine);
            _autoTest = 0;
            var args = System.Environment.GetCommandLineArgs();
            // Array.Exists matches whole arguments exactly, so "-autotest=1" would not count.
            _frameTraceEnabled = Array.Exists(args, arg => arg == "-riverFrameTrace"
                || arg == "-autotest" || arg == "-uiseq" || arg == "-uiaudit"
                || arg == "-verifytag" || arg == "-provtest");
            // -autotest sets _autoTest straight to 1 and stops at the first match; this loop runs
            // before the main switch loop, so a later -slowstart always replaces its 0.5 s delay.
            for (int i = 0; i < args.Length; i++) { if (args[i] == "-autotest") { _autoTest = 1; _autoStartAt = Time.time + 0.5f; break; } }
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-uical") _uiCal = true;
                if (args[i] == "-uiaudit") _uiAudit = true;
                if (args[i] == "-uiseq") { _uiSeq = true; _uiSeqStep = 0; _uiSeqAt = Time.time + 4f; }
                if (args[i] == "-rowprobe") _rowProbe = true;
                // The year defaults to int.MaxValue when the next argument is not an integer:
                // "-endtest 1700" gives 1700, "-endtest -sandbox" gives int.MaxValue and -sandbox
                // is still read on the next pass.
                if (args[i] == "-endtest") { _endTest = true; _endTestYear = int.MaxValue; if (i + 1 < args.Length && int.TryParse(args[i + 1], out int ey)) _endTestYear = ey; }
                if (args[i] == "-endcontinue") _endContinue = true;
                if (args[i] == "-sandbox") _forceSandbox = true;
                if (args[i] == "-history") _forceHistory = true;
                if (args[i] == "-rowselftest") _rowSelfTest = true;
                // The following argument is taken as is, even if it is another switch.
                if (args[i] == "-playtag" && i + 1 < args.Length) _playTag = args[i + 1];
                if (args[i] == "-lblzoom" && i + 1 < args.Length && float.TryParse(args[i + 1], out float lz) && lz >= 6f && lz <= 400f) _lblZoom = lz;
                // Also starts the automated run, with the same 0.5 s delay as -autotest.
                if (args[i] == "-hrepanel" && i + 1 < args.Length) { _hrePanelTag = args[i + 1]; _autoTest = 1; _autoStartAt = Time.time + 0.5f; }
                // When several -seqgN switches appear, the last one wins.
                if (args[i] == "-seqg2") _uiSeqGroup = 2;
                if (args[i] == "-seqg3") _uiSeqGroup = 3;
                if (args[i] == "-seqg4") _uiSeqGroup = 4;
                if (args[i] == "-seqg5") _uiSeqGroup = 5;
                if (args[i] == "-seqg7") _uiSeqGroup = 7;
                // Order matters against -hrepanel and -verifytag: "-slowstart -verifytag 12" ends
                // at 0.5 s, "-verifytag 12 -slowstart" at 25 s.
                if (args[i] == "-slowstart") _autoStartAt = Time.time + 25f;
                if (args[i] == "-provtest") _provTest = true;
                if (args[i] == "-startera" && i + 1 < args.Length && int.TryParse(args[i + 1], out int se) && se >= 0 && se < _startYears.Length) _startEraIndex = se;
                // Only a positive province id is accepted; "-verifytag 0" is ignored and does not
                // start the automated run.
                if (args[i] == "-verifytag" && i + 1 < args.Length && int.TryParse(args[i + 1], out int vp) && vp > 0) { _verifyProvId = vp; _autoTest = 1; _autoStartAt = Time.time + 0.5f; }
            }
            Debug.Log("[BOOT] args=" + string.Join(" ", args) + "  autotest=" + _autoTest);
            // 运行/帧率策略顶置：与屏幕恢复分离，后台仍运行。
            Application.runInBackground = true;
            // With vSyncCount at 1, Unity paces frames to the display refresh and ignores
            // targetFrameRate on standalone, so the 60 applies only where vSync is off.
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 1;
            // One queued frame keeps the CPU at most one frame ahead of the GPU, which shortens
            // input lag.
            QualitySettings.maxQueuedFrames = 1;
            // Windows DPI 感知：无感知时系统把 2560×1600 渲染图位图缩到物理 DPI，
            // 在 125% 缩放下造成「窗口比屏幕小」；开 PerMonitorV2 让构建如实用 2560×1600 像素铺开。
            try { if (SetProcessDpiAwareness(2) != 0) SetProcessDpiAwareness(1); }
            catch { /* 非 Windows 或不支持，静默忽略 */ }
            // 构建 exe 默认启动进「独占全屏」+ 渲染图放大，鼠标控件会漂移到屏幕外。
            // 这里恢复为「无边框窗口全屏」—— 与编辑器同款显示模式，画面与鼠标坐标对齐**真实像素**。
            try
            {
                // These are Unity's standard player switches; if any is present, neither the saved
                // choice nor the borderless switch is applied, so the player's size stands.
                bool userChoseSize = Array.Exists(args, arg =>
                    arg == "-screen-fullscreen" || arg == "-screen-width" || arg == "-screen-height");
                // A saved display choice takes precedence; otherwise a fullscreen start is
                // switched to borderless FullScreenWindow at the monitor's current resolution.
                if (!userChoseSize && PlayerPrefs.HasKey(DisplayChoiceKey))
                    ApplyDisplayChoice(PlayerPrefs.GetInt(DisplayChoiceKey), false, true);
                else if (Screen.fullScreen && !userChoseSize)
                    Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, FullScreenMode.FullScreenWindow);
            }
            catch { /* 静默：非 Windows 或极端情况由玩家手动指定窗口大小 */ }
            _audioInitPending = true;
            // 加载阶段先销毁解压/预热时层层叠加生成的临时 GPU 对象，再构建后续视图。
            try { Resources.UnloadUnusedAssets(); File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "UNLOAD 已触发（载入阶段）\n"); }
            catch (Exception e) { try { File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "UNLOAD FAIL: " + e.Message + "\n"); } catch { } }
            // Fonts are built before the scene, so the styles made from _cjkFont and _readingFont
            // already have a font when the first UI draws.
            BuildFont();
            BuildScene();
            // 预热：惰性视图（战场/城池）在加载阶段首构，之后立刻卸载闲置资源。
            try {
                // Reading the two Instance properties is what forces the views to exist; the trace
                // records each as true or false.
                var _bv = BattleView.Instance; var _cv = CityView.Instance;
                File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "WARM ok  battle=" + (_bv != null) + " city=" + (_cv != null) + "\n");
            } catch (Exception e) { try { File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "WARM FAIL: " + e.GetType().Name + " " + e.Message + "\n"); } catch { } }
            // A second unload after warm-up releases what the view construction left unreferenced.
            try { Resources.UnloadUnusedAssets(); File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "UNLOAD 已触发（载入阶段）\n"); }
            catch (Exception e) { try { File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "UNLOAD FAIL: " + e.Message + "\n"); } catch { } }
        }

        /// <summary>
        /// Two independent fonts: _readingFont is only the OS YaHei/Noto font and may end as null;
        /// _cjkFont tries the bundled resource, then an OS list, then built-in Arial.
        /// </summary>
        void BuildFont()
        {
            // 正文阅读字体：OS 中文动态字体。
            try { _readingFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC" }, UiMetrics.BaseFontSize); }
            catch { _readingFont = null; }
            // 优先级：Assets/Resources/fonts/gamefont（预打包 TTF，可靠）→ OS 中文字体 → 内置 Arial
            try { var rf = Resources.Load<Font>("fonts/gamefont"); if (rf != null) { _cjkFont = rf; return; } } catch { }
            // Unity uses the first installed name in the list; "Arial" at the end still gives a
            // font on a machine with no CJK font, though Chinese glyphs may be missing.
            try { _cjkFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "SimSun", "Noto Sans CJK SC", "Arial" }, UiMetrics.BaseFontSize); }
            catch { _cjkFont = null; }
            // If this also throws, _cjkFont stays null.
            if (_cjkFont == null) { try { _cjkFont = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { _cjkFont = null; } }
        }

        void BuildScene()
        {
            _map = new WorldMap();
            // On a failed load the camera, renderer, state and views are never created and the
            // mode and era steps are skipped.
            if (!_map.Load()) { Debug.LogError("[历史长河] 地图加载失败：" + _map.LastError); return; }

            var camGo = new GameObject("Main Camera");
            _cam = camGo.AddComponent<Camera>();
            _cam.orthographic = true;
            // Unity's orthographicSize is half the visible height in world units.
            _cam.orthographicSize = _zoom;          // 垂直视范围（世界单位）
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // This dark blue shows wherever no map geometry covers the view.
            _cam.backgroundColor = new Color(0.05f, 0.07f, 0.12f, 1f);
            _cam.nearClipPlane = 0.3f;
            // With the camera at z = -10, these planes keep world z from -9.7 to 30 visible, which
            // includes the flat map quad at z = 0.
            _cam.farClipPlane = 40f;
            // 顶视：相机在 Z=-10 看向 +Z，世界底边 → 屏幕底，地图即不上下颠倒
            _cam.transform.position = new Vector3(0, 0, -10);
            _cam.transform.rotation = Quaternion.identity;

            _mapRenderer = new MapRenderer(_map, false);
            // The relief view decides the border mode: UseSurfaceBorders is true only when
            // WorldReliefView.TryCreate succeeds.
            _mapRenderer.UseSurfaceBorders = WorldReliefView.TryCreate(_map, _mapRenderer, transform);
            // The texture is rebuilt after the border flag is set, so it matches the chosen mode.
            _mapRenderer.UpdateTexture();
            if (!_mapRenderer.UseSurfaceBorders)
                BuildFlatMap();

            // The state needs the loaded map, and the relief view is bound only after the state
            // exists.
            _state = new GameState(_map);
            // TryCreate was given this transform, so a created relief view is found under it; when
            // it was not created, relief is null and WorldBuildingView receives null.
            var relief = GetComponentInChildren<WorldReliefView>();
            if (relief != null) relief.BindLandscape(_state, _cam, _mapRenderer);
            WorldBuildingView.Create(_state, _cam, relief);

            // 城落地图（特写/城内皆用）＋战场布阵图（拉近城地同机位）
            var cityView = CityView.Create(gameObject, _cam);
            BattleView.Create(gameObject, _cam, cityView);
            GameSettings.Apply(_state);
            _historicalMode = GameSettings.HistoricalMode;
            // The command line overrides the saved mode, and -sandbox beats -history when both are
            // given.
            if (_forceSandbox) _historicalMode = false;
            else if (_forceHistory) _historicalMode = true;
            _state.HistoricalMode = _historicalMode;
            // The opening year is applied after HistoricalMode is set on the state.
            _state.StartAtYear(OpeningYear);
            _saveSlot = GameSettings.SaveSlot;
            _showNationNames = GameSettings.ShowNationNames;
            ApplyMode();
            // The playable list is built last, from the nations as they stand once the era and
            // mode are in place.
            RebuildPlayable();
        }

        /// <summary>
        /// Fallback when no relief view exists: a single unlit quad showing the renderer's texture.
        /// </summary>
        void BuildFlatMap()
        {
            // 后备扁平贴图：无地形视图时用一块 Quad 显示地图贴图
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var oldCol = quad.GetComponent<Collider>();
            if (oldCol != null) Destroy(oldCol);
            quad.name = "WorldMap";
            // Scaled to the world's width and height and centred on the origin, so world
            // coordinates line up with map pixels without flipping.
            quad.transform.localScale = new Vector3(_map.WorldWidth, _map.WorldHeight, 1f); // y 不翻转
            quad.transform.position = Vector3.zero;

            var mr = quad.GetComponent<MeshRenderer>();
            // The shader chain runs from unlit to lit; the first shader found gets a new material
            // carrying the map texture.
            var shader = Shader.Find("Unlit/Texture");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader != null)
            {
                var mat = new Material(shader);
                mat.mainTexture = _mapRenderer.Texture;
                mr.material = mat;
            }
            else
            {
                // 所有 shader 皆为 null → 不换材质，只把贴图挂到 Quad 默认材质上。
                try { mr.sharedMaterial.mainTexture = _mapRenderer.Texture; } catch { }
                try { System.IO.File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "SHADER-ALL-NULL 地图未换材质（保留默认）\n"); } catch { }
            }
            Destroy(quad.GetComponent<Collider>());
        }

        /// <summary>
        /// Rebuilds _playable from scratch on every call, so repeated calls never leave duplicates.
        /// </summary>
        void RebuildPlayable()
        {
            _playable.Clear();
            foreach (var kv in _map.Nations)
            {
                var n = kv.Value;
                // A nation is skipped if either its own id or its formed tag is a system identity.
                if (WorldMap.IsSystemIdentity(n.Id) || WorldMap.IsSystemIdentity(n.FormedTag)) continue;
                // Only living nations with at least one province qualify; a nation reduced to zero
                // provinces drops out at the next rebuild.
                if (n.IsAlive && n.OwnedProvinceIds.Count > 0) _playable.Add(n);
            }
            if (_sortByName)
                _playable.Sort((a, b) => string.Compare(a.NameZh, b.NameZh, StringComparison.Ordinal));
            else
                _playable.Sort((a, b) => b.OwnedProvinceIds.Count.CompareTo(a.OwnedProvinceIds.Count));
        }

        void LateUpdate()
        {
            // Miniatures refresh every frame, after all Update calls.
            RefreshMapMiniatures();

            // 帧级定位：看最后一帧卡在 Update 还是 LateUpdate/OnGUI（帧数日志）。
            if (_frameTraceEnabled && Time.frameCount < 1400)
                try { File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "LT f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F3") + " dt=" + Time.deltaTime.ToString("F3") + " inGame=" + _inGame + "\n"); }
                catch { }
            if (_frameTraceEnabled && Time.frameCount < 1400)
                try { File.AppendAllText(@"C:\Users\player\Desktop\deepseek\river of history\_trace.txt", "LT-END f=" + Time.frameCount + " rt=" + Time.realtimeSinceStartup.ToString("F3") + "\n"); }
                catch { }
        }
    }
}
