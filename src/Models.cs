/*
 * Declares the game's shared value types: enums for technologies, eras, buildings, troops,
 * governors, goals, policies, treaties, intents, classes, events, factions and link kinds. It also
 * defines small data structs for nations, history hits and communities, none of which has any
 * behaviour.
 */
using System;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>
    /// Members take ascending integer values in declaration order. Inserting or reordering one
    /// changes the number of every later member, including any values already stored.
    /// </summary>
    public enum TechId
    {
        BronzeWorking, Formations, IronTools, Riding, Roads, ProfessionalArmy,
        Logistics, CavalryDoctrine, MountedArchery, CrossbowDrill, LongbowDrill, Printing,
        Supply, Industry, MilitaryAcademy, SiegeEngineering, CivilEngineering, NavalAdministration,
        SupplyReform, CavalrySignals, CrossbowMechanism, SiegeSurvey, GrainStorage, LandSurvey,
        CropRotation, ReliefAdministration, MarketStandards, PublicHealth, Banking, PublicEducation,
        Navigation, OverseasSettlement, Qanat, WaterMill, WaterTurbine, GranaryVents, GuildAccounts,
        CoastalFreight, LendingLibraries, ReserveRolls, CouncilCharters, PublicHearings, CabinetRules, CivilService,
        PortWarehouses, LocalSchools, RelayFreight, RotationDrill, LocalAudit,
        SeedSelection, Pottery, ClayRecords, GranaryLists, BronzeMoulds, HouseholdLevy, IronPlough, SaltPreservation, TownSchools,
        Coinage, DistrictRolls, Remounts, Aqueducts, CaravanRoads, ScholarlyExchange, StampedWeights, LegalCodes, VeteranSettlements,
        Terracing, Convoys, Scriptoria, FairCharters, CircuitJudges, FrontierDepots, SeedDrills, CustomsHouses, Gazettes,
        DoubleEntry, CadastralSurvey, MusterInspections, ColdStorage, RailFreight, Laboratories, MachineTools,
        Census, FieldHospitals, FloodCalendar, BrickKilns, VillageWells, SurveyCord, Abacus, PackStations, ArchiveRooms,
        PublicBaths, BridgeMasonry, StarTables, CharityGrain, PaperMills, OpticalGlass, ScientificPress, CanalLocks,
        AnalyticalEngine, SanitaryStatistics, ElectricTelegraph, ClaySeals, SiltFields, ReedBoats, TabletLibrary, Cisterns,
        CaravanBells, SurveyGeometry, LibraryPatrons, Pilots, Observatories, MerchantLetters, CaravanWells, SeaCharts,
        ScientificSocieties, DecimalReckoning, OpenExams, HeatEngines, Geodesy, FieldBanks, WarehouseSeals, LinenWeaving,
        QuayStones, GravelBeds, CropAlmanacs, PublicWeighing, LocalScriveners, RelayPosts, SpanTemplates, CivicClinics,
        TransitGranaries, MovableType, CropManuals, BridgeHoists, SailingGuides, LockSurvey, SeaClocks,
        HerbalCompendia, TradeGazetteers, SteamDredging, PublicNursing, ExtensionColleges, PortSchedules,
        ScribeSchools, WellGardens, RiverWharves, CanalCisterns, RoyalCouriers, StoneWorkshops, EdictPillars,
        TempleSchools, RoadMarkets, ReservoirChains, CaravanLibraries, MountainStores, PrintedEditions,
        EnvoySchools, TidalRegisters, TeachersColleges, WeatherStations, PostalUnion, CraftApprentices,
        VillageTeaching, DyeVats, CivicInfirmaries, TranslationHouses, RoyalFellowships, PublicMuseums,
        RationAccounts, ArmyScribes, OfficialSeals, BimetalCoinage, DecimalRanks, Satrapies, StateIron,
        FrontierFarms, ProvincialInspectors, PaperCurrency, CommunityMilitia, Secretariats,
        DepositNotes, WarOffice, ParliamentaryTax, CanalFreight, ShortService, FranchiseReform
    }

    /// <summary>
    /// As a struct, a NationDef is copied on assignment, so changing a copy leaves the original
    /// untouched.
    /// </summary>
    public struct NationDef
    {
        public string Id, NameZh, NameEn, Government, Culture;
        public Color Color;
        public int Capital;
        public bool Indigenous;
    }

    /// <summary>
    /// Values rise in declaration order, so comparisons such as &lt; follow the order listed here.
    /// </summary>
    public enum Era { Bronze, IronAge, Classical, Medieval, EarlyModern, Modern }
    public enum BuildingId
    {
        Market, Workshop, Harbor, School, Academy, Printworks, Training, Barracks, Office,
        Outpost, Fort, Walls, CoastalWorks, Granary, Arsenal, BridgeStation, Caravanserai, Shipyard,
        EngineerCamp, Irrigation
    }
    public enum TroopKind { Infantry, Archers, Cavalry, TangCavalry, MongolHorseArchers, SongCrossbow, EnglishLongbow, RomanLegionary }
    /// <summary>
    /// None comes first, so it is the default value of any unset Governor field. The same holds for
    /// WarGoal, IntegrationPolicy and NationalPolicy.
    /// </summary>
    public enum Governor { None, Steward, Magistrate }
    public enum WarGoal { None, Province, Reconquest, Reparations, Withdrawal, TradeCharter }
    public enum IntegrationPolicy { None, TaxRelief, Autonomy }
    public enum NationalPolicy { None, Agriculture, Scholarship, Reserves }
    public enum MaritimeTreatyKind { Trade, PortAccess, Charter }
    public enum CampaignIntent { Reserve, Guard, Advance, Siege, Retreat }

    public enum SocialClass { Farmers, Artisans, Merchants, Scholars, Gentry, Military }
    public enum SandboxEventKind { Harvest, Drought, Caravan, Scholars, Refugees }
    /// <summary>
    /// None is 0 and therefore the default, as it is for LinkKind.
    /// </summary>
    public enum RebelFaction { None, Peasants, Separatists, Nobles, Mutiny }

    public enum LinkKind { None, Road, Bridge, Canal }

    /// <summary>
    /// A struct holding two indices and a text, copied by value like the other records here.
    /// </summary>
    public struct HistoryHit
    {
        public int DocIndex, LineIndex;
        public string Text;
    }

    /// <summary>
    /// [Serializable] lets Unity serialize the public fields. Their lowercase names are what the
    /// serialized form uses, so renaming a field changes or breaks stored data.
    /// </summary>
    [Serializable]
    public struct Community
    {
        public string religion;
        public int origin;
        public float share;
        public long month;
        public bool migration;
    }
}
