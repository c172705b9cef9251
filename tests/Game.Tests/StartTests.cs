using Xunit;

namespace Game.Tests
{
    public class StartTests
    {
        [Fact]
        public void BootShowsTheStartScreenWithTheWorldsNations()
        {
            var play = new Play();
            Assert.True(play.Shows("历史长河"));
            Assert.True(play.Shows("史实旁观模式"));
            play.Click("沙盒乱斗模式");
            Assert.True(play.Shows("岱 5"));
        }

        [Fact]
        public void SandboxGameStartsAndTimeRuns()
        {
            var play = new Play().StartSandbox();
            Assert.Equal("DAI", play.State.Player.Id);
            long month = play.State.Time.TotalMonths;
            play.Click("中速");
            play.Host.Frames(240);
            Assert.True(play.State.Time.TotalMonths > month);
        }
    }
}
