/*
 * Holds the whole technology catalogue as a static node table and, once at type load, derives from
 * it each node's full prerequisite set, a prerequisite-first research order, and the first node of
 * every era and branch. Per-nation state lives on Nation (TechMask, ResearchProject,
 * ResearchMonths, ResearchRemainder), and every method here reads or writes it. Start pays for and
 * opens a project, Tick or AdvanceProgress accumulate progress and unlock the node, and Restore
 * rebuilds state from saved values. Initialize, StartInEra or StartObserverEra seed a new game,
 * and Plan and Next walk the derived orders to find the next startable step toward a goal.
 * ChooseForNation scores every goal through Plan for a computer player, and the level queries
 * reduce a mask to the highest era whose entry nodes it touches.
 */
using System;

namespace RiverOfHistory {
    /// <summary>Historical technology prerequisites with links composed from data.</summary>
    public static class TechnologyTree {
        /// <summary>
        /// Thematic grouping of a technology. SubjectOf maps each TechId to one value, and BranchOf
        /// folds the thirteen values into five branches. SubjectNames must list display names in
        /// this exact declaration order.
        /// </summary>
        public enum Subject { Farming, Industry, Commerce, Governance, Learning, RoadsAndSupply, Maritime, Organization, Mounted, Ranged, Fortifications,
            Representation, Administration }
        /// <summary>
        /// Five branches. The static constructor requires every era to have one entry node in each,
        /// and Entries and EraStarts are sized with this count of five.
        /// </summary>
        public enum Branch { Economy, Logistics, Military, Civilian, Politics }
        /// <summary>
        /// Outcomes Status can report, checked in the order Complete, Active, Tradition,
        /// Prerequisite, Funds, then Ready or Busy. Only Ready lets Start spend money and open a
        /// project.
        /// </summary>
        public enum ResearchStatus { Complete, Active, Ready, Prerequisite, Funds, Tradition, Busy }
        /// <summary>
        /// Immutable description of one technology. Cost is paid in full when research starts, and
        /// Months is the base duration in whole months at 100 hundredths of progress per month.
        /// </summary>
        public sealed class Node {
            /// <summary>
            /// Name and Effect are display text; EffectFor may show a shorter effect for some
            /// nations instead of Effect.
            /// </summary>
            public readonly TechId Id; public readonly Era Era; public readonly string Name, Effect;
            /// <summary>
            /// Requires holds direct prerequisites only; the static constructor computes the
            /// transitive closure into Paths. An empty array makes the node startable by any nation
            /// that passes AvailableTo and has the funds.
            /// </summary>
            public readonly int Cost, Months; public readonly TechId[] Requires;
            public Node(TechId id, Era era, string name, string effect, int cost, int months,
                        params TechId[] requires) {
                // With no prerequisite arguments, params yields an empty array, so Requires is
                // never null for nodes built this way.
                Id = id; Era = era; Name = name; Effect = effect; Cost = cost; Months = months; Requires = requires;
            }
        }
        /// <summary>
        /// Every node must sit at the array index equal to its TechId value, because Get, Active
        /// and the saved ResearchProject number all index this array directly. Prerequisites may
        /// name nodes placed later in the array, since the static constructor resolves them
        /// recursively rather than in array order. BronzeWorking costs nothing, takes no months and
        /// is always the first milestone Initialize grants.
        /// </summary>
        public static readonly Node[] Nodes = {
            new Node(TechId.BronzeWorking, Era.Bronze, "青铜冶炼", "解锁集市", 0, 0),
            new Node(TechId.Formations, Era.Bronze, "有组织步兵", "战场近战步兵伤害 +5%", 16, 6),
            new Node(TechId.IronTools, Era.IronAge, "铁制工具", "解锁工坊、学堂、城墙和灌溉渠", 20, 8, TechId.BronzeWorking),
            new Node(TechId.Riding, Era.IronAge, "马术训练", "战场骑兵移动速度 +5%", 20, 8, TechId.Formations),
            new Node(TechId.Roads, Era.Classical, "道路网络", "进入古典时代，税收 +5%，解锁道路和跨河桥梁", 28, 10,
                     TechId.IronTools),
            new Node(TechId.ProfessionalArmy, Era.Classical, "职业军制", "解锁军械库，罗马另解锁军团步兵", 30, 12,
                     TechId.Riding),
            new Node(TechId.Logistics, Era.Medieval, "军需组织", "进入中世纪，人力上限 +5%", 34, 12, TechId.Roads),
            new Node(TechId.CavalryDoctrine, Era.Medieval, "骑兵战术", "兵营每级人力上限+1，唐另解锁唐军骑兵", 38, 12,
                     TechId.CommunityMilitia, TechId.Riding),
            new Node(TechId.MountedArchery, Era.Medieval, "骑射训练", "蒙古帝国与元解锁骑射手", 44, 15, TechId.CavalryDoctrine),
            new Node(TechId.CrossbowDrill, Era.Medieval, "弩兵操练", "宋解锁宋军弩手", 36, 12,
                     TechId.CommunityMilitia, TechId.Formations),
            new Node(TechId.LongbowDrill, Era.Medieval, "长弓训练", "英格兰解锁长弓兵", 36, 12,
                     TechId.CommunityMilitia, TechId.Formations),
            new Node(TechId.Printing, Era.EarlyModern, "印刷与知识传播", "进入近代早期，税收 +7%", 50, 16, TechId.Logistics),
            new Node(TechId.Supply, Era.EarlyModern, "标准化补给", "陆军军费 −10%", 56, 18, TechId.Logistics),
            new Node(TechId.Industry, Era.Modern, "工业化生产", "进入工业时代，税收 +10%", 80, 24, TechId.Printing),
            new Node(TechId.MilitaryAcademy, Era.Modern, "军事学院", "战场全军伤害 +8%，解锁堡垒四级", 86, 24,
                     TechId.FieldHospitals, TechId.ProfessionalArmy),
            new Node(TechId.SiegeEngineering, Era.EarlyModern, "攻防工程", "解锁三级陆战工事、工程营和军械库", 52, 16,
                     TechId.RotationDrill, TechId.ProfessionalArmy),
            new Node(TechId.CivilEngineering, Era.EarlyModern, "水利工程", "解锁三级灌溉渠和货运运河", 42, 14,
                     TechId.Roads, TechId.Banking),
            new Node(TechId.NavalAdministration, Era.EarlyModern, "海军工程", "解锁三级船坞和海防工事，舰队上限增至 12 艘", 49, 16, TechId.Supply),
            new Node(TechId.SupplyReform, Era.EarlyModern, "补给整编", "陆军军费额外 ×95%", 62, 16, TechId.Supply, TechId.Roads),
            new Node(TechId.CavalrySignals, Era.EarlyModern, "骑兵号令", "骑兵有效冲锋伤害 +8%", 47, 14,
                     TechId.Riding, TechId.Logistics, TechId.RotationDrill),
            new Node(TechId.CrossbowMechanism, Era.EarlyModern, "弩机改良", "宋军弩手装填间隔 −10%", 45, 14,
                     TechId.CrossbowDrill, TechId.IronTools, TechId.RotationDrill),
            new Node(TechId.SiegeSurvey, Era.Modern, "攻城测绘", "启用的工程营削弱工事额外 +3 点", 68, 18,
                     TechId.SiegeEngineering, TechId.Industry),
            new Node(TechId.GrainStorage, Era.Bronze, "粮食储备", "全国人力恢复 +10%，各省储粮容量 +1", 14, 6),
            new Node(TechId.LandSurvey, Era.IronAge, "户籍地籍", "全国省份税收 +4%", 24, 8, TechId.ClayRecords),
            new Node(TechId.CropRotation, Era.Medieval, "农作改良", "农田、草地和平原税基增加基础生产的 8%，月产粮基数 +0.12", 36, 12,
                     TechId.GrainStorage, TechId.Roads, TechId.GuildAccounts),
            new Node(TechId.ReliefAdministration, Era.Classical, "赈济制度", "叛乱月增量 −1，控制恢复 +1/月；赈济费用 −20%，持续缓解延长至6月", 30, 10,
                     TechId.GrainStorage, TechId.LandSurvey),
            new Node(TechId.MarketStandards, Era.Classical, "商贸规范", "运作中的经济建筑税基贡献 +12%", 32, 10,
                     TechId.Coinage, TechId.LandSurvey),
            new Node(TechId.PublicHealth, Era.EarlyModern, "公共卫生", "全国人力恢复额外 +15%，上限 +5%；各省公共服务 +4，改善困苦恢复与人口增长",
                     58, 18, TechId.ReliefAdministration, TechId.CivilEngineering),
            new Node(TechId.Banking, Era.EarlyModern, "金融制度", "运作中的建筑维护费 −10%", 54, 16,
                     TechId.GuildAccounts),
            new Node(TechId.PublicEducation, Era.Modern, "公共教育", "全国研究速度 +10 个百分点", 76, 22,
                     TechId.PublicHealth),
            new Node(TechId.Navigation, Era.Medieval, "海图与罗盘", "舰队航速 +20%，开启远洋定居研究", 36, 12,
                     TechId.Logistics, TechId.MarketStandards),
            new Node(TechId.OverseasSettlement, Era.EarlyModern, "远洋补给", "舰队航程上限 140 → 1100 海格，可派舰到未归属海岸建立定居点",
                     52, 16, TechId.Navigation, TechId.Supply),
            new Node(TechId.Qanat, Era.IronAge, "坎儿井灌溉", "干旱地、沙漠和沿海沙漠的月产粮基数 +0.22", 26, 9,
                     TechId.IronTools, TechId.GrainStorage),
            new Node(TechId.WaterMill, Era.Classical, "水力磨坊", "粮食产区的月口粮消耗 −10%", 32, 11,
                     TechId.GrainStorage, TechId.MarketStandards),
            new Node(TechId.WaterTurbine, Era.Modern, "水轮机传动", "每级运作中的工坊额外贡献 0.24 税基", 72, 20,
                     TechId.WaterMill, TechId.Industry),
            new Node(TechId.GranaryVents, Era.Medieval, "仓窖通风", "每级运作中的军粮仓额外增加 1 单位储粮容量", 32, 10,
                     TechId.GrainStorage, TechId.Logistics),
            new Node(TechId.GuildAccounts, Era.Medieval, "行会账簿", "每级运作中的集市额外贡献 0.15 税基", 38, 12,
                     TechId.MarketStandards),
            new Node(TechId.CoastalFreight, Era.EarlyModern, "沿海转运", "本国采购经海路交付时，运费降低 25%", 46, 15,
                     TechId.Navigation, TechId.GuildAccounts, TechId.Supply),
            new Node(TechId.LendingLibraries, Era.EarlyModern, "馆藏传阅", "每级运作中的书院额外提供 4 点科研投入", 48, 14,
                     TechId.Printing, TechId.ReliefAdministration),
            new Node(TechId.ReserveRolls, Era.EarlyModern, "预备役名册", "每级兵营额外提供 1 点月人力恢复基数，动员上限提高至人力上限的四分之一（按 5k 取整）", 52, 16,
                     TechId.RotationDrill, TechId.LandSurvey, TechId.Logistics),
            new Node(TechId.CouncilCharters, Era.Classical, "地方议事章程", "设立地方议事会的费用从 16 金降至 12 金，解锁统一商税提案",
                     26, 9, TechId.DistrictRolls),
            new Node(TechId.PublicHearings, Era.Medieval, "定期听议", "本省阶级议事的间隔由 12 个月缩短至 8 个月，解锁地方公仓提案",
                     34, 11, TechId.CouncilCharters, TechId.ReliefAdministration),
            new Node(TechId.CabinetRules, Era.EarlyModern, "内阁议程", "新施行的专项国策最低期限由 12 个月缩短至 9 个月", 50, 16,
                     TechId.PublicHearings),
            new Node(TechId.CivilService, Era.Modern, "文官考核", "已有地方议事会的省份每月额外恢复 1 点控制力", 64, 18,
                     TechId.CabinetRules),
            new Node(TechId.PortWarehouses, Era.EarlyModern, "港口仓储", "运作中的商港每级增加 0.12 税基", 48, 14,
                     TechId.CoastalFreight, TechId.Printing),
            new Node(TechId.LocalSchools, Era.Medieval, "地方兴学", "运作中的学堂每级增加 3 点科研投入", 36, 12,
                     TechId.ReliefAdministration),
            new Node(TechId.RelayFreight, Era.Medieval, "驿站转运", "本国采购的陆路运费降低 20%", 38, 12,
                     TechId.Logistics, TechId.MarketStandards),
            new Node(TechId.RotationDrill, Era.EarlyModern, "常备军轮训", "运作中的训练场每级增加 1 点月人力恢复基数", 46, 15,
                     TechId.CommunityMilitia, TechId.ProfessionalArmy),
            new Node(TechId.LocalAudit, Era.EarlyModern, "地方稽核", "运作中的行政署每级额外恢复 1 点地方控制力", 44, 14,
                     TechId.CabinetRules, TechId.GuildAccounts),
            new Node(TechId.SeedSelection, Era.Bronze, "选种留种", "可灌溉省份产粮基数+0.06", 12, 5, TechId.BronzeWorking),
            new Node(TechId.Pottery, Era.Bronze, "陶器储运", "各省储粮容量+0.5", 14, 6, TechId.GrainStorage),
            new Node(TechId.ClayRecords, Era.Bronze, "书契记录", "研究速度+2个百分点", 16, 7),
            new Node(TechId.GranaryLists, Era.Bronze, "仓粮造册", "各省控制恢复每月+1", 18, 5,
                     TechId.ClayRecords, TechId.GrainStorage),
            new Node(TechId.BronzeMoulds, Era.Bronze, "范铸工艺", "工坊每级税基+0.08", 20, 6, TechId.BronzeWorking),
            new Node(TechId.HouseholdLevy, Era.Bronze, "编户征集", "人力上限+3%", 22, 7,
                     TechId.Formations, TechId.ClayRecords),
            new Node(TechId.IronPlough, Era.IronAge, "铁犁耕作", "可灌溉省份产粮基数+0.08", 19, 7,
                     TechId.IronTools, TechId.SeedSelection),
            new Node(TechId.SaltPreservation, Era.IronAge, "盐渍保藏", "各省储粮容量+0.5", 21, 8, TechId.Pottery),
            new Node(TechId.TownSchools, Era.IronAge, "城邑学舍", "学堂每级科研投入+2", 23, 9,
                     TechId.LandSurvey, TechId.ClayRecords),
            new Node(TechId.Coinage, Era.IronAge, "铸币流通", "集市每级税基+0.10", 25, 7,
                     TechId.IronTools, TechId.BronzeMoulds),
            new Node(TechId.DistrictRolls, Era.IronAge, "乡里簿册", "叛乱月增量−0.2", 27, 8,
                     TechId.ClaySeals, TechId.GranaryLists),
            new Node(TechId.Remounts, Era.IronAge, "驿马繁育", "陆军军费降低2%", 29, 9,
                     TechId.Riding, TechId.HouseholdLevy),
            new Node(TechId.Aqueducts, Era.Classical, "城市引水", "各省公共服务+1", 26, 9,
                     TechId.Roads, TechId.IronPlough),
            new Node(TechId.CaravanRoads, Era.Classical, "商旅驿道", "陆运采购运费降低10%", 28, 10,
                     TechId.Roads, TechId.SaltPreservation),
            new Node(TechId.ScholarlyExchange, Era.Classical, "游学讲授", "研究速度+3个百分点", 30, 11,
                     TechId.ReliefAdministration, TechId.TownSchools),
            new Node(TechId.StampedWeights, Era.Classical, "官定度量", "集市每级税基+0.10", 32, 9,
                     TechId.MarketStandards, TechId.Coinage),
            new Node(TechId.LegalCodes, Era.Classical, "成文法典", "行政署每级控制恢复+1", 34, 10,
                     TechId.CouncilCharters, TechId.DistrictRolls),
            new Node(TechId.VeteranSettlements, Era.Classical, "屯垦安置", "兵营每级人力上限+2", 36, 11,
                     TechId.ProfessionalArmy, TechId.HouseholdLevy),
            new Node(TechId.Terracing, Era.Medieval, "梯田耕作", "丘陵与山地产粮基数+0.12", 36, 11,
                     TechId.GuildAccounts, TechId.IronPlough),
            new Node(TechId.Convoys, Era.Medieval, "商船结队", "海运采购运费降低10%", 38, 12,
                     TechId.Navigation, TechId.CaravanRoads),
            new Node(TechId.Scriptoria, Era.Medieval, "抄写工坊", "书院每级科研投入+3", 40, 13,
                     TechId.LocalSchools, TechId.ScholarlyExchange),
            new Node(TechId.FairCharters, Era.Medieval, "市集特许", "商队驿馆每级税基+0.12", 42, 11,
                     TechId.GuildAccounts, TechId.StampedWeights),
            new Node(TechId.CircuitJudges, Era.Medieval, "巡回审理", "叛乱月增量−0.3", 44, 12,
                     TechId.PublicHearings, TechId.LegalCodes),
            new Node(TechId.FrontierDepots, Era.Medieval, "边仓储备", "军粮仓每级补给强度+2", 46, 13,
                     TechId.Logistics, TechId.VeteranSettlements),
            new Node(TechId.SeedDrills, Era.EarlyModern, "条播农具", "可灌溉省份产粮基数+0.08", 46, 14,
                     TechId.Banking, TechId.Terracing),
            new Node(TechId.CustomsHouses, Era.EarlyModern, "海关稽征", "商港每级税基+0.14", 48, 15,
                     TechId.Supply, TechId.Convoys),
            new Node(TechId.Gazettes, Era.EarlyModern, "官报刊行", "印刷所每级科研投入+4", 50, 16,
                     TechId.Printing, TechId.Scriptoria),
            new Node(TechId.DoubleEntry, Era.EarlyModern, "复式记账", "建筑维护费降低4%", 52, 14,
                     TechId.Banking, TechId.FairCharters),
            new Node(TechId.CadastralSurvey, Era.EarlyModern, "地籍测绘", "行政署每级控制恢复+1", 54, 15,
                     TechId.CabinetRules, TechId.CircuitJudges),
            new Node(TechId.MusterInspections, Era.EarlyModern, "军籍点验", "陆军军费降低3%", 56, 16,
                     TechId.Printing, TechId.FrontierDepots),
            new Node(TechId.ColdStorage, Era.Modern, "低温仓储", "各省储粮容量+1", 64, 18,
                     TechId.PublicEducation, TechId.SeedDrills),
            new Node(TechId.RailFreight, Era.Modern, "铁路货运", "陆运采购运费降低20%", 66, 19,
                     TechId.RelayFreight, TechId.DoubleEntry, TechId.Supply),
            new Node(TechId.Laboratories, Era.Modern, "实验研究", "研究速度+5个百分点", 68, 20,
                     TechId.PublicEducation, TechId.Gazettes),
            new Node(TechId.MachineTools, Era.Modern, "机床制造", "工坊每级税基+0.20", 70, 18,
                     TechId.Industry, TechId.WaterTurbine, TechId.DoubleEntry),
            new Node(TechId.Census, Era.Modern, "人口普查", "人力上限+4%", 72, 19,
                     TechId.CivilService, TechId.CadastralSurvey),
            new Node(TechId.FieldHospitals, Era.Modern, "战地救护", "人力月恢复系数+8个百分点", 74, 20,
                     TechId.PublicHealth, TechId.MusterInspections),

            new Node(TechId.FloodCalendar, Era.Bronze, "候时农历", "粮食产区产粮基数+0.10", 15, 6,
                     TechId.ClayRecords, TechId.SeedSelection),
            new Node(TechId.BrickKilns, Era.Bronze, "窑烧砖瓦", "建筑维护费降低2%", 17, 6,
                     TechId.Pottery, TechId.BronzeMoulds),
            new Node(TechId.VillageWells, Era.Bronze, "聚落水井", "设有灌溉渠的省份公共服务+1", 18, 6,
                     TechId.Pottery, TechId.SeedSelection),
            new Node(TechId.SurveyCord, Era.IronAge, "绳尺测田", "灌溉渠每级产粮基数+0.04", 22, 8,
                     TechId.LandSurvey, TechId.FloodCalendar),
            new Node(TechId.Abacus, Era.IronAge, "筹算记数", "研究速度+2个百分点", 24, 8, TechId.TownSchools),
            new Node(TechId.PackStations, Era.IronAge, "驮运接力", "国内粮食调拨通达率+4个百分点，上限100%", 24, 8,
                     TechId.SaltPreservation),
            new Node(TechId.ArchiveRooms, Era.Classical, "典籍校勘", "书院每级科研投入+2", 28, 10,
                     TechId.ScholarlyExchange, TechId.Abacus),
            new Node(TechId.PublicBaths, Era.Classical, "公共浴场", "有行政署的省份公共服务+1", 31, 10,
                     TechId.Aqueducts, TechId.VillageWells),
            new Node(TechId.BridgeMasonry, Era.Classical, "石拱桥梁", "桥驿每级税基+0.12", 32, 10,
                     TechId.Roads, TechId.BrickKilns),
            new Node(TechId.StarTables, Era.Medieval, "星表编算", "研究速度+2个百分点", 38, 12,
                     TechId.LocalSchools, TechId.ArchiveRooms),
            new Node(TechId.CharityGrain, Era.Medieval, "义仓赈济", "赈济费用降低10%", 39, 12,
                     TechId.GranaryVents, TechId.ReliefAdministration),
            new Node(TechId.PaperMills, Era.Medieval, "水力造纸", "学堂每级科研投入+2", 42, 13,
                     TechId.Scriptoria, TechId.WaterMill),
            new Node(TechId.OpticalGlass, Era.EarlyModern, "光学磨制", "工坊每级税基+0.12", 53, 16,
                     TechId.Printing, TechId.StarTables),
            new Node(TechId.ScientificPress, Era.EarlyModern, "学术期刊", "研究速度+3个百分点", 55, 17,
                     TechId.Gazettes, TechId.PaperMills),
            new Node(TechId.CanalLocks, Era.EarlyModern, "通航船闸", "商港每级税基+0.12", 52, 16,
                     TechId.CivilEngineering, TechId.BridgeMasonry),
            new Node(TechId.AnalyticalEngine, Era.Modern, "机械计算", "研究速度+4个百分点", 72, 20,
                     TechId.MachineTools, TechId.ScientificPress),
            new Node(TechId.SanitaryStatistics, Era.Modern, "卫生统计", "设有学堂的省份公共服务+2", 76, 21,
                     TechId.Census, TechId.PublicHealth),
            new Node(TechId.ElectricTelegraph, Era.Modern, "电报调度", "国内粮食调拨通达率+6个百分点，上限100%", 78, 21,
                     TechId.RailFreight, TechId.Laboratories),
            new Node(TechId.ClaySeals, Era.Bronze, "泥封凭信", "每次寻访人才少花2金币", 16, 6),
            new Node(TechId.SiltFields, Era.Bronze, "淤灌农田", "可灌溉省份产粮基数+0.05", 19, 7,
                     TechId.FloodCalendar, TechId.VillageWells),
            new Node(TechId.ReedBoats, Era.Bronze, "芦舟摆渡", "沿海省份储粮容量+0.5", 18, 7, TechId.Pottery),
            new Node(TechId.TabletLibrary, Era.IronAge, "泥版文库", "每月人才主动来投概率+1个百分点", 24, 8,
                     TechId.LandSurvey, TechId.ClaySeals),
            new Node(TechId.Cisterns, Era.IronAge, "蓄水池", "旱地、沙漠与沿海沙漠产粮基数+0.08", 24, 8,
                     TechId.Qanat, TechId.SiltFields),
            new Node(TechId.CaravanBells, Era.IronAge, "商队路标", "陆运采购运费降低5%", 29, 9,
                     TechId.PackStations, TechId.Coinage),
            new Node(TechId.SurveyGeometry, Era.Classical, "几何测绘", "桥驿每级税基+0.08", 32, 10,
                     TechId.BridgeMasonry, TechId.Abacus),
            new Node(TechId.LibraryPatrons, Era.Classical, "学者资助", "寻访人才间隔缩短1个月", 33, 11,
                     TechId.ArchiveRooms, TechId.TabletLibrary),
            new Node(TechId.Pilots, Era.Classical, "港湾引航", "海运采购运费降低6%", 31, 10,
                     TechId.Roads, TechId.ReedBoats),
            new Node(TechId.Observatories, Era.Medieval, "天文台", "书院每级科研投入+2", 43, 13,
                     TechId.StarTables, TechId.SurveyGeometry),
            new Node(TechId.MerchantLetters, Era.Medieval, "商旅荐书", "每月人才主动来投概率+1个百分点", 41, 12,
                     TechId.FairCharters, TechId.LibraryPatrons),
            new Node(TechId.CaravanWells, Era.Medieval, "驿道水井", "设有商队驿馆的省份公共服务+1", 39, 12,
                     TechId.RelayFreight, TechId.Cisterns),
            new Node(TechId.SeaCharts, Era.EarlyModern, "航海测绘", "海运采购运费降低8%", 56, 16,
                     TechId.Navigation, TechId.Supply, TechId.Pilots),
            new Node(TechId.ScientificSocieties, Era.EarlyModern, "学会通信", "寻访人才间隔缩短1个月", 58, 17,
                     TechId.ScientificPress, TechId.Observatories, TechId.MerchantLetters),
            new Node(TechId.DecimalReckoning, Era.EarlyModern, "十进小数", "集市每级税基+0.08", 51, 15,
                     TechId.Printing, TechId.DoubleEntry, TechId.SurveyGeometry),
            new Node(TechId.OpenExams, Era.Modern, "公开招考", "每月人才主动来投概率+2个百分点", 73, 20,
                     TechId.CivilService, TechId.ScientificSocieties),
            new Node(TechId.HeatEngines, Era.Modern, "热力工程", "建筑维护费降低3%", 76, 21,
                     TechId.MachineTools, TechId.DecimalReckoning),
            new Node(TechId.Geodesy, Era.Modern, "大地测量", "陆运采购运费降低6%", 75, 21,
                     TechId.Industry, TechId.SeaCharts, TechId.RailFreight),
            new Node(TechId.FieldBanks, Era.Bronze, "田埂蓄水", "灌溉渠每级产粮基数+0.03", 16, 6, TechId.SiltFields),
            new Node(TechId.WarehouseSeals, Era.Bronze, "仓储封检", "军粮仓每级民用储粮容量+0.5", 17, 7,
                     TechId.ClaySeals, TechId.GranaryLists),
            new Node(TechId.LinenWeaving, Era.Bronze, "织机织造", "工坊每级税基+0.05", 18, 7, TechId.BronzeMoulds),
            new Node(TechId.QuayStones, Era.Bronze, "石砌码头", "商港每级税基+0.06", 19, 8,
                     TechId.ReedBoats, TechId.BrickKilns),
            new Node(TechId.GravelBeds, Era.IronAge, "碎石路基", "新建道路节省3金", 24, 8,
                     TechId.SaltPreservation, TechId.BrickKilns),
            new Node(TechId.CropAlmanacs, Era.IronAge, "农时历书", "可灌溉省份产粮基数+0.06", 27, 9,
                     TechId.TabletLibrary, TechId.FieldBanks),
            new Node(TechId.PublicWeighing, Era.IronAge, "市署校秤", "集市每级税基+0.06", 24, 8,
                     TechId.Coinage, TechId.WarehouseSeals),
            new Node(TechId.LocalScriveners, Era.IronAge, "乡里书吏", "行政署每级科研投入+1", 25, 8,
                     TechId.DistrictRolls, TechId.TabletLibrary),
            new Node(TechId.RelayPosts, Era.Classical, "驿递换马", "新建道路工期缩短1个月", 32, 11,
                     TechId.Roads, TechId.GravelBeds, TechId.PackStations),
            new Node(TechId.SpanTemplates, Era.Classical, "桥拱样板", "新建桥梁节省4金", 34, 11,
                     TechId.BridgeMasonry, TechId.GravelBeds),
            new Node(TechId.CivicClinics, Era.Classical, "公共医馆", "赈济期间每月额外减少1点困苦", 35, 11,
                     TechId.ReliefAdministration, TechId.PublicBaths),
            new Node(TechId.TransitGranaries, Era.Classical, "均输仓转", "国内粮食调拨通达率+4个百分点，上限100%", 33, 10,
                     TechId.MarketStandards, TechId.PublicWeighing, TechId.PackStations),
            new Node(TechId.MovableType, Era.Medieval, "活字排印", "印刷所每级科研投入+3", 45, 13,
                     TechId.PaperMills),
            new Node(TechId.CropManuals, Era.Medieval, "农书推广", "丘陵和山地产粮基数+0.08", 44, 14,
                     TechId.CropAlmanacs, TechId.Terracing),
            new Node(TechId.BridgeHoists, Era.Medieval, "起重绞盘", "新建桥梁工期缩短1个月", 41, 12,
                     TechId.SpanTemplates, TechId.Logistics),
            new Node(TechId.SailingGuides, Era.Medieval, "航路针经", "舰队基础航速加成+8个百分点", 44, 14,
                     TechId.Navigation, TechId.Pilots),
            new Node(TechId.LockSurvey, Era.EarlyModern, "水准测量", "新建运河节省6金", 56, 16,
                     TechId.CanalLocks, TechId.SurveyGeometry),
            new Node(TechId.SeaClocks, Era.EarlyModern, "航海计时", "舰队基础航速加成+10个百分点", 59, 18,
                     TechId.SeaCharts, TechId.OpticalGlass),
            new Node(TechId.HerbalCompendia, Era.EarlyModern, "本草编纂", "设有书院的省份公共服务+2", 53, 15,
                     TechId.Printing, TechId.PublicHealth, TechId.MovableType),
            new Node(TechId.TradeGazetteers, Era.EarlyModern, "商路图志", "商队驿馆每级税基+0.14", 54, 16,
                     TechId.Gazettes, TechId.MerchantLetters),
            new Node(TechId.SteamDredging, Era.Modern, "蒸汽疏浚", "新建运河工期缩短2个月", 76, 20,
                     TechId.HeatEngines, TechId.LockSurvey),
            new Node(TechId.PublicNursing, Era.Modern, "公共护理", "赈济间隔从6个月缩短至5个月", 75, 20,
                     TechId.SanitaryStatistics, TechId.CivicClinics),
            new Node(TechId.ExtensionColleges, Era.Modern, "农业讲习", "设有学堂的粮食产区产粮基数+0.15", 73, 19,
                     TechId.PublicEducation, TechId.CropManuals),
            new Node(TechId.PortSchedules, Era.Modern, "港务调度", "舰队月维护费用降低10%", 77, 21,
                     TechId.ElectricTelegraph, TechId.SeaClocks),
            new Node(TechId.ScribeSchools, Era.Bronze, "书吏传习", "每次寻访人才少花1金币", 18, 7, TechId.ClayRecords),
            new Node(TechId.WellGardens, Era.Bronze, "井灌园圃", "设有灌溉渠的粮食产区产粮基数+0.08", 19, 7,
                     TechId.VillageWells, TechId.SeedSelection),
            new Node(TechId.RiverWharves, Era.Bronze, "河口转运", "沿海省份的集市每级税基+0.05", 19, 7,
                     TechId.ReedBoats, TechId.WarehouseSeals),
            new Node(TechId.CanalCisterns, Era.IronAge, "引渠蓄水", "旱地、沙漠与沿海沙漠储粮容量+0.8", 26, 9,
                     TechId.Cisterns, TechId.SurveyCord),
            new Node(TechId.RoyalCouriers, Era.IronAge, "王家信使", "每月人才主动来投概率+1个百分点", 29, 9,
                     TechId.DistrictRolls, TechId.ScribeSchools),
            new Node(TechId.StoneWorkshops, Era.IronAge, "石作工坊", "工坊每级科研投入+1", 26, 8,
                     TechId.IronTools, TechId.BronzeMoulds),
            new Node(TechId.EdictPillars, Era.Classical, "刻石布令", "设有行政署的省份公共服务+1", 33, 10,
                     TechId.LegalCodes, TechId.StoneWorkshops),
            new Node(TechId.TempleSchools, Era.Classical, "寺院讲学", "每次寻访人才少花1金币", 34, 11,
                     TechId.ScholarlyExchange, TechId.ScribeSchools),
            new Node(TechId.RoadMarkets, Era.Classical, "驿路集市", "桥驿每级税基+0.10", 35, 11,
                     TechId.MarketStandards, TechId.Roads, TechId.PublicWeighing),
            new Node(TechId.ReservoirChains, Era.Medieval, "陂塘联灌", "灌溉渠每级储粮容量+0.4", 41, 12,
                     TechId.Terracing, TechId.CanalCisterns),
            new Node(TechId.CaravanLibraries, Era.Medieval, "商路藏书", "商队驿馆每级科研投入+2", 45, 13,
                     TechId.Scriptoria, TechId.CaravanWells),
            new Node(TechId.MountainStores, Era.Medieval, "山道仓站", "丘陵与山地的军粮仓每级储粮容量+0.8", 43, 12,
                     TechId.TransitGranaries, TechId.Terracing),
            new Node(TechId.PrintedEditions, Era.EarlyModern, "便携书版", "印刷所每级科研投入+2", 55, 15,
                     TechId.Printing, TechId.MovableType),
            new Node(TechId.EnvoySchools, Era.EarlyModern, "译官学堂", "每月人才主动来投概率+1个百分点", 57, 16,
                     TechId.Gazettes, TechId.RoyalCouriers),
            new Node(TechId.TidalRegisters, Era.EarlyModern, "潮汐图录", "商港每级储粮容量+0.6", 56, 15,
                     TechId.SeaCharts, TechId.PortWarehouses),
            new Node(TechId.TeachersColleges, Era.Modern, "师范教育", "设有学堂的省份公共服务+1", 74, 20,
                     TechId.PublicEducation, TechId.PrintedEditions),
            new Node(TechId.WeatherStations, Era.Modern, "气象观测", "设有书院的可灌溉省份产粮基数+0.12", 76, 21,
                     TechId.Laboratories, TechId.Observatories),
            new Node(TechId.PostalUnion, Era.Modern, "国际邮政", "寻访人才间隔缩短1个月", 80, 21,
                     TechId.ElectricTelegraph, TechId.EnvoySchools),

            new Node(TechId.CraftApprentices, Era.Bronze, "工匠学徒制", "新发现的地方人才任期延长2年", 19, 7,
                     TechId.ScribeSchools, TechId.BronzeMoulds),
            new Node(TechId.VillageTeaching, Era.IronAge, "乡学举荐", "地方人才名额由4人增至5人", 28, 10,
                     TechId.TownSchools, TechId.CraftApprentices),
            new Node(TechId.DyeVats, Era.IronAge, "紫染作坊", "工坊每级税基+0.07", 26, 8,
                     TechId.IronTools, TechId.LinenWeaving),
            new Node(TechId.CivicInfirmaries, Era.Classical, "医学讲习", "建有学堂的省份公共服务+1", 33, 10,
                     TechId.Aqueducts, TechId.TownSchools),
            new Node(TechId.TranslationHouses, Era.Medieval, "译经馆", "书院每级科研投入+2", 42, 13,
                     TechId.Scriptoria, TechId.TempleSchools),
            new Node(TechId.RoyalFellowships, Era.EarlyModern, "国家奖学金", "地方人才名额由5人增至6人", 60, 17,
                     TechId.Printing, TechId.TranslationHouses, TechId.VillageTeaching),
            new Node(TechId.PublicMuseums, Era.Modern, "公共博物馆", "设有书院的省份公共服务+2", 74, 20,
                     TechId.PublicEducation, TechId.TranslationHouses),

            new Node(TechId.RationAccounts, Era.Bronze, "口粮配给账", "集市每级储粮容量+0.3", 17, 6,
                     TechId.ClayRecords, TechId.GrainStorage),
            new Node(TechId.ArmyScribes, Era.Bronze, "军务书吏", "陆军军费降低2%", 20, 7,
                     TechId.HouseholdLevy, TechId.ScribeSchools),
            new Node(TechId.OfficialSeals, Era.Bronze, "官署印信", "各省叛乱月增量降低0.1", 18, 7,
                     TechId.ClaySeals, TechId.ClayRecords),
            new Node(TechId.BimetalCoinage, Era.IronAge, "金银分铸", "集市每级税基+0.06", 27, 9,
                     TechId.Coinage, TechId.RationAccounts),
            new Node(TechId.DecimalRanks, Era.IronAge, "十进编制", "人力恢复系数增加4个百分点", 28, 9,
                     TechId.Riding, TechId.ArmyScribes),
            new Node(TechId.Satrapies, Era.IronAge, "行省总督制", "行政署每级控制恢复+1", 29, 9,
                     TechId.DistrictRolls, TechId.OfficialSeals),
            new Node(TechId.StateIron, Era.Classical, "盐铁官营", "铁产区每月铁料产量+0.10，库存上限不变", 35, 11,
                     TechId.MarketStandards, TechId.BimetalCoinage),
            new Node(TechId.FrontierFarms, Era.Classical, "边郡屯田", "可灌溉省份的兵营每级产粮基数+0.06", 35, 11,
                     TechId.ProfessionalArmy, TechId.IronPlough),
            new Node(TechId.ProvincialInspectors, Era.Classical, "刺史巡察", "全国每月控制恢复+1", 36, 11,
                     TechId.LegalCodes, TechId.Satrapies),
            new Node(TechId.PaperCurrency, Era.Medieval, "纸币发行", "陆路采购运费降低5%", 43, 13,
                     TechId.GuildAccounts, TechId.BimetalCoinage),
            new Node(TechId.CommunityMilitia, Era.Medieval, "保甲乡兵", "训练场每级人力上限+2", 44, 13,
                     TechId.ProfessionalArmy, TechId.DecimalRanks),
            new Node(TechId.Secretariats, Era.Medieval, "三省六部制", "行政署每级科研投入+1，建筑维护费降低2%", 46, 14,
                     TechId.PublicHearings, TechId.ProvincialInspectors),
            new Node(TechId.DepositNotes, Era.EarlyModern, "银行券", "商港和商队驿馆每级税基+0.07", 56, 16,
                     TechId.Banking, TechId.PaperCurrency),
            new Node(TechId.WarOffice, Era.EarlyModern, "军政专署", "陆军军费降低3%", 58, 16,
                     TechId.RotationDrill, TechId.Supply, TechId.Secretariats, TechId.ArmyScribes),
            new Node(TechId.ParliamentaryTax, Era.EarlyModern, "议会核税", "各省叛乱月增量降低0.2", 61, 17,
                     TechId.CabinetRules, TechId.LocalAudit),
            new Node(TechId.CanalFreight, Era.Modern, "运河联运", "建有运河的采购路线运费降低10%", 74, 19,
                     TechId.Industry, TechId.CanalLocks),
            new Node(TechId.ShortService, Era.Modern, "短期服役制", "动员上限提高至人力上限的三分之一，按5k向下取整，最低5k", 79, 21,
                     TechId.FieldHospitals, TechId.ReserveRolls, TechId.WarOffice),
            new Node(TechId.FranchiseReform, Era.Modern, "选区改革", "本省新召集的阶级议事间隔从8个月减至6个月", 81, 21,
                     TechId.Census, TechId.ParliamentaryTax)
        };
        /// <summary>
        /// The six era-opening technologies in era order. Initialize grants the first level of
        /// them, Milestone maps a 1-based level back to one, and the length of this array bounds
        /// the era loop in the static constructor, so it must stay in step with the six era rows of
        /// Entries and EraStarts.
        /// </summary>
        private static readonly TechId[] Milestones = {
            TechId.BronzeWorking, TechId.IronTools, TechId.Roads, TechId.Logistics, TechId.Printing, TechId.Industry
        };
        /// <summary>
        /// Display names indexed by Subject value, so the array must keep the enum's declaration
        /// order and hold exactly one entry per subject.
        /// </summary>
        private static readonly string[] SubjectNames = {
            "农业与水利", "冶金与动力", "市场与金融", "行政与民生", "知识与教育", "道路与补给", "航海与转运", "军制与动员",
            "骑兵", "弓弩", "工事工程", "地方议政", "中央政制"
        };
        /// <summary>The complete set of technologies that will contribute to a target.</summary>
        private static readonly TechBits[] Paths = new TechBits[Nodes.Length];
        /// <summary>Path technologies in stable historical-tree study order.</summary>
        private static readonly Node[][] Steps = new Node[Nodes.Length][];
        /// <summary>Historical research order, era by era, with prerequisites first.</summary>
        public static readonly Node[] ResearchOrder = new Node[Nodes.Length];
        /// <summary>
        /// First node reached for each era and branch during the static constructor's traversal,
        /// indexed [era, branch]. The six rows match Milestones and the five columns match Branch.
        /// </summary>
        private static readonly Node[,] Entries = new Node[6, 5];
        /// <summary>
        /// Per era, the bits of the five entry nodes stored in Entries. LevelForMask and
        /// MilestoneLevel read these masks, and the static constructor checks that each holds
        /// exactly five bits.
        /// </summary>
        private static readonly TechBits[] EraStarts = new TechBits[6];

        /// <summary>
        /// Relies on each node sitting at the index of its TechId; an id beyond the table throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static Node Get(TechId id) { return Nodes[(int)id]; }
        /// <summary>
        /// A single-bit TechBits at the id's numeric value, the building block for every mask test
        /// and union in this class.
        /// </summary>
        public static TechBits Bit(TechId id) { return TechBits.Single((int)id); }
        /// <summary>
        /// True when the intersection of mask and the id's bit is non-empty. For example, a mask
        /// holding only BronzeWorking gives true for BronzeWorking and false for IronTools.
        /// </summary>
        public static bool Has(TechBits mask, TechId id) { return (mask & Bit(id)).Count != 0; }
        /// <summary>
        /// Reads the nation's TechMask, so it reflects completed research only and never counts the
        /// project in progress.
        /// </summary>
        public static bool Has(Nation nation, TechId id) { return Has(nation.TechMask, id); }

        /// <summary>
        /// Runs once before any member is used and builds Paths, ResearchOrder, Entries, EraStarts
        /// and Steps from Nodes. A cycle, a missing era entry or a TechId without a SubjectOf case
        /// throws here, which fails type initialization for the whole class.
        /// </summary>
        static TechnologyTree() {
            // Marks the nodes on the current recursion stack; meeting one of them again means the
            // prerequisites loop back on themselves.
            var visiting = new bool[Nodes.Length];
            // Next free slot in ResearchOrder. Each node is appended exactly once, after all of
            // its prerequisites.
            int count = 0;
            // Depth-first post-order walk. Prerequisites are finished before the node itself is
            // recorded, which gives ResearchOrder its prerequisite-first property.
            void Visit(Node node) {
                // This is the visited check: a finished node's Paths entry always contains its own
                // bit, while an unfinished one is still empty.
                if (TechnologyTree.Has(Paths[(int)node.Id], node.Id)) return;
                // Reached only while the node is still on the stack, that is, when one of its
                // prerequisites leads back to it.
                if (visiting[(int)node.Id]) throw new InvalidOperationException("Circular technology " + node.Name);
                visiting[(int)node.Id] = true;
                // Finishes every prerequisite first, so that their Paths entries are complete
                // before they are merged below.
                foreach (var requirement in node.Requires) Visit(Get(requirement));
                visiting[(int)node.Id] = false;
                // The closure is the node's own bit plus the closures of its direct prerequisites.
                // For Roads this gives Roads, IronTools and BronzeWorking.
                var path = Bit(node.Id);
                foreach (var requirement in node.Requires) path |= Paths[(int)requirement];
                Paths[(int)node.Id] = path;
                // Appended after its prerequisites, so no node in ResearchOrder precedes anything
                // it depends on.
                ResearchOrder[count++] = node;
                // The first node of each era and branch to finish becomes that cell's entry; later
                // nodes leave the cell unchanged. A node pulled in as a prerequisite is recorded
                // under its own era, not under the era being looped.
                var branch = BranchOf(node.Id);
                if (Entries[(int)node.Era, (int)branch] == null) {
                    Entries[(int)node.Era, (int)branch] = node;
                    EraStarts[(int)node.Era] |= Bit(node.Id);
                }
            }
            // Eras are processed in index order, and within an era nodes are started in Nodes
            // array order. Both the research order and the choice of entries therefore depend on
            // how the table is ordered.
            for (int era = 0; era < Milestones.Length; era++) {
                foreach (var node in Nodes) if ((int)node.Era == era) Visit(node);
                // Each era must end up with all five branches covered; an era without, say, any
                // Politics node aborts initialization.
                if (EraStarts[era].Count != 5) throw new InvalidOperationException("Missing era entry " + era);
            }
            // Steps for a node are the members of its closure, listed in ResearchOrder order, so
            // Plan can walk them prerequisite-first. ResearchOrder must be complete at this point,
            // which is why this runs after the loop.
            foreach (var node in Nodes) Steps[(int)node.Id] = Array.FindAll<Node>(ResearchOrder,
                n => TechnologyTree.Has(Paths[(int)node.Id], n.Id));
        }

        /// <summary>
        /// Returns the recorded entry node for an era and branch. The static constructor's count
        /// check means no cell is null for the six eras.
        /// </summary>
        public static Node Entry(Era era, Branch branch) { return Entries[(int)era, (int)branch]; }
        /// <summary>The five branch entries newly available when research enters an era.</summary>
        public static TechBits EntryMask(Era era) { return EraStarts[(int)era]; }
        /// <summary>Every prerequisite technology and the term itself.</summary>
        public static TechBits PathMask(TechId target) { return Paths[(int)target]; }
        /// <summary>
        /// Result of Plan: a snapshot computed from the nation's current mask and research, which
        /// changes nothing on the nation.
        /// </summary>
        public readonly struct ResearchPlan {
            /// <summary>
            /// Path is the target's whole closure, Missing is the part the nation still lacks
            /// (including the target), and ProjectedMask is the mask the nation would hold once the
            /// plan finishes.
            /// </summary>
            public readonly TechBits Path, Missing, ProjectedMask;
            /// <summary>
            /// Cost sums Node.Cost over the missing steps other than the active project. Months
            /// sums their ETAs plus the active project's remaining months. Wait is the active
            /// project's remaining months when that project is not itself on the plan.
            /// </summary>
            public readonly int Cost, Months, Wait;
            /// <summary>
            /// The first missing step that can be started now. It is null when the target is
            /// already known, when every startable missing step is the running project, or when the
            /// plan is Restricted.
            /// </summary>
            public readonly Node Next;
            /// <summary>
            /// Set when some missing step fails AvailableTo for this nation.
            /// </summary>
            public readonly bool Restricted;
            internal ResearchPlan(TechBits path, TechBits missing, int cost, int months, int wait,
                                  TechBits projectedMask, Node next, bool restricted) {
                Path = path; Missing = missing; Cost = cost; Months = months; Wait = wait;
                ProjectedMask = projectedMask; Next = next; Restricted = restricted;
            }
        }
        /// <summary>Plans the missing prerequisites in tree order; it does not purchase or queue them.</summary>
        public static ResearchPlan Plan(Nation nation, TechId target) {
            // Path does not depend on the nation. Missing starts empty and is filled by a
            // recursive walk.
            TechBits path = PathMask(target), missing = default(TechBits);
            // Example: a nation holding only BronzeWorking that plans for Roads gets missing =
            // {Roads, IronTools}.
            CollectMissing(nation, target, ref missing);
            // The project already paid for is treated differently: its cost is excluded and only
            // its remaining months count.
            var current = Active(nation);
            // Remaining months of the running project at the current speed, or zero when no
            // project is running.
            int currentRemaining = current == null ? 0 : ResearchEta(nation, current);
            // Wait applies only when something is missing and the current project is off the path,
            // because Status reports Busy until that project ends. When the current project is
            // itself a step, its months are already counted in Months instead.
            int wait = missing.Count != 0 && current != null && !Has(missing, current.Id) ? currentRemaining : 0;
            int cost = 0, months = 0;
            bool restricted = false;
            Node next = null;
            // Steps lists the closure prerequisite-first, so the first startable missing node
            // found here is the earliest useful step.
            foreach (var node in Steps[(int)target]) {
                // Steps the nation already owns add neither cost nor time.
                if (!Has(missing, node.Id)) continue;
                // Any unavailable step marks the whole plan restricted, and Next is then withheld
                // below.
                restricted |= !AvailableTo(nation, node.Id);
                // The active project counts only its remaining months, because its cost was paid
                // when it started.
                if (node == current) months += currentRemaining;
                else {
                    cost += node.Cost;
                    // Each ETA uses today's speed bonus; bonuses from techs learned along the way
                    // are not projected. Continuing the Roads example at bonus 0, IronTools adds
                    // 20 gold and 8 months and Roads adds 28 gold and 10 months. That totals 48
                    // gold and 18 months, and IronTools becomes Next.
                    months += ResearchEta(nation, node);
                    // Only steps whose direct prerequisites are already owned qualify, so a node
                    // still waiting on another missing or active step is never chosen.
                    if (next == null && PrerequisitesMet(nation, node)) next = node;
                }
            }
            // Adds the active project's bit only when something is missing, so a plan for an
            // already known target projects exactly the current mask.
            TechBits projected = nation.TechMask | missing | (current == null || missing.Count == 0 ? default(TechBits) : Bit(current.Id));
            // A restricted plan reports no Next, even when some earlier step could be started.
            return new ResearchPlan(path, missing, cost, months, wait, projected, restricted ? null : next, restricted);
        }
        /// <summary>Collects prerequisites in the deterministic order of the static tree.</summary>
        private static void CollectMissing(Nation nation, TechId target, ref TechBits missing) {
            // Stops at owned technologies, so prerequisites behind something already known are
            // never added. It also stops at nodes already collected, so shared prerequisites are
            // walked only once.
            if (Has(nation, target) || Has(missing, target)) return;
            // The target is added before its requirements, which is why Missing always includes an
            // unowned target.
            missing = missing | Bit(target);
            // Recursion depth is bounded by the longest prerequisite chain, which the static
            // constructor has already proven acyclic.
            foreach (var requirement in Get(target).Requires) CollectMissing(nation, requirement, ref missing);
        }

        /// <summary>Grants historical common knowledge plus the setup's knowledge bonuses and current prerequisites.</summary>
        public static void StartInEra(Nation nation, Era era, WorldMap map) {
            // Initialize is called for its reset of research state; the milestone bits it grants
            // are replaced by the assignment below.
            Initialize(nation, (int)era + 1);
            // The opening mask comes entirely from OpeningTechnology: the era's common set united
            // with the bonus chosen for this nation on this map.
            nation.TechMask = OpeningTechnology.Common(era) | OpeningTechnology.Bonus(OpeningTechnology.For(nation, map), era);
            // The level is recomputed because the mask was replaced after Initialize set it.
            UpdateLevel(nation);
        }

        /// <summary>Fills every non-military prerequisite of the rulers' selected era.</summary>
        public static void StartObserverEra(Nation nation, Era era) {
            // Grants era + 1 milestones first. For the era with index 2, that means BronzeWorking,
            // IronTools and Roads, so these anchors are present even when the loop below would
            // skip them.
            Initialize(nation, (int)era + 1);
            // One pass is enough because ResearchOrder puts prerequisites first. A tech is skipped
            // if it belongs to the chosen era or a later one, is military, or has a direct
            // prerequisite that was skipped and is not otherwise owned.
            foreach (var node in ResearchOrder)
                if ((int)node.Era < (int)era && BranchOf(node.Id) != Branch.Military && PrerequisitesMet(nation, node)) nation.TechMask |= Bit(node.Id);
        }

        /// <summary>Starts a new nation with knowledge only through the selected opening era.</summary>
        public static void Initialize(Nation nation, int level) {
            // Clears the mask and all research progress, but leaves Treasury and ResearchSpent
            // untouched.
            nation.TechMask = default(TechBits);
            // The project, whole months and remainder are zeroed together, so Active reports no
            // project afterwards.
            nation.ResearchProject = nation.ResearchMonths = nation.ResearchRemainder = 0;
            // ResearchBonus is the building term that ResearchSpeedBonus adds, so it starts at
            // zero until something sets it again.
            nation.ResearchBonus = 0;
            nation.ResearchDecision = null;
            // The level is clamped to 1..6 and that many milestones are granted in order. A level
            // of 0 or less gives BronzeWorking alone, level 3 gives BronzeWorking, IronTools and
            // Roads, and any level above 6 gives all six.
            for (int i = 0; i < Math.Min(Milestones.Length, Math.Max(1, level)); i++) nation.TechMask |= Bit(Milestones[i]);
            // Each milestone is its era's first node in Nodes with prerequisites from earlier
            // eras, so the static constructor records it as an entry, and TechLevel here equals
            // the clamped level.
            UpdateLevel(nation);
        }
        /// <summary>The historical breakthrough that created a level in the six-band imported tree.</summary>
        public static TechId? Milestone(int level) { return level <= 0 || level > Milestones.Length ? (TechId?)null : Milestones[level - 1]; }
        /// <summary>
        /// Nonzero for any of the five entry nodes of an era, not only for the listed milestones.
        /// For Roads it gives 3; for a node that is no entry it gives 0.
        /// </summary>
        public static int MilestoneLevel(TechId id) { return Has(EntryMask(Get(id).Era), id) ? (int)Get(id).Era + 1 : 0; }
        /// <summary>The historical era that creates a six-band imported-tree level, or its numeric label if absent.</summary>
        public static string MilestoneName(int level) { return level <= 0 || level > Milestones.Length ? level + " 级科技" : StageName((Era)(level - 1)); }
        /// <summary>
        /// Uses GameTime's era name for every era except Modern, which gets its own label.
        /// </summary>
        public static string StageName(Era era) { return era != Era.Modern ? GameTime.EraName(era) : "工业时代"; }
        /// <summary>The imported-tree level represented by the highest historical era entry, never below one.</summary>
        public static int LevelForMask(TechBits mask) {
            // Scans from the latest era down and stops at the first era whose entry bits intersect
            // the mask. A mask holding Roads but no later entry yields 3, and an empty mask falls
            // through to 1.
            for (int i = Milestones.Length - 1; i >= 0; i--) if ((mask & EraStarts[i]).Count != 0) return i + 1;
            return 1;
        }
        /// <summary>
        /// Must run after every change to TechMask, so that TechLevel stays consistent with the
        /// mask.
        /// </summary>
        private static void UpdateLevel(Nation nation) { nation.TechLevel = LevelForMask(nation.TechMask); }
        public static bool PrerequisitesMet(Nation nation, Node node) {
            // Checks only direct prerequisites against completed research; an active project does
            // not count as met.
            foreach (var id in node.Requires) if (!Has(nation, id)) return false;
            return true;
        }
        public static bool AvailableTo(Nation nation, TechId id) {
            // CrossbowMechanism is open only to a nation whose specialty troop is SongCrossbow.
            if (id == TechId.CrossbowMechanism) return TroopCatalog.Specialty(nation.Id) == TroopKind.SongCrossbow;
            // Each of the three specialty drills is open only to the nation whose specialty troop
            // requires exactly that tech. Every other technology is open to all nations.
            if (id == TechId.MountedArchery || id == TechId.CrossbowDrill || id == TechId.LongbowDrill)
                return TroopCatalog.RequiredTech(TroopCatalog.Specialty(nation.Id)) == id;
            return true;
        }
        /// <summary>The effect summary shown for this nation's instance of a shared entry technology.</summary>
        public static string EffectFor(Nation nation, Node node) {
            // Entry techs that carry a national troop bonus show a shortened effect to nations
            // without the matching specialty troop.
            if (node.Id == TechId.CavalryDoctrine && TroopCatalog.Specialty(nation.Id) != TroopKind.TangCavalry)
                return "兵营每级人力上限+1";
            if (node.Id == TechId.ProfessionalArmy && TroopCatalog.Specialty(nation.Id) != TroopKind.RomanLegionary)
                return "解锁军械库";
            return node.Effect;
        }
        public static string Start(Nation nation, Node node) {
            // Every refusal is decided by Status; only Ready reaches the default branch.
            var status = Status(nation, node);
            switch (status) {
            case ResearchStatus.Tradition: return "本国没有该兵种传统。";
            case ResearchStatus.Complete: return "已掌握「" + node.Name + "」。";
            case ResearchStatus.Prerequisite: return "尚未完成前置科技。";
            case ResearchStatus.Funds: return "国库不足（需 " + node.Cost + " 金）。";
            // Active and Busy share one message because in both cases a project is already
            // running.
            case ResearchStatus.Active:
            case ResearchStatus.Busy: return "请先完成当前研究。";
            default:
                // The whole cost is paid upfront, which is why Plan treats an active project as
                // already paid. The Funds check in Status means Treasury stays at or above zero
                // after this subtraction.
                nation.Treasury -= node.Cost;
                nation.ResearchSpent += node.Cost;
                // Stored as the TechId value plus one, so that zero means no project; Active
                // reverses this encoding.
                nation.ResearchProject = (int)node.Id + 1;
                // Progress restarts from zero, so the ETA in the returned message reflects the
                // full duration at the current speed.
                nation.ResearchRemainder = nation.ResearchMonths = 0;
                return "开始研究「" + node.Name + "」 · 预计 " + ResearchEta(nation, node) + " 个月。";
            }
        }

        public static ResearchStatus Status(Nation nation, Node node) {
            // The order of checks matters. A known tech is Complete and the running project is
            // Active before availability, prerequisites or funds are checked, so an in-progress
            // project never reports Funds or Prerequisite.
            if (Has(nation, node.Id)) return ResearchStatus.Complete;
            var active = Active(nation);
            if (active == node) return ResearchStatus.Active;
            if (!AvailableTo(nation, node.Id)) return ResearchStatus.Tradition;
            if (!PrerequisitesMet(nation, node)) return ResearchStatus.Prerequisite;
            // Funds is tested only after availability and prerequisites, so a nation lacking both
            // sees the prerequisite message first.
            if (nation.Treasury < node.Cost) return ResearchStatus.Funds;
            // Every check has passed at this point. Busy means the nation could afford and start
            // the node, but another project is running.
            return active == null ? ResearchStatus.Ready : ResearchStatus.Busy;
        }

        /// <summary>Completed months and the fractional remainder aggregate to an integer after a phase sum.</summary>
        public static int ResearchEta(Nation nation, Node node) {
            // Known technologies need no time.
            if (Has(nation, node.Id)) return 0;
            // Works in hundredths of a month, the same unit as ResearchRemainder and as the
            // progress passed to AdvanceProgress.
            int remaining = node.Months * 100;
            // Only the active project has progress to subtract; any other node is counted from its
            // full duration.
            if (Active(nation) == node) remaining -= nation.ResearchMonths * 100 + nation.ResearchRemainder;
            int speed = 100 + ResearchSpeedBonus(nation);
            // Ceiling division by the monthly progress. Example: a 12-month node with 3 months and
            // 40 hundredths done leaves 860; at a bonus of 15 the speed is 115, and (860 + 114) /
            // 115 = 8 months. The Max keeps a result that would be negative at zero.
            return Math.Max(0, (remaining + speed - 1) / speed);
        }

        public static Node Active(Nation nation) {
            // Decodes ResearchProject, which holds TechId plus one. Zero, a negative value or a
            // value beyond the table means no research.
            return nation.ResearchProject <= 0 || nation.ResearchProject > Nodes.Length
                ? null : Nodes[nation.ResearchProject - 1];
        }

        /// <summary>
        /// One monthly step: a base of 100 hundredths plus the percentage bonus.
        /// </summary>
        public static Node Tick(Nation nation) { return AdvanceProgress(nation, 100 + ResearchSpeedBonus(nation)); }

        /// <summary>施行政策可以额外推进原本就在等待完成的科研份额，且每次完成仍走唯一的解锁路径。</summary>
        public static Node AdvanceProgress(Nation nation, int progress) {
            var research = Active(nation);
            // Returns null both when no project is running and when the project is still
            // unfinished. A non-null return always means the returned node was just completed.
            if (research == null) return null;
            // Negative progress is treated as zero, so progress never goes backwards.
            int accrued = nation.ResearchRemainder + Math.Max(0, progress);
            // Carries whole months into ResearchMonths and keeps the fraction. Example: a
            // remainder of 40 plus progress of 115 gives 155, which adds one month and leaves 55.
            nation.ResearchMonths += accrued / 100;
            nation.ResearchRemainder = accrued % 100;
            // Compared against the base duration in whole months, because speed is already folded
            // into how fast the months accumulate.
            if (nation.ResearchMonths < research.Months) return null;
            // Completion sets the bit and clears all progress; surplus progress beyond the
            // duration is dropped, not carried into the next project.
            nation.TechMask |= Bit(research.Id);
            nation.ResearchProject = nation.ResearchMonths = nation.ResearchRemainder = 0;
            // Completing an era entry can raise TechLevel here.
            UpdateLevel(nation);
            return research;
        }

        public static void Restore(Nation nation, TechBits mask, int project, int months, int oldLevel, int remainder = 0) {
            // Resetting with oldLevel seeds the milestones, which remain as the fallback mask.
            Initialize(nation, oldLevel);
            // A saved mask without BronzeWorking is not used. The nation keeps the oldLevel
            // milestones and has no research project.
            if (!Has(mask, TechId.BronzeWorking)) return;
            // The saved mask is intersected with TechBits.Range sized to the node table before it
            // replaces the milestones.
            nation.TechMask = mask & TechBits.Range(Nodes.Length);
            UpdateLevel(nation);
            // Uses the same encoding as ResearchProject: zero means no project, and anything
            // beyond the table is dropped.
            if (project <= 0 || project > Nodes.Length) return;
            var node = Nodes[project - 1];
            // A project that is already complete in the saved mask, or that this nation cannot
            // research, is not restored. Prerequisites are not rechecked.
            if (Has(nation, node.Id) || !AvailableTo(nation, node.Id)) return;
            nation.ResearchProject = project;
            // Months are clamped to 0..Months-1, so a restored project always needs at least one
            // more advance to finish. Example: a saved 10 on an 8-month node becomes 7.
            nation.ResearchMonths = Math.Max(0, Math.Min(months, node.Months - 1));
            // The remainder is kept within a single month, 0..99 hundredths.
            nation.ResearchRemainder = Math.Max(0, Math.Min(remainder, 99));
        }

        /// <summary>
        /// Result of ChooseForNation. Goal is the target with the winning score, Next is the step
        /// to start now (or null when the choice is to wait), and Reason is the display text.
        /// </summary>
        public readonly struct ResearchChoice {
            public readonly Node Goal, Next;
            public readonly string Reason;
            internal ResearchChoice(Node goal, Node next, string reason) { Goal = goal; Next = next; Reason = reason; }
        }

        public static Node Next(Nation nation, TechId? priority) {
            // A priority that is absent or already known goes straight to the generic fallback.
            if (priority.HasValue && !Has(nation, priority.Value)) {
                var planned = Plan(nation, priority.Value);
                // Follows the priority's plan whenever it has a startable step.
                if (planned.Next != null) return planned.Next;
                // An unrestricted plan with no startable step means the only startable step on the
                // path is the project already running, so nothing else is started. Only a
                // restricted priority falls through to the fallback.
                if (!planned.Restricted) return null;
            }
            // Fallback: the first unknown, available technology in Nodes array order whose
            // prerequisites are met. Funds and any running project are not considered here.
            foreach (var node in Nodes) if (!Has(nation, node.Id) && PrerequisitesMet(nation, node)
                && AvailableTo(nation, node.Id)) return node;
            return null;
        }

        /// <summary>A first-generation AI's reusable prerequisite decision, interruptible by any higher priority.</summary>
        public static ResearchChoice ChooseForNation(Nation nation, bool wartime, double limit = double.PositiveInfinity) {
            // Comparisons against a null specialty are always false, so the specialty bonuses
            // below then never apply.
            TechId? specialty = TroopCatalog.RequiredTech(TroopCatalog.Specialty(nation.Id));
            // Financial stress means under 30 gold in the treasury or a monthly deficit.
            bool stressed = nation.Treasury < 30 || nation.Income < nation.Expenses;
            // Manpower pressure means less than a third of the cap; 3,000 of 10,000 qualifies,
            // since 9,000 < 10,000.
            bool manpowerPressure = nation.Manpower * 3 < nation.ManpowerMax;
            // Two leaders are tracked: the best score overall, and the best score whose next step
            // fits the money available.
            var best = default(ResearchChoice);
            var affordable = default(ResearchChoice);
            float bestScore = float.NegativeInfinity, affordableScore = float.NegativeInfinity;
            foreach (var node in Nodes) {
                // Known and unavailable goals are skipped without planning.
                if (Has(nation, node.Id) || !AvailableTo(nation, node.Id)) continue;
                var plan = Plan(nation, node.Id);
                // Goals without a startable step are skipped, including those whose only ready
                // step is the running project.
                if (plan.Next == null || !PrerequisitesMet(nation, plan.Next)) continue;
                var branch = BranchOf(node.Id);
                // Roads, Supply and SupplyReform count as economic even though SubjectOf places
                // them in the Logistics branch.
                bool economic = branch == Branch.Economy || node.Id == TechId.Roads
                    || node.Id == TechId.Supply || node.Id == TechId.SupplyReform;
                bool military = branch == Branch.Military, civilian = branch == Branch.Civilian;
                // The base score falls with the total time and cost of the whole remaining path. A
                // goal 8 months and 20 gold away scores 36 - 2.48 - 0.7 = 32.82 before bonuses.
                float score = 36f - plan.Months * 0.31f - plan.Cost * 0.035f;
                // Each bonus below overwrites the reason, so the text shown comes from the last
                // matching rule, while the score sums all matching bonuses.
                string reason = "推进可达科技";
                // The nation's specialty goal gets 24 in every situation.
                if (node.Id == specialty) { score += 24; reason = "解锁本国特色兵种"; }
                if (economic) {
                    // Stress outweighs everything else (42), wartime all but removes the economic
                    // bonus (2), and peace gives 20.
                    score += stressed ? 42 : wartime ? 2 : 20;
                    reason = stressed ? "国库紧张，优先改善收支" : "提高财政收入或降低军费";
                }
                // Civilian goals are favoured in peace, 18 against 5 in war.
                if (civilian) {
                    score += wartime ? 5 : 18;
                    reason = "和平经营，改善民生与教育";
                    if (manpowerPressure && (node.Id == TechId.GrainStorage || node.Id == TechId.PublicHealth))
                        { score += 32; reason = "人力不足，改善粮食储备与卫生"; }
                    // The single | evaluates both operands; the bonus applies when stability is
                    // below 55 or the nation is at war.
                    if (node.Id == TechId.ReliefAdministration && (nation.Stability < 55 | wartime))
                        { score += 30; reason = "地方压力较高，完善赈济与控制恢复"; }
                }
                // Politics goals gain 24 whenever stability is below 55, in war or peace.
                if (branch == Branch.Politics && nation.Stability < 55)
                    { score += 24; reason = "稳定度偏低，改善地方议政与中央治理"; }
                // In war a specialty military goal gets 20 on top of its earlier 24, for 44 in
                // total, while other military goals get 32.
                if (military && wartime) { score += node.Id == specialty ? 20 : 32; reason = node.Id == specialty ? "战时推进特色兵种" : "战时优先战场能力"; }
                // ArmyScribes and WarOffice lower army costs, so stress adds 36 to them whatever
                // their branch.
                if (stressed && (node.Id == TechId.ArmyScribes || node.Id == TechId.WarOffice))
                    { score += 36; reason = "国库紧张，精简军政开支"; }
                // These three goals gain 26 under manpower pressure, in war or peace.
                if (manpowerPressure && (node.Id == TechId.DecimalRanks || node.Id == TechId.CommunityMilitia || node.Id == TechId.ShortService))
                    { score += 26; reason = "兵员不足，改善征募与动员"; }
                // SiegeEngineering is pushed only in war and only when finances are not stressed.
                if (node.Id == TechId.SiegeEngineering && wartime && !stressed)
                    { score += 11; reason = "战时解锁高级工事与攻城准备"; }
                // NavalAdministration gets a small peacetime-or-war bonus whenever finances are
                // not stressed.
                if (node.Id == TechId.NavalAdministration && !stressed)
                    { score += 8; reason = "解锁高级船坞与海防工事"; }
                // Applies regardless of branch or war, with the same weight as the civilian
                // manpower rule.
                if (manpowerPressure && (node.Id == TechId.Logistics || node.Id == TechId.ReserveRolls || node.Id == TechId.GrainStorage))
                    { score += 32; reason = "人力偏低，提高兵员上限"; }
                var candidate = new ResearchChoice(node, plan.Next, reason);
                // Strict comparisons keep the earlier node in Nodes order when scores tie.
                if (score > bestScore) { bestScore = score; best = candidate; }
                // Affordability is judged on the next step's cost alone, against the smaller of
                // the treasury and the caller's limit.
                if (Math.Min(nation.Treasury, limit) >= plan.Next.Cost && score > affordableScore)
                    { affordableScore = score; affordable = candidate; }
            }
            // With no candidate at all, the default choice is returned, with null Goal and Next.
            if (best.Next == null) return best;
            // When both leaders start with the same step there is nothing to trade off, so the
            // best goal and its reason stand.
            if (ReferenceEquals(affordable.Next, best.Next)) return best;
            // Otherwise the affordable route wins, unless the nation is stressed and that route
            // trails by more than 20 points. For example, a stressed nation scoring 70 against 45
            // has a gap of 25, so it waits for money.
            if (affordable.Next != null && (!stressed || bestScore - affordableScore <= 20f))
                return new ResearchChoice(affordable.Goal, affordable.Next, "改选可负担路线 · " + affordable.Reason);
            // Waiting keeps the best goal but sets Next to null, and the reason names the blocked
            // step and its cost.
            return new ResearchChoice(best.Goal, null, "等待国库 · " + best.Next.Name + " 需 " + best.Next.Cost + " 金");
        }

        /// <summary>
        /// A short historical note for some technologies; every other id returns null, so callers
        /// must handle a missing note.
        /// </summary>
        public static string HistoricalContext(TechId id) {
            switch (id) {
            case TechId.CraftApprentices: return "古巴比伦《汉谟拉比法典》第188条涉及工匠收养少年并传授手艺。";
            case TechId.VillageTeaching: return "周代教育有国学与乡学之分，地方学校为人才培养提供了途径。";
            case TechId.DyeVats: return "腓尼基人从海螺中提取紫色染料，向地中海各地出售。";
            case TechId.CivicInfirmaries: return "古希腊医师希波克拉底在科斯岛传授医学。";
            case TechId.TranslationHouses: return "唐代玄奘从印度归来后，在长安组织僧人共同翻译佛经。";
            case TechId.RoyalFellowships: return "法国于1666年在罗马创办学院，接收获奖和受资助的艺术家。";
            case TechId.PublicMuseums: return "1793年，巴黎卢浮宫的一部分作为公共艺术博物馆开放。";
            case TechId.RationAccounts: return "两河流域的泥版账目记录了大麦和二粒小麦的分配。";
            case TechId.ArmyScribes: return "古埃及第十八王朝的霍伦海布兼具王室书吏和军队统帅身份。";
            case TechId.OfficialSeals: return "古代两河流域用滚筒印章标明物品归属，封存货物和文书。";
            case TechId.BimetalCoinage: return "公元前六世纪，吕底亚的萨尔迪斯分别铸造金币和银币。";
            case TechId.DecimalRanks: return "阿契美尼德波斯军队采用十进制分级编组。";
            case TechId.Satrapies: return "大流士一世统治时期，波斯帝国通过行省管理辽阔领地。";
            case TechId.StateIron: return "西汉武帝时期推行盐铁官营。朝廷随后召开盐铁会议，辩论政策得失。";
            case TechId.FrontierFarms: return "汉代河西屯田设专官管理，组织渠卒修渠引水。";
            case TechId.ProvincialInspectors: return "汉武帝时设置部刺史，分区巡察郡县，监督地方官员。";
            case TechId.PaperCurrency: return "北宋于1023年设益州交子务，次年发行官交子。";
            case TechId.CommunityMilitia: return "北宋熙宁变法推行保甲法，组织农户在农闲时受训并参与地方治安。";
            case TechId.Secretariats: return "唐初由中书、门下、尚书三省分担拟令、审议与执行，尚书省下设六部。";
            case TechId.DepositNotes: return "英格兰银行于1694年开业，收存金币后向储户签发纸质凭据。";
            case TechId.WarOffice: return "路易十四时期，卢瓦侯爵继父亲之后负责法国军政事务。";
            case TechId.ParliamentaryTax: return "英格兰1689年《权利法案》规定，王室征税须经议会同意。";
            case TechId.CanalFreight: return "1825年，伊利运河全线通航，连接美国东海岸与五大湖地区。";
            case TechId.ShortService: return "英国十九世纪七十年代改革兵役，缩短常备军服役期，余下年限转入预备役。";
            case TechId.FranchiseReform: return "英国1832年议会改革调整议席分配，扩大部分群体的选举权。";
            default: return null;
            }
        }

        /// <summary>
        /// Folds subjects into branches. Everything not listed (Organization, Mounted, Ranged and
        /// Fortifications) becomes Military.
        /// </summary>
        public static Branch BranchOf(Subject subject) {
            switch (subject) {
            case Subject.Representation:
            case Subject.Administration: return Branch.Politics;
            case Subject.Farming:
            case Subject.Industry:
            case Subject.Commerce: return Branch.Economy;
            case Subject.Governance:
            case Subject.Learning: return Branch.Civilian;
            case Subject.RoadsAndSupply:
            case Subject.Maritime: return Branch.Logistics;
            default: return Branch.Military;
            }
        }

        /// <summary>
        /// Throws for any TechId without a SubjectOf case. The static constructor calls this for
        /// every node, so such a gap surfaces at type load.
        /// </summary>
        public static Branch BranchOf(TechId id) { return BranchOf(SubjectOf(id)); }

        /// <summary>
        /// A flat ten points from PublicEducation, kept separate so it can be evaluated on any
        /// mask.
        /// </summary>
        public static int EducationBonus(TechBits mask) {
            return Has(mask, TechId.PublicEducation) ? 10 : 0;
        }

        /// <summary>The variable part of research progress; the first month's fixed 100% is intentionally excluded.</summary>
        public static int ResearchSpeedBonus(Nation nation) {
            // Uses the nation's stored building bonus and completed-tech mask; the active project
            // contributes nothing until it finishes.
            return ResearchSpeedBonus(nation, nation.ResearchBonus, nation.TechMask);
        }

        /// <summary>
        /// Takes buildings and mask explicitly, so a caller can price a hypothetical mask; the
        /// policy and advisor terms still come from the nation. Example: ClayRecords,
        /// ScholarlyExchange and Abacus with 10 building points give 10 + 2 + 3 + 2 = 17, so Tick
        /// advances 117 hundredths a month.
        /// </summary>
        public static int ResearchSpeedBonus(Nation nation, int buildings, TechBits mask) {
            return buildings + EducationBonus(mask) + (Has(mask, TechId.ClayRecords) ? 2 : 0)
                + (Has(mask, TechId.ScholarlyExchange) ? 3 : 0)
                + (Has(mask, TechId.Laboratories) ? 5 : 0)
                + (nation.Policy == NationalPolicy.Scholarship ? 15 : 0)
                + (Has(mask, TechId.Abacus) ? 2 : 0)
                + (Has(mask, TechId.StarTables) ? 2 : 0)
                + (Has(mask, TechId.ScientificPress) ? 3 : 0)
                + (Has(mask, TechId.AnalyticalEngine) ? 4 : 0)
                + CivilianSystem.AdvisorResearch(nation, mask);
        }

        /// <summary>
        /// A multiplier starting at 1; with all three techs it reaches 1.29.
        /// </summary>
        public static float ManpowerRecoveryFactor(TechBits mask) {
            return 1f + (Has(mask, TechId.GrainStorage) ? .10f : 0f)
                + (Has(mask, TechId.PublicHealth) ? .15f : 0f) + (Has(mask, TechId.DecimalRanks) ? .04f : 0f);
        }
        /// <summary>
        /// Whole control points per month from three techs, ranging from 0 to 3.
        /// </summary>
        public static int CivilControlBonus(TechBits mask) {
            return (Has(mask, TechId.ReliefAdministration) ? 1 : 0)
                + (Has(mask, TechId.GranaryLists) ? 1 : 0)
                + (Has(mask, TechId.ProvincialInspectors) ? 1 : 0);
        }
        /// <summary>
        /// The sum of unrest reductions; with all five techs it reaches 1.8.
        /// </summary>
        public static float CivilUnrestRelief(TechBits mask) {
            return (Has(mask, TechId.ReliefAdministration) ? 1f : 0f)
                + (Has(mask, TechId.DistrictRolls) ? .20f : 0f)
                + (Has(mask, TechId.CircuitJudges) ? .30f : 0f)
                + (Has(mask, TechId.OfficialSeals) ? .10f : 0f)
                + (Has(mask, TechId.ParliamentaryTax) ? .20f : 0f);
        }

        /// <summary>
        /// Indexes SubjectNames by enum value, so the array order must follow Subject.
        /// </summary>
        public static string SubjectName(Subject subject) { return SubjectNames[(int)subject]; }
        /// <summary>Each real-world development is assigned to one convention branch and one historical theme.</summary>
        public static Subject SubjectOf(TechId id) {
            // Every TechId must have a case, since the default throws; ids on one line with a
            // single return share a subject.
            switch (id) {
            case TechId.CraftApprentices: return Subject.Learning; case TechId.VillageTeaching: return Subject.Learning;
            case TechId.DyeVats: return Subject.Industry; case TechId.CivicInfirmaries: return Subject.Governance;
            case TechId.TranslationHouses: case TechId.RoyalFellowships: case TechId.PublicMuseums: return Subject.Learning;
            case TechId.RationAccounts: case TechId.BimetalCoinage: return Subject.Commerce;
            case TechId.ArmyScribes: case TechId.DecimalRanks: return Subject.Organization;
            case TechId.OfficialSeals: case TechId.Secretariats: return Subject.Administration;
            case TechId.DepositNotes: return Subject.Commerce;
            case TechId.Satrapies: case TechId.ProvincialInspectors: return Subject.Administration;
            case TechId.StateIron: return Subject.Industry; case TechId.FrontierFarms: return Subject.Organization;
            case TechId.PaperCurrency: return Subject.Commerce; case TechId.CommunityMilitia: return Subject.Organization;
            case TechId.WarOffice: return Subject.Organization; case TechId.ParliamentaryTax: return Subject.Representation;
            case TechId.CanalFreight: return Subject.Commerce; case TechId.ShortService: return Subject.Organization;
            case TechId.FranchiseReform: return Subject.Representation;
            case TechId.ScribeSchools: return Subject.Learning;
            case TechId.WellGardens: return Subject.Farming;
            case TechId.RiverWharves: return Subject.Commerce;
            case TechId.CanalCisterns: return Subject.Farming;
            case TechId.RoyalCouriers: return Subject.Administration;
            case TechId.StoneWorkshops: return Subject.Industry;
            case TechId.EdictPillars: return Subject.Governance;
            case TechId.TempleSchools: return Subject.Learning;
            case TechId.RoadMarkets: return Subject.Commerce;
            case TechId.ReservoirChains: return Subject.Farming;
            case TechId.CaravanLibraries: return Subject.Learning;
            case TechId.MountainStores: return Subject.RoadsAndSupply;
            case TechId.PrintedEditions: return Subject.Learning;
            case TechId.EnvoySchools: return Subject.Administration;
            case TechId.TidalRegisters: return Subject.Maritime;
            case TechId.TeachersColleges: return Subject.Learning;
            case TechId.WeatherStations: return Subject.Farming;
            case TechId.PostalUnion: return Subject.Administration;
            case TechId.FieldBanks: return Subject.Farming;
            case TechId.WarehouseSeals: return Subject.RoadsAndSupply;
            case TechId.LinenWeaving: return Subject.Industry;
            case TechId.QuayStones: return Subject.Maritime;
            case TechId.GravelBeds: return Subject.RoadsAndSupply;
            case TechId.CropAlmanacs: return Subject.Farming;
            case TechId.PublicWeighing: return Subject.Commerce;
            case TechId.LocalScriveners: return Subject.Administration;
            case TechId.RelayPosts: return Subject.RoadsAndSupply;
            case TechId.SpanTemplates: return Subject.Industry;
            case TechId.CivicClinics: return Subject.Governance;
            case TechId.TransitGranaries: return Subject.Commerce;
            case TechId.MovableType: return Subject.Learning;
            case TechId.CropManuals: return Subject.Farming;
            case TechId.BridgeHoists: return Subject.Industry;
            case TechId.SailingGuides: return Subject.Maritime;
            case TechId.LockSurvey: return Subject.RoadsAndSupply;
            case TechId.SeaClocks: return Subject.Maritime;
            case TechId.HerbalCompendia: return Subject.Governance;
            case TechId.TradeGazetteers: return Subject.Commerce;
            case TechId.SteamDredging: return Subject.Industry;
            case TechId.PublicNursing: return Subject.Governance;
            case TechId.ExtensionColleges: return Subject.Farming;
            case TechId.PortSchedules: return Subject.Maritime;
            case TechId.ClaySeals: return Subject.Administration;
            case TechId.SiltFields: return Subject.Farming;
            case TechId.ReedBoats: return Subject.RoadsAndSupply;
            case TechId.TabletLibrary: return Subject.Learning;
            case TechId.Cisterns: return Subject.Farming;
            case TechId.CaravanBells: return Subject.Commerce;
            case TechId.SurveyGeometry: return Subject.Industry;
            case TechId.LibraryPatrons: return Subject.Learning;
            case TechId.Pilots: return Subject.Maritime;
            case TechId.Observatories: return Subject.Learning;
            case TechId.MerchantLetters: return Subject.Representation;
            case TechId.CaravanWells: return Subject.RoadsAndSupply;
            case TechId.SeaCharts: return Subject.Maritime;
            case TechId.ScientificSocieties: return Subject.Learning;
            case TechId.DecimalReckoning: return Subject.Commerce;
            case TechId.OpenExams: return Subject.Administration;
            case TechId.HeatEngines: return Subject.Industry;
            case TechId.Geodesy: return Subject.RoadsAndSupply;
            case TechId.FloodCalendar: return Subject.Farming;
            case TechId.BrickKilns: return Subject.Industry;
            case TechId.VillageWells: return Subject.Governance;
            case TechId.SurveyCord: return Subject.Farming;
            case TechId.Abacus: return Subject.Learning;
            case TechId.PackStations: return Subject.RoadsAndSupply;
            case TechId.ArchiveRooms: return Subject.Learning;
            case TechId.PublicBaths: return Subject.Governance;
            case TechId.BridgeMasonry: return Subject.RoadsAndSupply;
            case TechId.StarTables: return Subject.Learning;
            case TechId.CharityGrain: return Subject.Governance;
            case TechId.PaperMills: return Subject.Industry;
            case TechId.OpticalGlass: return Subject.Industry;
            case TechId.ScientificPress: return Subject.Learning;
            case TechId.CanalLocks: return Subject.Maritime;
            case TechId.AnalyticalEngine: return Subject.Learning;
            case TechId.SanitaryStatistics: return Subject.Governance;
            case TechId.ElectricTelegraph: return Subject.RoadsAndSupply;
            case TechId.SeedSelection: return Subject.Farming;
            case TechId.Pottery: return Subject.RoadsAndSupply;
            case TechId.ClayRecords: return Subject.Learning;
            case TechId.GranaryLists: return Subject.Administration;
            case TechId.BronzeMoulds: return Subject.Industry;
            case TechId.HouseholdLevy: return Subject.Organization;
            case TechId.IronPlough: return Subject.Farming;
            case TechId.SaltPreservation: return Subject.RoadsAndSupply;
            case TechId.TownSchools: return Subject.Learning;
            case TechId.Coinage: return Subject.Commerce;
            case TechId.DistrictRolls: return Subject.Administration;
            case TechId.Remounts: return Subject.Mounted;
            case TechId.Aqueducts: return Subject.Governance;
            case TechId.CaravanRoads: return Subject.RoadsAndSupply;
            case TechId.ScholarlyExchange: return Subject.Learning;
            case TechId.StampedWeights: return Subject.Commerce;
            case TechId.LegalCodes: return Subject.Administration;
            case TechId.VeteranSettlements: return Subject.Organization;
            case TechId.Terracing: return Subject.Farming;
            case TechId.Convoys: return Subject.Maritime;
            case TechId.Scriptoria: return Subject.Learning;
            case TechId.FairCharters: return Subject.Commerce;
            case TechId.CircuitJudges: return Subject.Representation;
            case TechId.FrontierDepots: return Subject.RoadsAndSupply;
            case TechId.SeedDrills: return Subject.Farming;
            case TechId.CustomsHouses: return Subject.Maritime;
            case TechId.Gazettes: return Subject.Learning;
            case TechId.DoubleEntry: return Subject.Commerce;
            case TechId.CadastralSurvey: return Subject.Administration;
            case TechId.MusterInspections: return Subject.Organization;
            case TechId.ColdStorage: return Subject.Governance;
            case TechId.RailFreight: return Subject.RoadsAndSupply;
            case TechId.Laboratories: return Subject.Learning;
            case TechId.MachineTools: return Subject.Industry;
            case TechId.Census: return Subject.Administration;
            case TechId.FieldHospitals: return Subject.Organization;

            case TechId.CouncilCharters: case TechId.PublicHearings: return Subject.Representation;
            case TechId.CabinetRules: case TechId.CivilService: case TechId.LocalAudit: return Subject.Administration;
            case TechId.CivilEngineering: case TechId.CropRotation: case TechId.Qanat: case TechId.WaterMill: return Subject.Farming;
            case TechId.BronzeWorking: case TechId.IronTools: case TechId.Industry: case TechId.WaterTurbine: return Subject.Industry;
            case TechId.MarketStandards: case TechId.Banking: case TechId.GuildAccounts: case TechId.PortWarehouses: return Subject.Commerce;
            case TechId.LandSurvey: case TechId.ReliefAdministration: case TechId.PublicHealth: return Subject.Governance;
            case TechId.Printing: case TechId.PublicEducation: case TechId.LendingLibraries: case TechId.LocalSchools: return Subject.Learning;
            case TechId.Roads: case TechId.Logistics: case TechId.Supply: case TechId.SupplyReform: case TechId.GrainStorage: case TechId.GranaryVents: case TechId.RelayFreight: return Subject.RoadsAndSupply;
            case TechId.NavalAdministration: case TechId.Navigation: case TechId.OverseasSettlement: case TechId.CoastalFreight: return Subject.Maritime;
            case TechId.Formations: case TechId.ProfessionalArmy: case TechId.MilitaryAcademy: case TechId.ReserveRolls: case TechId.RotationDrill: return Subject.Organization;
            case TechId.Riding: case TechId.CavalryDoctrine: case TechId.MountedArchery: case TechId.CavalrySignals: return Subject.Mounted;
            case TechId.CrossbowDrill: case TechId.LongbowDrill: case TechId.CrossbowMechanism: return Subject.Ranged;
            case TechId.SiegeEngineering: case TechId.SiegeSurvey: return Subject.Fortifications;
            // Reached for any id not listed, including values outside the enum.
            default: throw new ArgumentOutOfRangeException("id");
            }
        }
    }
}
