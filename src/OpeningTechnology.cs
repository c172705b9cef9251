/*
 * Works out each nation's starting technologies for an era: a cumulative common base that every
 * nation shares, plus two bonus technologies from a focus. The static constructor builds the base
 * and a name summary for each era once, from Foundations and TechnologyTree. For picks the focus
 * from a fixed list of nation ids, or else from the terrain and trade goods of the nation's
 * provinces. Describe combines the focus, the two bonus names and the era summary into display
 * text.
 */
using System;
using System.Text;
using UnityEngine;

namespace RiverOfHistory
{
    /// <summary>A transparent opening-technology package.</summary>
    public static class OpeningTechnology
    {
        /// <summary>
        /// The enum order indexes both Labels and the rows of Choices, so all three must stay in
        /// the same order.
        /// </summary>
        public enum Focus
        {
            Agrarian, Artisan, Commerce, Maritime, Frontier, Civil, Scholar, Pastoral
        }

        static readonly string[] Labels =
            { "农田水利", "工坊制造", "商路经营", "海运贸易", "边防军务", "地方行政", "典籍教育", "草原驿路" };

        /// <summary>
        /// Each row is one era, and the row count sets the size of Shared and Summary; Choices
        /// needs two columns per row.
        /// </summary>
        static readonly TechId[][] Foundations = {
            new[] { TechId.BronzeWorking, TechId.SeedSelection, TechId.Formations,
                    TechId.GrainStorage, TechId.ClayRecords, TechId.ClaySeals, TechId.Pottery },
            new[] { TechId.IronTools, TechId.Coinage, TechId.Riding, TechId.HouseholdLevy,
                    TechId.SaltPreservation, TechId.TownSchools, TechId.DistrictRolls, TechId.IronPlough },
            new[] { TechId.Roads, TechId.MarketStandards, TechId.VeteranSettlements,
                    TechId.ReliefAdministration, TechId.CouncilCharters, TechId.BridgeMasonry },
            new[] { TechId.Logistics, TechId.GuildAccounts, TechId.CommunityMilitia,
                    TechId.RelayFreight, TechId.LocalSchools, TechId.PublicHearings, TechId.CropRotation },
            new[] { TechId.Printing, TechId.Banking, TechId.RotationDrill,
                    TechId.Supply, TechId.Gazettes, TechId.CabinetRules },
            new[] { TechId.Industry, TechId.MachineTools, TechId.FieldHospitals,
                    TechId.RailFreight, TechId.PublicEducation, TechId.CivilService }
        };

        /// <summary>
        /// Each entry is cumulative, so a later era's mask contains every earlier era's mask.
        /// </summary>
        static readonly TechBits[] Shared = new TechBits[Foundations.Length];
        static readonly string[] Summary = new string[Foundations.Length];

        // Two technologies per era for each focus.
        static readonly TechId[,] Choices = {
            { TechId.FloodCalendar, TechId.VillageWells, TechId.SurveyCord, TechId.Qanat,
              TechId.WaterMill, TechId.Aqueducts, TechId.Terracing, TechId.GranaryVents,
              TechId.CivilEngineering, TechId.SeedDrills, TechId.ExtensionColleges, TechId.ColdStorage },
            { TechId.BronzeMoulds, TechId.ScribeSchools, TechId.StoneWorkshops, TechId.DyeVats,
              TechId.SpanTemplates, TechId.StateIron, TechId.BridgeHoists, TechId.Scriptoria,
              TechId.OpticalGlass, TechId.DoubleEntry, TechId.HeatEngines, TechId.Laboratories },
            { TechId.RationAccounts, TechId.GranaryLists, TechId.PackStations, TechId.BimetalCoinage,
              TechId.CaravanRoads, TechId.RoadMarkets, TechId.FairCharters, TechId.CaravanWells,
              TechId.DepositNotes, TechId.TradeGazetteers, TechId.CanalFreight, TechId.Geodesy },
            { TechId.ReedBoats, TechId.RationAccounts, TechId.PublicWeighing, TechId.PackStations,
              TechId.Pilots, TechId.StampedWeights, TechId.Navigation, TechId.FairCharters,
              TechId.NavalAdministration, TechId.SeaCharts, TechId.CanalFreight, TechId.HeatEngines },
            { TechId.HouseholdLevy, TechId.GranaryLists, TechId.Remounts, TechId.GravelBeds,
              TechId.FrontierFarms, TechId.RelayPosts, TechId.FrontierDepots, TechId.CavalryDoctrine,
              TechId.ReserveRolls, TechId.WarOffice, TechId.MilitaryAcademy, TechId.Census },
            { TechId.OfficialSeals, TechId.GranaryLists, TechId.Satrapies, TechId.RoyalCouriers,
              TechId.LegalCodes, TechId.TransitGranaries, TechId.Secretariats, TechId.CircuitJudges,
              TechId.LocalAudit, TechId.CadastralSurvey, TechId.Census, TechId.OpenExams },
            { TechId.ScribeSchools, TechId.OfficialSeals, TechId.TabletLibrary, TechId.Abacus,
              TechId.ScholarlyExchange, TechId.Aqueducts, TechId.Scriptoria, TechId.StarTables,
              TechId.PrintedEditions, TechId.RoyalFellowships, TechId.TeachersColleges, TechId.PublicMuseums },
            { TechId.HouseholdLevy, TechId.FloodCalendar, TechId.Remounts, TechId.PackStations,
              TechId.RelayPosts, TechId.CaravanRoads, TechId.CavalryDoctrine, TechId.CaravanWells,
              TechId.CavalrySignals, TechId.SupplyReform, TechId.MilitaryAcademy, TechId.Geodesy }
        };

        static OpeningTechnology()
        {
            // This mask is never reset between eras, which is what makes each Shared entry include
            // all earlier ones.
            TechBits previous = 0;
            for (int era = 0; era < Foundations.Length; era++)
            {
                // Each foundation technology adds its whole PathMask, not only its own bit.
                foreach (TechId id in Foundations[era])
                    previous |= TechnologyTree.PathMask(id);
                // This is a single pass in ResearchOrder. A node is added only if it is from an
                // earlier era, is not Military, and already has every PathMask bit other than its
                // own. A node that becomes eligible only after a later node is added stays out.
                // For era 0, no node qualifies.
                foreach (TechnologyTree.Node n in TechnologyTree.ResearchOrder)
                {
                    if ((int)n.Era < era &&
                        TechnologyTree.BranchOf(n.Id) != TechnologyTree.Branch.Military &&
                        (TechnologyTree.PathMask(n.Id) & ~TechnologyTree.Bit(n.Id) & ~previous) == 0)
                        previous |= TechnologyTree.Bit(n.Id);
                }
                Shared[era] = previous;
                var sb = new StringBuilder();
                // The summary lists only nodes of exactly this era that are in the mask, joined by
                // "、", so an era with none gives an empty string.
                foreach (TechnologyTree.Node n in TechnologyTree.Nodes)
                    if ((int)n.Era == era && TechnologyTree.Has(previous, n.Id)) { if (sb.Length > 0) sb.Append("、"); sb.Append(n.Name); }
                Summary[era] = sb.ToString();
            }
        }

        /// <summary>
        /// The era value must be within 0–5 to index the six built entries.
        /// </summary>
        public static TechBits Common(Era era) => Shared[(int)era];
        public static TechBits Bonus(Focus focus, Era era)
        {
            // Columns are paired by era; for example, era 2 reads columns 4 and 5. If both columns
            // held the same technology, the result would have a single bit.
            int i = (int)era * 2;
            return TechnologyTree.Bit(Choices[(int)focus, i]) | TechnologyTree.Bit(Choices[(int)focus, i + 1]);
        }

        public static Focus For(Nation nation, WorldMap map)
        {
            // A listed nation id always decides the focus, whatever provinces the nation holds.
            switch (nation.Id)
            {
                case "EGYPT": case "KHMER": case "CHOLA": case "INCA": case "CUSCO":
                case "MAUR": case "GUPTA": case "VIET": case "DAIVIET_MEDIEVAL":
                case "BENGA": return Focus.Agrarian;
                case "SONG": case "BRITAIN": case "GERMANY": case "TUSCAN":
                case "JAPAN": case "TOKU": case "SHANG": return Focus.Artisan;
                case "MALI": case "SONGH": case "MUGHA": case "CARTH":
                case "AKSUM": case "MAJAP": case "MAMEL": case "LYDIA": return Focus.Commerce;
                case "PHOE": case "PORTU": case "ENGLA": case "HOLLA": case "DENMA":
                case "NORWA": case "VENIC": case "PISA": case "HAWAII":
                case "TONGA_TUPOU": return Focus.Maritime;
                case "TANG": case "ROMANEMP": case "PRUSS": case "ASSY": case "OTTOM":
                case "RUSSI": return Focus.Frontier;
                case "CHINAMING": case "QING": case "HAND": case "QINQI":
                case "BABYLO": case "ACHMD": case "FRANCE": case "HABSB":
                case "BYZAN": return Focus.Civil;
                case "ABBASID": case "HEIAN": case "KOREA": case "GORYEO":
                case "PTOLEMY": case "GREEK": case "TIMUR": case "FATIM":
                    return Focus.Scholar;
                case "MONGOL": case "YUAN": case "XIONGNU": case "KUSH":
                case "PARTHIA": case "SELJUK":
                    return Focus.Pastoral;
            }
            int coast = 0, farm = 0, craft = 0, dry = 0, steppe = 0, hill = 0, total = 0;
            // Missing and sea provinces are skipped, but total below still counts every owned id,
            // so they lower each share. A province can add to several tallies at once.
            foreach (int pid in nation.OwnedProvinceIds)
            {
                Province p = map.GetProvinceById(pid);
                if (p == null || p.IsSea) continue;
                if (p.IsCoastal) coast++;
                if (p.TradeGood == "grain" || p.Terrain == "farmlands") farm++;
                if (p.TradeGood == "iron" || p.TradeGood == "copper" || p.TradeGood == "cloth") craft++;
                if (p.Terrain == "steppe") steppe++;
                if (p.Terrain == "drylands" || p.Terrain == "desert" || p.Terrain == "coastal_desert") dry++;
                if (p.Terrain == "hills" || p.Terrain == "mountain" || p.Terrain == "mountains") hill++;
            }
            total = nation.OwnedProvinceIds.Count;
            // A nation with no provinces gets Civil and so avoids the ratio tests.
            if (total == 0) return Focus.Civil;
            // The tests run in a fixed order and the first match wins. For example, 12 provinces
            // with 4 steppe and 8 coastal give Pastoral, because 4×3 ≥ 12 is checked before the
            // coastal test.
            if (steppe * 3 >= total) return Focus.Pastoral;
            if (coast * 2 >= total) return Focus.Maritime;
            // Crafting needs only a quarter of the provinces, while farm, dry and steppe need a
            // third and coast and hill need half.
            if (craft * 4 >= total) return Focus.Artisan;
            if (farm * 3 >= total) return Focus.Agrarian;
            if (dry * 3 >= total) return Focus.Commerce;
            if (hill * 2 >= total) return Focus.Frontier;
            return Focus.Civil;
        }

        public static string Describe(Nation n, WorldMap map, Era era)
        {
            // For runs again here, so the text always reflects the current province holdings.
            int e = (int)era, f = (int)For(n, map);
            string a = TechnologyTree.Get(Choices[f, e * 2]).Name;
            string b = TechnologyTree.Get(Choices[f, e * 2 + 1]).Name;
            // Shared[e].Count counts the whole cumulative mask, including earlier eras, while
            // Summary lists only this era's names.
            return "本国专长 · " + Labels[f] + "\u3000" + a + "、" + b + "\n" +
                   string.Format("各国共有 {0} 项（含往代）\n本时代基础 · {1}", Shared[e].Count, Summary[e]);
        }
    }
}
