// Jobs I1–I15: local governance (DrawDevelopmentPanel and its tabs), played from the start screen
// through the player's frame loop; the capital 岱阳 (2) is selected when the game starts.
using RiverOfHistory;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Each test starts a paused sandbox, so time moves only through Months and Frames, and the
    /// panels act on the selected capital, province 2.
    /// </summary>
    public class GovernanceTests
    {
        /// <summary>The governance window of the selected province on the given tab.</summary>
        static Play Open(Play play, string tab)
        {
            // 建筑 opens the governance window of the selected province, and the tab label picks its
            // page.
            play.Click("建筑");
            play.Click(tab);
            return play;
        }

        /// <summary>
        /// Looks up a province on the live map by its numeric id.
        /// </summary>
        static Province Province(Play play, int id) => play.State.Map.GetProvinceById(id);

        /// <summary>Selects a province of the player through the districts list and starts a market there.</summary>
        static void MarketIn(Play play, string name)
        {
            Open(play, "辖区");
            // District rows begin with the province name and " · ", so the click matches that
            // prefix.
            play.Click(name + " · ");
            play.Click("建设");
            // The first 修建 on this page is taken to start the market the summary speaks of.
            play.ClickExact("修建", first: true);
            // Escape closes the window so the next call starts from the map.
            play.Host.Key("Escape");
        }

        [Fact]
        public void BuildingsAreBuiltCancelledUpgradedAndTheProvinceGoverned()
        {
            var play = new Play().StartSandbox(pause: true);
            var dai = play.State.Player; var dev = play.State.Development; var capital = Province(play, 2);
            Open(play, "建设");
            // The 科研 filter shows research buildings such as 学堂 and hides 集市.
            play.Click("科研");
            Assert.True(play.Shows("学堂 · 未建"));
            Assert.False(play.Shows("集市 · 未建"));
            play.Click("全部");
            play.Click("修建");
            // Under 全部, the first 修建 starts barracks in the capital.
            Assert.Equal((int)BuildingId.Barracks, dev.Construction(capital).building);
            Assert.True(play.Shows("已有工程施工"));
            // The cancel button lies further down the page, so the page is scrolled and given two
            // frames before it is clicked.
            play.Host.Scroll(500, 600, -30);
            play.Host.Frames(2);
            play.Click("取消工程 · 退 11 金");
            Assert.Null(dev.Construction(capital));
            // Cancelling refunds 11 gold; the treasury then stands at 38 of the opening 50, so the
            // barracks had cost 23.
            Assert.Equal(38.0, dai.Treasury, 3);
            play.Host.Scroll(500, 600, 30);
            play.Host.Frames(2);
            play.Click("设议事会");
            Assert.True(dev.HasCouncil(capital));
            play.Click("减税 12 月");
            // Tax relief runs for 12 months on the capital.
            Assert.Equal(12, dev.PolicyMonths(capital));
            play.Click("加征");
            Assert.Equal(Nation.TaxLevel.Surtax, dai.Taxation);
            // Raising to surtax locks the choice, so the next change waits 6 months.
            Assert.True(play.Shows("6 个月后可改"));
            play.ClickExact("修建", first: true);
            play.Months(4);
            // The first 修建 now starts a market, and four months complete it at level 1.
            Assert.Equal(1, dev.ActiveLevel(capital, dai, BuildingId.Market));
            Open(play, "建设");
            play.Click("升级");
            // Upgrading queues the same building at level 2.
            Assert.Equal(2, dev.Construction(capital).level);
        }

        [Fact]
        public void MarketStoresGrainTogglesDutiesAndTakesAndCancelsAPurchaseOrder()
        {
            var play = new Play().StartSandbox(pause: true);
            var dai = play.State.Player; var civil = play.State.Civilians;
            Open(play, "商路");
            play.Click("收储 1 粮");
            // Storing 1 grain raises the capital's reserve to 1.
            Assert.Equal(1f, civil.Snapshot(2).reserve);
            play.Click("收储 1 粮");
            // The second store is refused: it needs 1.5 grain left over, 1 free slot and the
            // money, and the reserve stays at 1.
            Assert.True(play.Shows("需留足 1.5 粮、1 空仓位和收储款。"));
            Assert.Equal(1f, civil.Snapshot(2).reserve);
            play.Click("改为免税");
            Assert.True(dai.DutyFreeGrain);
            play.Click("切换");
            // 切换 moves the export band to 1.
            Assert.Equal(1, dai.ExportBand);
            play.Host.Key("Escape");
            // The purchase order below is signed only after markets in 松岭 and 岱阳 have had four
            // months to build.
            MarketIn(play, "松岭");
            MarketIn(play, "岱阳");
            play.Months(4);
            Open(play, "商路");
            play.Click("签订粮食采购单");
            // The order schedules 6 deliveries, and cancelling clears all 6.
            Assert.Equal(6, civil.Snapshot(2).deliveries);
            play.Click("取消剩余 6 期采购");
            Assert.Equal(0, civil.Snapshot(2).deliveries);
            Assert.True(play.Shows("买方已取消剩余 6 期采购。"));
        }

        [Fact]
        public void StateContractNeedsATreatyRouteAndItsGoodsRule()
        {
            var play = new Play().StartSandbox(pause: true);
            var dai = play.State.Player; var lan = play.State.Map.GetNation("LAN");
            // Relation 20 is set directly so the trade treaty is accepted at once and its message
            // contains 已生效.
            play.State.Diplomacy.AddRelation("DAI", "LAN", 20);
            Assert.Contains("已生效", play.State.Maritime.Propose(dai, lan, MaritimeTreatyKind.Trade));
            // LAN is given a market in province 6, the 澜京 end of the cross-border route checked
            // below.
            play.State.Development.Start(lan, Province(play, 6), ProvinceDevelopment.Buildings[(int)BuildingId.Market]);
            MarketIn(play, "中丘");
            play.Months(4);
            Open(play, "商路");
            Assert.True(play.Shows("跨境陆贸 · 中丘（Zhongqiu） → 澜京"));
            play.ClickExact("铁");
            // Iron is refused unless the receiving province has a working workshop; grain is then
            // chosen.
            Assert.True(play.Shows("铁料供应要求收货省有运作中的工坊"));
            play.ClickExact("粮食");
            // The store click only runs when province 7 holds at least 3 grain.
            if (play.State.Civilians.Snapshot(7).grain >= 3) play.Click("收储 1 粮");
            // Relation is sampled before signing so the penalty for breaking the contract is
            // measured exactly.
            float relation = play.State.Diplomacy.GetRelation("DAI", "LAN");
            play.Click("签订国家合同 · 粮食保供");
            var cell = play.State.Civilians.Snapshot(7);
            Assert.True(cell.stateContract);
            Assert.Equal(6, cell.deliveries);
            play.Click("解约 粮食保供");
            // Breaking the grain contract costs 8 relation with LAN.
            Assert.Equal(relation - 8, play.State.Diplomacy.GetRelation("DAI", "LAN"));
        }

        [Fact]
        public void TradeLedgerListsDeliveriesAndFilters()
        {
            var play = new Play().StartSandbox(pause: true);
            MarketIn(play, "松岭");
            MarketIn(play, "岱阳");
            play.Months(4);
            Open(play, "商路");
            play.Click("签订粮食采购单");
            play.Months(1);
            Open(play, "商路");
            play.Click("收支账本");
            // One month after signing, the ledger holds exactly one delivery.
            Assert.Single(play.State.Trade.Ledger);
            Assert.True(play.Shows("所列 1 笔"));
            play.Click("范围 · 全国往来");
            // Each filter button cycles its label, which is what the two checks read.
            Assert.True(play.Shows("范围 · 本省往来"));
            play.Click("全部交割");
            Assert.True(play.Shows("仅看欠交"));
        }

        [Fact]
        public void TransportWorksBuildARoad()
        {
            var play = new Play().StartSandbox(pause: true);
            Open(play, "商路");
            play.Click("交通建设");
            play.Click("道路 · 12 金 / 2 月");
            // The road from province 2 to 3 is only a work in progress until two months pass; 12
            // gold leaves 38 of the opening 50.
            Assert.Equal(LinkKind.Road, play.State.Transport.Find(2, 3).work);
            Assert.Equal(38.0, play.State.Player.Treasury, 3);
            play.Months(2);
            Assert.Equal(LinkKind.Road, play.State.Transport.Find(2, 3).built);
            Open(play, "商路");
            play.Click("交通建设");
            // The built road is listed against 北原, and there is no river crossing.
            Assert.True(play.Shows("北原　陆路　道路"));
            Assert.True(play.Shows("无跨河路线"));
        }

        [Fact]
        public void ReliefFillsTheGranaryAndCoolsDown()
        {
            var play = new Play().StartSandbox(pause: true);
            Open(play, "民生");
            play.Click("地方赈济");
            // Relief costs 13 gold (50 to 37) and leaves 5 grain in the capital.
            Assert.Equal(37.0, play.State.Player.Treasury, 3);
            Assert.Equal(5f, play.State.Civilians.Snapshot(2).grain);
            Assert.True(play.Shows("赈济冷却剩 6 月"));
            // A live button's Screen line ends in \tenabled\t and its label, so its absence means
            // relief is on cooldown.
            Assert.DoesNotContain(play.Host.Screen, l => l.EndsWith("\tenabled\t地方赈济"));
        }

        [Fact]
        public void AssemblyRaisesAClassAndWaits()
        {
            var play = new Play().StartSandbox(pause: true);
            Open(play, "阶级");
            play.Click("召开议事");
            // The assembly lifts military support to 60, costs 8 gold and locks the next one for 8
            // months.
            Assert.Equal(60f, play.State.Civilians.Snapshot(2).opinion.Support(SocialClass.Military));
            Assert.Equal(42.0, play.State.Player.Treasury, 3);
            Assert.True(play.Shows("本省议事还需等候 8 月"));
        }

        [Fact]
        public void PetitionIsRaisedAnsweredAndRunsItsTerm()
        {
            var play = new Play().StartSandbox(pause: true);
            Open(play, "财政");
            // The tax is raised to 120% first; no petition shows yet, and a merchant petition for
            // tax relief is expected one month later.
            play.Click("加征 · 120%");
            play.Click("阶级");
            Assert.True(play.Shows("地方请愿 · 暂无请愿"));
            play.Months(1);
            Open(play, "阶级");
            Assert.True(play.Shows("地方请愿 · 商人减税"));
            play.Click("批准请愿");
            // Approving the petition leaves a nonzero petitionKind on the capital.
            Assert.NotEqual(0, play.State.Civilians.Snapshot(2).petitionKind);
            play.Months(3);
            Open(play, "阶级");
            Assert.True(play.Shows("履约期满"));
            // Three months on, the term is served and merchant support stands above 50.
            Assert.True(play.State.Civilians.Snapshot(2).opinion.Support(SocialClass.Merchants) > 50f);
        }

        [Fact]
        public void TreasuryPageSetsTaxAndReserveAndLinksToProvinces()
        {
            var play = new Play().StartSandbox(pause: true);
            // The top-bar button carries the treasury figure, which opens the national finance
            // page.
            play.Click("国库 50");
            Assert.True(play.Shows("国家财政 · 国库 50.00 金"));
            play.Click("轻税 · 85%");
            Assert.Equal(Nation.TaxLevel.Light, play.State.Player.Taxation);
            play.Click("50 金");
            // 50 金 sets the event reserve to 50.
            Assert.Equal(50, play.State.Events.Reserve);
            play.Months(2);
            play.Click("国库");
            play.Click("云泽（Yunze）");
            // Clicking 云泽 selects province 8 and opens its welfare page.
            Assert.Equal(8, Play.Get<int>(play.Game, "_selProvId"));
            Assert.Equal("Welfare", Play.Get<object>(play.Game, "_developmentPage").ToString());
        }

        [Fact]
        public void LocalEventSettingsChangeCadenceAndOverduePolicy()
        {
            var play = new Play().StartSandbox(pause: true);
            play.Click("事件设置");
            Assert.True(play.Shows("地方事件 · 发生频率"));
            play.Click("稀少");
            Assert.Equal(1, play.State.Events.Cadence);
            // 稀少 sets cadence 1, with events at least 180 seconds apart.
            Assert.True(play.Shows("至少间隔 180 秒"));
            play.Click("点击改为拨款");
            // The overdue-policy toggle switches to paying automatically.
            Assert.True(play.State.Events.AutoInvest);
        }

        [Fact]
        public void NationalPolicyIsAdoptedAndHoldsItsTerm()
        {
            var play = new Play().StartSandbox(pause: true);
            Open(play, "政策");
            // The first 施行 adopts the agricultural policy.
            play.ClickExact("施行", first: true);
            Assert.Equal(NationalPolicy.Agriculture, play.State.Player.Policy);
            Assert.True(play.Shows("国家政策 · 劝课农桑"));
            // The other unlocked policy now shows why it cannot start.
            Assert.True(play.Shows("还需执行 12 月"));
        }

        [Fact]
        public void CivicReformPassesByVoteAndNeedsTheMoney()
        {
            var play = new Play().StartSandbox(pause: true);
            var dai = play.State.Player;
            Open(play, "改革");
            // Adding the local concession lets reform 0 pass the vote; its 24-gold cost leaves 26.
            play.Click("点击加入地方让步");
            play.Click("表决并施行");
            Assert.True(CivicReforms.Passed(dai, 0));
            Assert.Equal(26.0, dai.Treasury, 3);
            play.Click("地方公仓");
            // 地方公仓 costs 30, more than the 26 left, so its vote button is not enabled.
            Assert.True(play.Shows("施行费 30 金 · 财政不足"));
            Assert.DoesNotContain(play.Host.Screen, l => l.EndsWith("\tenabled\t表决并施行"));
        }

        [Fact]
        public void AnnualReportShowsTheYearAndJumpsToItsItems()
        {
            var play = new Play().StartSandbox(pause: true);
            play.Click("科技");
            play.ClickExact("仓窖通风");
            // The tech is researched over the next three months so the annual report lists it.
            play.Click("开始研究");
            play.Months(3);
            MarketIn(play, "松岭");
            MarketIn(play, "岱阳");
            play.Months(4);
            Open(play, "商路");
            play.Click("签订粮食采购单");
            // Runs to the start of the next year: from month m it takes 12 − m + 1 months, so from
            // month 8 it takes 5.
            play.Months(12 - play.State.Time.Month + 1);
            Open(play, "国情");
            // The report covers months 1 to 12 of 1444.
            Assert.True(play.Shows("岱 · 1444 年国情报告 · 1 至 12 月"));
            play.Click("完成 1 项科技 · 仓窖通风");
            // Clicking the report item selects the tech in the game's own field and shows it as
            // done.
            Assert.Equal(TechId.GranaryVents, Play.Get<TechId?>(play.Game, "_techSelected"));
            Assert.True(play.Shows("仓窖通风 · ✓ 已完成"));
            play.Host.Key("Escape");
            Open(play, "国情");
            // The largest-delivery item opens the trade ledger on 岱阳.
            play.Click("最大一笔到货 · 岱阳（Daiyang）");
            Assert.True(Play.Get<bool>(play.Game, "_showTradeLedger"));
            Assert.True(play.Shows("岱阳（Daiyang） · 本国货物交割"));
        }

        [Fact]
        public void DistrictsAreGroupedGovernedAndFiltered()
        {
            var play = new Play().StartSandbox(pause: true);
            var civil = play.State.Civilians; var dai = play.State.Player;
            Open(play, "辖区");
            // At the start, one district holds all five provinces.
            Assert.True(play.Shows("全国 1 辖区 · 5 地"));
            int seat = civil.Seat(2);
            // Every owned province shares the capital's seat.
            Assert.All(dai.OwnedProvinceIds, id => Assert.Equal(seat, civil.Seat(id)));
            play.Click("民政总督");
            Assert.Equal(Governor.Steward, civil.Office(seat));
            play.Click("辖区新建 1 座 · 20 金");
            // Building one in the district costs 20 gold and starts a granary in the capital.
            Assert.Equal((int)BuildingId.Granary, play.State.Development.Construction(Province(play, 2)).building);
            play.Click("自治 24 月 · 5 地");
            // Autonomy gives all five provinces 24 months of policy.
            Assert.All(dai.OwnedProvinceIds, id => Assert.Equal(24, play.State.Development.PolicyMonths(Province(play, id))));
            play.Click("全部状态 ↻");
            // Each filter button cycles its label; under the first shown, no region matches.
            Assert.True(play.Shows("没有符合条件的地区"));
            play.Click("缺粮或低控 ↻");
            play.Click("选择辖区");
            // Picking the district changes the scope label to 本辖区.
            play.Click("代管区 · 5 地");
            Assert.True(play.Shows("本辖区 ↻"));
            play.Click("民生");
            // 民生 opens the welfare page of the governance window.
            Assert.Equal("Welfare", Play.Get<object>(play.Game, "_developmentPage").ToString());
        }

        [Fact]
        public void RoyalHouseSetsSuccessionAndSeatsAnAdvisor()
        {
            var play = new Play().StartSandbox(pause: true);
            var dai = play.State.Player;
            Open(play, "王室");
            Assert.True(play.Shows("岱本家"));
            play.Click("仅限本国旁支");
            // The succession choice is stored on RoyalHouse.Ensure's record for 岱.
            Assert.True(RoyalHouse.Ensure(play.State, dai).domesticOnly);
            play.Click("人物");
            // A talent has to be found on the people page before anyone can be appointed on the
            // royal page.
            play.Click("寻访人才");
            play.Click("王室");
            play.Click("任命");
            Assert.Equal(dai.Talents.known[0].id, dai.Advisor);
            // After the appointment, the advisor cannot be changed until next month.
            Assert.True(play.Shows("次月可改任"));
        }

        [Fact]
        public void PeoplePageSeeksFiltersAppointsAndDismisses()
        {
            var play = new Play().StartSandbox(pause: true);
            var dai = play.State.Player;
            Open(play, "人物");
            play.Click("寻访人才 · 8 金");
            Assert.Single(dai.Talents.known);
            // Seeking costs 8 gold (50 to 42) and finds exactly one talent.
            Assert.Equal(42.0, dai.Treasury, 3);
            string first = dai.Talents.known[0].Profile.Effect;
            Assert.False(string.IsNullOrEmpty(first));
            Assert.True(play.Shows("任职效果") && play.Shows(first));
            // After one search, the seek button is no longer enabled.
            Assert.DoesNotContain(play.Host.Screen, l => l.Contains("\tenabled\t寻访人才"));
            play.Click("来投");
            Assert.True(play.Shows("暂无人才来投"));
            play.Click("全部人物");
            // 1000,158 is the people search box; an unknown name shows the empty notice.
            play.Host.Click(1000, 158);
            play.Host.Type("无此人");
            Assert.True(play.Shows("未查到匹配的人物"));
            play.Click("清空");
            play.Click("任命顾问");
            Assert.Equal(dai.Talents.known[0].id, dai.Advisor);
            // The advisor is dismissed only after a month has passed.
            play.Months(1);
            Open(play, "人物");
            play.Click("卸任");
            Assert.True(string.IsNullOrEmpty(dai.Advisor));
            // Five months on, a second talent of another office shows its own effect, and both on the royal house rows.
            play.Months(4);
            Open(play, "人物");
            play.Click("寻访人才 · 8 金");
            string second = dai.Talents.known[dai.Talents.known.Count - 1].Profile.Effect;
            Assert.NotEqual(first, second);
            Assert.True(play.Shows(second));
            play.Click("王室");
            // The royal rows show each effect after the year.
            Assert.True(play.Shows("年　" + first) && play.Shows("年　" + second));
        }
    }
}
