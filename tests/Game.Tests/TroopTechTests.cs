// Jobs H1–H5: the troop catalogue and recruiting, war mobilisation, the technology tree and research,
// played from the start screen through the player's frame loop.
using RiverOfHistory;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Each test starts a paused sandbox game as the default nation. It drives the recruit,
    /// mobilisation and technology panels, and checks game fields read through Play.Get together
    /// with the player's treasury, manpower and research.
    /// </summary>
    public class TroopTechTests
    {
        [Fact]
        public void TroopCatalogueListsTheKindsAndSwitchesTheArtTabs()
        {
            // With pause set, treasury and manpower change only through the clicks.
            var play = new Play().StartSandbox(pause: true);
            play.Click("征兵…");
            Assert.True(play.Shows("兵种图鉴与招募"));
            Assert.True(play.Shows("罗马军团步兵"));
            // 骑乘 appears only after a troop's details are open.
            Assert.False(play.Shows("骑乘"));
            play.ClickExact("蒙古骑射手");
            Assert.Equal(TroopKind.MongolHorseArchers, Play.Get<TroopKind>(play.Game, "_detailTroop"));
            play.Click("骑乘");
            // _troopArt is read as object and compared by its name.
            Assert.Equal("Mounted", Play.Get<object>(play.Game, "_troopArt").ToString());
            Assert.True(play.Shows("点击放大立绘"));
            play.Click("兵模参考");
            Assert.Equal("Model", Play.Get<object>(play.Game, "_troopArt").ToString());
            play.Click("点击放大立绘");
            Assert.True(play.Shows("点击返回详情") && play.Shows("返回兵种详情"));
            play.Click("点击返回详情");
            Assert.True(play.Shows("点击放大立绘"));
            // The exact match picks the 放大立绘 button, not the longer 点击放大立绘 label.
            play.ClickExact("放大立绘");
            Assert.True(play.Shows("返回兵种详情"));
        }

        [Fact]
        public void RecruitingTakesBatchesAndTheChosenKindBecomesTheDefault()
        {
            var play = new Play().StartSandbox(pause: true);
            var dai = play.State.Player;
            play.Click("征兵…");
            // + raises the count to 2 batches. 招募 10k then brings the garrison of province 2 to 14
            // and leaves treasury 10 and manpower 3.
            play.Click("+");
            Assert.True(play.Shows("2 批"));
            play.Click("招募 10k");
            Assert.Equal(14, play.State.Armies.GarrisonRoster(2).Total);
            Assert.Equal(10.0, dai.Treasury, 3);
            Assert.Equal(3, dai.Manpower);
            // Too few men left for another batch: the quote says so and the recruit button is gone.
            Assert.True(play.Shows("人力不足"));
            // No enabled control label starting with 招募 remains in the repaint.
            Assert.DoesNotContain(play.Host.Screen, l => l.Contains("\tenabled\t招募 "));
            play.ClickExact("骑兵");
            // The chosen kind is stored in _recruitKind, and the dropdown then shows cavalry at 35
            // gold.
            play.Click("设为征募兵种");
            Assert.Equal(TroopKind.Cavalry, Play.Get<TroopKind>(play.Game, "_recruitKind"));
            Assert.True(play.Shows("骑兵 · 35 金 ▾"));
        }

        [Fact]
        public void WarMobilisationCallsUpReservesAndReleasesThem()
        {
            var play = new Play().StartSandbox(pause: true);
            var levy = play.State.Armies;
            play.Click("征兵…");
            play.Click("战争动员");
            // With no war, mobilisation is refused with this notice.
            Assert.True(play.Shows("仅在战争期间可动员"));
            play.Host.Key("Escape");
            play.Click("外交");
            // The war is declared through the diplomacy panel, and the second visit to 征兵… allows
            // a call-up.
            play.Click("宣战");
            play.Click("确认宣战");
            play.Host.Key("Escape");
            play.Click("征兵…");
            play.Click("战争动员");
            play.Click("征召 5k");
            Assert.Equal(5, levy.Called);
            Assert.Equal(5, levy.ReserveStrength);
            // One call-up of 5k reaches this round's cap.
            Assert.True(play.Shows("本轮征召已达上限"));
            play.Click("开始分批复员");
            Assert.True(levy.Releasing);
            play.Months(1);
            Assert.Equal(0, levy.Called);
            // After one month of release, Called is 0 and RestMonths stands at 6.
            Assert.Equal(6, levy.RestMonths);
        }

        [Fact]
        public void TechTreeBrowsesErasBranchesCatalogueAndPans()
        {
            var play = new Play().StartSandbox(pause: true);
            play.Click("科技");
            play.Click("全部时代");
            // 全部时代 is stored as -1.
            Assert.Equal(-1, Play.Get<int>(play.Game, "_treeEra"));
            play.Click("民生与治理");
            Assert.Equal(TechnologyTree.Branch.Civilian, TechnologyTree.BranchOf(Play.Get<TechId?>(play.Game, "_techSelected").Value));
            var before = Play.Get<Vector2>(play.Game, "_techScroll");
            // Dragging the tree by (-100, -20) must move _techScroll.
            play.Host.Drag(700, 300, 600, 280);
            Assert.NotEqual(before, Play.Get<Vector2>(play.Game, "_techScroll"));
            play.ClickExact("骑兵战术");
            Assert.Equal(TechId.CavalryDoctrine, Play.Get<TechId?>(play.Game, "_techSelected"));
            play.Click("分类目录");
            play.Host.Click(700, 200);
            play.Host.Type("运费");
            Assert.True(play.Shows("驿站转运　·　中世纪"));
            play.Click("清空");
            play.Host.Click(700, 200);
            play.Host.Type("无此科技");
            Assert.True(play.Shows("未找到匹配科技"));
            play.Click("查看前置路线");
            // 查看前置路线 leaves the catalogue view.
            Assert.False(Play.Get<bool>(play.Game, "_techCatalog"));
        }

        [Fact]
        public void ResearchStartsAndARouteIsDelegated()
        {
            var play = new Play().StartSandbox(pause: true);
            var dai = play.State.Player;
            play.Click("科技");
            play.Click("开始研究");
            // 开始研究 starts 骑兵战术 as the active research and brings the treasury to 12.
            Assert.Equal("骑兵战术", TechnologyTree.Active(dai).Name);
            Assert.Equal(12.0, dai.Treasury, 3);
            play.ClickExact("义仓赈济");
            play.Click("委托研究至此");
            Assert.Equal(TechId.CharityGrain, play.State.Delegation.Goal.Id);
            Assert.True(play.Shows("目标 · 义仓赈济"));
            // The label is matched with its trailing spaces as drawn.
            play.Click("仓窖通风   ");
            Assert.Equal(TechId.GranaryVents, Play.Get<TechId?>(play.Game, "_techSelected"));
            play.Months(1);
            // One month of play adds research months.
            Assert.True(dai.ResearchMonths > 0);
        }
    }
}
