/*
 * Plays the diplomacy panel as a player would and checks both what the screen shows and the game
 * state behind it. Most tests start a sandbox game as 岱, select a map point, open 外交 / 宣战 and
 * press labelled buttons through Play. They then read DiplomacySystem, Maritime or Powers straight
 * from play.State. The order of clicks matters throughout: one action often raises relation or
 * signs a treaty that a later action needs, so reordering steps changes which requests are
 * refused. Two tests instead start a full game from the start screen or another start year, and
 * time only moves when a test runs frames.
 */
using System.Linq;
using RiverOfHistory;
using Xunit;

namespace Game.Tests
{
    // Jobs E: the diplomacy panel, played from the start as 岱 (DAI). Selecting 澜京 (580,460) and pressing
    // 外交 / 宣战 puts 澜国 (LAN) in the first row, whose buttons are the first drawn with their labels.
    public class DiplomacyTests
    {
        /// <summary>A sandbox game as 岱 with the diplomacy panel open on the nation holding the point.</summary>
        static Play DiplomacyWith(float x = 580, float y = 460, string era = null)
        {
            // The era argument is passed through unchanged; no test here sets it.
            var play = new Play().StartSandbox("岱", era);
            // The default point 580,460 is 澜京, so the panel opens on 澜国; tests pass 1780,540 to
            // open it on 汀州国 instead.
            play.At(x, y);
            play.Click("外交 / 宣战");
            return play;
        }

        /// <summary>
        /// Reads play.State.Diplomacy on every call, so each assertion sees the system as it stands
        /// after the preceding clicks.
        /// </summary>
        static DiplomacySystem Dip(Play play) => play.State.Diplomacy;

        [Fact]
        public void GiftPaysGoldForRelation()
        {
            var play = DiplomacyWith();
            Nation dai = play.State.Player;
            // first: true presses the button in the first row, which DiplomacyWith has made 澜国's
            // row.
            play.ClickExact("赠礼", first: true, kind: "Button");
            // One accepted gift sets DAI→LAN relation to exactly 12.
            Assert.Equal(12f, Dip(play).GetRelation("DAI", "LAN"));
            play.ClickExact("赠礼", first: true, kind: "Button");
            // After two gifts the treasury is below the 25-gold price, so the third press has to
            // be refused with the price message.
            Assert.True(dai.Treasury < 25);
            play.ClickExact("赠礼", first: true, kind: "Button");
            Assert.True(play.Shows("赠礼需要 25 金。"));
            // Still 24, two gifts of 12, which proves the refused gift added nothing.
            Assert.Equal(24f, Dip(play).GetRelation("DAI", "LAN"));
        }

        [Fact]
        public void AllianceNeedsRelationAndBreakingItCostsFifty()
        {
            var play = DiplomacyWith();
            // With no treaties yet, the alliance is refused and the message names the relation
            // floor of 40.
            play.ClickExact("同盟", first: true, kind: "Button");
            Assert.True(play.Shows("澜国 暂不接受结盟，关系需达到 40。"));
            // The test relies on the pact, the marriage and one gift of 12 together reaching the
            // 40 the refusal asked for.
            play.ClickExact("互不侵犯", first: true, kind: "Button");
            play.ClickExact("联姻", first: true, kind: "Button");
            play.ClickExact("赠礼", first: true, kind: "Button");
            play.ClickExact("同盟", first: true, kind: "Button");
            Assert.True(Dip(play).IsAllied("DAI", "LAN"));
            // Relation is sampled once the alliance exists, so the penalty for breaking it is
            // measured from that exact value.
            float relation = Dip(play).GetRelation("DAI", "LAN");
            play.ClickExact("断盟", first: true, kind: "Button");
            Assert.False(Dip(play).IsAllied("DAI", "LAN"));
            // Breaking the alliance costs exactly 50 relation.
            Assert.Equal(relation - 50f, Dip(play).GetRelation("DAI", "LAN"));
        }

        [Fact]
        public void RoyalMarriageNeedsTenRelationAndGivesACasusBelli()
        {
            // 1780,540 opens the panel on 汀州国 (TIN).
            var play = DiplomacyWith(1780, 540);
            // Pressed first, marriage is refused because relation is below 10.
            play.ClickExact("联姻", first: true, kind: "Button");
            Assert.True(play.Shows("汀州国 拒绝了联姻（关系需 ≥ 10）。"));
            // The non-aggression pact is the only step between the refusal and the accepted second
            // try, so it is what lifts relation to 10.
            play.ClickExact("互不侵犯", first: true, kind: "Button");
            play.ClickExact("联姻", first: true, kind: "Button");
            Assert.True(Dip(play).HasMarriage("DAI", "TIN"));
            // The marriage alone gives DAI a casus belli against TIN.
            Assert.True(Dip(play).HasCasusBelli("DAI", "TIN"));
        }

        [Fact]
        public void WarIsDeclaredThroughTheDeclarationDialog()
        {
            var play = DiplomacyWith();
            // 宣战 only opens the declaration dialog; no war exists until 确认宣战.
            play.ClickExact("宣战", first: true, kind: "Button");
            Assert.True(play.Shows("向 澜国 宣战"));
            play.Click("收复失地");
            // 澜国 holds none of 岱's former land, so the reconquest goal has no target.
            Assert.True(play.Shows("对方当前领土中没有找到本国旧领地记录。"));
            // Screen lines end with the control's state and then its label, so this matches the
            // confirm button drawn disabled while that goal is picked.
            Assert.Contains(play.Host.Screen, l => l.EndsWith("disabled\t确认宣战"));
            play.Click("争夺省份");
            // Choosing 澜阴 as the disputed province enables confirm; it becomes GoalProvince 11.
            play.Click("澜阴（Lanyin）");
            play.Click("确认宣战");
            War war = Dip(play).WarBetween("DAI", "LAN");
            Assert.NotNull(war);
            Assert.Equal(WarGoal.Province, war.Goal);
            Assert.Equal(11, war.GoalProvince);
            // After the declaration, the screen shows the war and peace section.
            Assert.True(play.Shows("战争、地方秩序与和平条约"));
        }

        [Fact]
        public void BreakingATruceTakesTwoClicksAndCostsStability()
        {
            // An unjustified war on 汀州国 ends when the player accepts its peace offer, which leaves a truce.
            var play = DiplomacyWith(1780, 540);
            Nation dai = play.State.Player;
            // The war is confirmed without picking a goal; per the comment above, this makes it
            // unjustified.
            play.ClickExact("宣战", first: true, kind: "Button");
            play.Click("确认宣战");
            play.Escape();
            play.Click("极速");
            // At top speed, runs ten frames at a time, at most 2000 frames, until any peace offer
            // addressed to DAI exists; the cap ends the wait if none comes.
            for (int i = 0; i < 200 && !play.State.Conflict.Offers.Any(o => o.recipient == "DAI"); i++) play.Host.Frames(10);
            // Pausing stops time while the offer is reached through 战事, the alert and the
            // proposal, then accepted in two steps.
            play.Click("暂停");
            play.Click("战事");
            play.Click("地方警报");
            play.Click("收到和约 · 查看提案");
            play.Click("接受提案");
            play.Click("确认接受和约");
            Assert.True(Dip(play).IsTruce("DAI", "TIN"));
            play.Escape();
            // Escape closed the panel, so 汀州国 is selected again before the panel is reopened.
            play.At(1780, 540);
            play.Click("外交 / 宣战");
            // The first click on 撕约 only warns of the −25 stability cost; AtWar stays false.
            play.ClickExact("撕约", first: true, kind: "Button");
            Assert.True(play.Shows("处于停战期。撕约宣战的代价为稳定 −25"));
            Assert.False(Dip(play).AtWar("DAI", "TIN"));
            // Stability is sampled between the warning and the confirmation, so the drop is
            // measured from the value just before the truce is broken.
            float stability = dai.Stability;
            play.ClickExact("确认撕约", first: true, kind: "Button");
            Assert.True(play.Shows("撕约代价 · 稳定 −25"));
            // Confirming 撕约 leads into the normal declaration dialog, now labelled with the cost,
            // and only its confirm starts the war.
            play.Click("确认宣战");
            Assert.True(Dip(play).AtWar("DAI", "TIN"));
            // Compared to one decimal place because stability is a float.
            Assert.Equal(stability - 25f, dai.Stability, 1);
        }

        [Fact]
        public void VassalsAreTakenByDiplomacyAndReleased()
        {
            var play = DiplomacyWith();
            Nation lan = play.State.Map.GetNation("LAN");
            // While the requirements are unmet, the button reads 附庸(未满) and pressing it leaves
            // OverlordTag empty.
            play.ClickExact("附庸(未满)", first: true, kind: "Button");
            Assert.Equal("", lan.OverlordTag);
            play.Escape();
            // Two 5k levies are raised from the province at 740,260 before the talks resume; the
            // later vassalisation comes only after this and the treaties.
            play.At(740, 260);
            play.Click("征兵…");
            play.Click("招募 5k");
            play.Click("招募 5k");
            play.Escape();
            play.At(580, 460);
            play.Click("外交 / 宣战");
            play.ClickExact("互不侵犯", first: true, kind: "Button");
            play.ClickExact("联姻", first: true, kind: "Button");
            play.ClickExact("派使", first: true, kind: "Button");
            play.Escape();
            play.Click("极速");
            // Thirty frames at top speed pass before the alliance is asked for.
            play.Host.Frames(30);
            play.ClickExact("外交", first: true, kind: "Button");
            play.ClickExact("同盟", first: true, kind: "Button");
            play.Escape();
            play.Click("极速");
            // At most 100 frames in steps of 5, ending once relation with LAN reaches 50.
            for (int i = 0; i < 20 && Dip(play).GetRelation("DAI", "LAN") < 50; i++) play.Host.Frames(5);
            play.ClickExact("外交", first: true, kind: "Button");
            // 外交附庸 makes DAI LAN's overlord without a war.
            play.ClickExact("外交附庸", first: true, kind: "Button");
            Assert.Equal("DAI", lan.OverlordTag);
            play.ClickExact("释放附庸", first: true, kind: "Button");
            Assert.Equal("", lan.OverlordTag);
            // Releasing the vassal clears OverlordTag and shows a confirmation naming 澜国.
            Assert.True(play.Shows("已释放附庸国 澜国。"));
        }

        [Fact]
        public void AWonWarTakesTheEnemyAsVassal()
        {
            // Two provinces of 澜国 taken in battle (澜京, then 澜阴) carry the war score past 50.
            var play = new Play().StartSandbox("岱");
            // These two levies are the army that takes the two provinces.
            play.Click("征兵…");
            play.Click("招募 5k");
            play.Click("招募 5k");
            play.Escape();
            play.At(580, 460);
            play.Click("外交 / 宣战");
            play.ClickExact("宣战", first: true, kind: "Button");
            play.Click("确认宣战");
            play.Escape();
            // A left click at 770,268 and then a right click on 澜京 (button 1) give the order to
            // march.
            play.At(770, 268);
            play.At(580, 460, 1);
            play.Click("极速");
            var map = play.State.Map;
            // Waits, at most 1000 frames, until province 6, the 澜京 of the comment above, belongs
            // to DAI.
            for (int i = 0; i < 100 && map.GetProvinceById(6).OwnerId != "DAI"; i++) play.Host.Frames(10);
            // A drag over 450,350–700,560 and a right click at 540,660 give the second order,
            // toward 澜阴.
            play.Host.Drag(450, 350, 700, 560);
            play.At(540, 660, 1);
            play.Click("极速");
            War war = Dip(play).WarBetween("DAI", "LAN");
            // The same War object is polled; a score of 50 is what the test requires before 收为附庸
            // is pressed.
            for (int i = 0; i < 150 && war.Score < 50; i++) play.Host.Frames(10);
            Assert.True(war.Score >= 50);
            play.ClickExact("外交", first: true, kind: "Button");
            play.ClickExact("收为附庸", first: true, kind: "Button");
            Assert.Equal("DAI", map.GetNation("LAN").OverlordTag);
            // Taking LAN as a vassal also ends the war.
            Assert.False(Dip(play).AtWar("DAI", "LAN"));
        }

        [Fact]
        public void InfoBlockHidesANationsFigures()
        {
            var play = DiplomacyWith();
            // 屏蔽 blocks LAN's figures for this player, and the nation's row label gains （已屏蔽）.
            play.ClickExact("屏蔽", first: true, kind: "Button");
            Assert.True(play.State.IsInfoBlocked("LAN"));
            Assert.Contains(play.Host.Screen, l => l.EndsWith("\t澜国（已屏蔽）"));
            play.Escape();
            play.At(580, 460);
            // Reselecting 澜京 shows the province panel's notice that this nation's army, treasury
            // and tech are hidden.
            Assert.True(play.Shows("（你已单独屏蔽该国的军力/国库/科技）"));
            play.ClickExact("外交", first: true, kind: "Button");
            play.ClickExact("放行", first: true, kind: "Button");
            Assert.False(play.State.IsInfoBlocked("LAN"));
        }

        [Fact]
        public void EnvoyPactAidAndGuaranteeToggle()
        {
            var play = DiplomacyWith();
            var dip = Dip(play);
            // An envoy is tracked by its sender; recalling it leaves EnvoyOf null.
            play.ClickExact("派使", first: true, kind: "Button");
            Assert.Equal("LAN", dip.EnvoyOf("DAI").target);
            play.ClickExact("召回", first: true, kind: "Button");
            Assert.Null(dip.EnvoyOf("DAI"));
            play.ClickExact("互不侵犯", first: true, kind: "Button");
            Assert.True(dip.HasNap("DAI", "LAN"));
            // With the pact in force, the refusal comes only at 确认宣战, not when 宣战 is pressed.
            play.ClickExact("宣战", first: true, kind: "Button");
            play.Click("确认宣战");
            Assert.True(play.Shows("须先解除互不侵犯条约，再宣战。"));
            // 关闭 leaves the dialog, and 外交 reopens the panel where 解除条约 ends the pact.
            play.ClickExact("关闭", first: true, kind: "Button");
            play.ClickExact("外交", first: true, kind: "Button");
            play.ClickExact("解除条约", first: true, kind: "Button");
            Assert.False(dip.HasNap("DAI", "LAN"));
            play.ClickExact("财政援助", first: true, kind: "Button");
            // Aid and guarantees are looked up by the giver; each stop button leaves its lookup
            // null.
            Assert.Equal("LAN", dip.AidFrom("DAI").recipient);
            play.ClickExact("停止援助", first: true, kind: "Button");
            Assert.Null(dip.AidFrom("DAI"));
            play.ClickExact("保障独立", first: true, kind: "Button");
            Assert.Equal("LAN", dip.GuaranteeOf("DAI").beneficiary);
            // The guarantee is also shown on the panel, naming 岱.
            Assert.True(play.Shows("独立由 岱 保障"));
            play.ClickExact("撤回保障", first: true, kind: "Button");
            Assert.Null(dip.GuaranteeOf("DAI"));
        }

        [Fact]
        public void MaritimeTreatiesAndTheCharterPreview()
        {
            var play = DiplomacyWith();
            var sea = play.State.Maritime;
            play.ClickExact("商贸条约", first: true, kind: "Button");
            // A trade treaty needs an alliance or relation 20, and neither exists yet.
            Assert.True(play.Shows("对方拒绝，需同盟或关系达到 20。"));
            // The charter preview opens, but signing is refused until a trade treaty exists.
            play.ClickExact("通商特许", first: true, kind: "Button");
            Assert.True(play.Shows("通商特许 · 澜国"));
            play.Click("签署特许");
            Assert.True(play.Shows("通商特许须先签商贸条约。"));
            // The same four steps that lead to the alliance in the alliance test, after which the
            // trade treaty and port access are accepted.
            play.ClickExact("互不侵犯", first: true, kind: "Button");
            play.ClickExact("联姻", first: true, kind: "Button");
            play.ClickExact("赠礼", first: true, kind: "Button");
            play.ClickExact("同盟", first: true, kind: "Button");
            play.ClickExact("商贸条约", first: true, kind: "Button");
            play.ClickExact("港口通行", first: true, kind: "Button");
            Assert.NotNull(sea.Find("DAI", "LAN", MaritimeTreatyKind.Trade));
            Assert.NotNull(sea.Find("DAI", "LAN", MaritimeTreatyKind.PortAccess));
            play.ClickExact("通商特许", first: true, kind: "Button");
            // 返回 closes the preview without signing, so it must be reopened before signing.
            play.Click("返回");
            Assert.False(play.Shows("通商特许 · 澜国"));
            play.ClickExact("通商特许", first: true, kind: "Button");
            play.Click("签署特许");
            Assert.NotNull(sea.Find("DAI", "LAN", MaritimeTreatyKind.Charter));
            // The signed charter shows the current duty per hundred gold of iron goods.
            Assert.True(play.Shows("现行每百金铁货税"));
        }

        [Fact]
        public void GreatPowersFilterAndPostAndRecallAMission()
        {
            // In 前2999 ten realms stand: 汀 ranks among the eight powers, 砚 and 翠 are the two it may post to.
            var play = new Play();
            // A bronze-age game one year later, played as 汀 (TIN); the counts below depend on that
            // year's ten realms.
            play.Click("沙盒乱斗模式"); play.Click("青铜时代"); play.Click("+1 年"); play.Click("汀"); play.Click("开始游戏");
            play.ClickExact("外交", first: true, kind: "Button");
            play.Click("列强与势力");
            // 汀 stands third, and 10 independent states exist.
            Assert.True(play.Shows("汀　第 3 名　·　独立国家 10"));
            play.Click("可派驻");
            // The 可派驻 filter leaves exactly two rows with a 派驻使团 button.
            Assert.Equal(2, play.Host.Screen.Count(l => l.EndsWith("\t派驻使团")));
            play.Click("欧洲");
            // Under 欧洲 no nation qualifies, so the empty notice shows.
            Assert.True(play.Shows("此范围暂无符合条件的国家"));
            play.Click("亚洲");
            play.ClickExact("派驻使团", first: true, kind: "Button");
            var powers = play.State.Powers;
            // The first posting in 亚洲 goes to YAN, and 改派至此 then moves the mission to CUI.
            Assert.Equal("YAN", powers.Focus("TIN").target);
            play.Click("改派至此");
            Assert.Equal("CUI", powers.Focus("TIN").target);
            play.Click("列强");
            // Under the 列强 filter, exactly 7 label lines end in 列强.
            Assert.Equal(7, play.Host.Screen.Count(l => l.StartsWith("Label") && l.EndsWith("\t列强")));
            // At most 200 frames for the mission to earn its first points with CUI.
            for (int i = 0; i < 40 && powers.Points("TIN", "CUI") == 0; i++) play.Host.Frames(5);
            Assert.True(powers.Points("TIN", "CUI") > 0);
            play.Click("撤回使团");
            // Recalling the mission leaves Focus null.
            Assert.Null(powers.Focus("TIN"));
            play.Click("返回外交");
            Assert.True(play.Shows("邻国 / 相关国家"));
        }

        [Fact]
        public void TiesGraphFocusesRootsLocatesAndNegotiates()
        {
            var play = DiplomacyWith();
            play.ClickExact("互不侵犯", first: true, kind: "Button");
            play.Click("关系图");
            // The graph opens on the pair of the player and the selected nation.
            Assert.True(play.Shows("外交关系图") && play.Shows("岱  与  澜国"));
            // Node buttons carry the nation name and the kind of tie on two lines.
            play.Click("棠\n一般往来");
            Assert.True(play.Shows("岱  与  棠"));
            play.Click("以该国为中心");
            // Centring moves 棠 to the left of the pair caption.
            Assert.True(play.Shows("棠  与  "));
            play.Click("回到本国");
            play.Click("苇\n一般往来");
            play.Click("与该国交涉");
            // 与该国交涉 selects WEI in the game's own field and closes the graph.
            Assert.Equal("WEI", Play.Get<string>(play.Game, "_selNationId"));
            Assert.False(play.Shows("外交关系图"));
            play.Click("关系图");
            play.Click("地图定位");
            // 地图定位 selects a province owned by LAN, the graph's partner nation.
            Assert.Equal("LAN", play.State.Map.GetProvinceById(Play.Get<int>(play.Game, "_selProvId")).OwnerId);
            play.ClickExact("外交", first: true, kind: "Button");
            play.Click("关系图");
            play.Click("返回外交");
            Assert.False(play.Shows("外交关系图"));
            Assert.True(play.Shows("邻国 / 相关国家"));

            // In 前2999 瑶 has five neighbours; pacts with 汀 and 澜 (chosen on the map) make seven ties, two pages.
            var yao = new Play();
            yao.Click("沙盒乱斗模式"); yao.Click("青铜时代"); yao.Click("+1 年"); yao.Click("瑶"); yao.Click("开始游戏");
            // Each point is right-clicked to pick its nation, a pact is signed through its panel,
            // and Escape returns to the map.
            foreach (var (x, y) in new[] { (1846f, 390f), (325f, 300f) })
            {
                yao.At(x, y, 1);
                yao.Click("打开外交面板");
                yao.ClickExact("互不侵犯", first: true, kind: "Button");
                yao.Escape();
            }
            yao.ClickExact("外交", first: true, kind: "Button");
            yao.Click("关系图");
            Assert.True(yao.Shows("第 1 / 2 页 · 7 国"));
            // Seven ties make two pages, and 下一页 on the last page wraps to the first.
            yao.Click("下一页");
            Assert.True(yao.Shows("第 2 / 2 页 · 7 国") && yao.Shows("瑶  与  砚"));
            yao.Click("下一页");
            Assert.True(yao.Shows("第 1 / 2 页 · 7 国"));
        }
    }
}
