/*
 * Drives the app through AppHost: a first start must show the terms screen, and clicking the first
 * footer button must reach the main screen, which stays the only session screen after a restart.
 */
using Gandalf.ViewModels;
using Gandalf.ViewModels.Terms;
using Xunit;

namespace Gandalf.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsTheTermsOfUse()
        {
            using (var app = new AppHost())
                Assert.IsType<TermsViewModel>(app.Current);
        }

        [Fact]
        public void DecliningTheTermsShowsTheMainScreenAgainAfterARestart()
        {
            using (var app = new AppHost())
            {
                app.Execute("set IsScrollAtBottom true");
                app.Execute("Footer.ButtonList[0].Click");
                Assert.IsType<MainViewModel>(app.Current);
                app.Restart();
                // Assert.Single fails unless exactly one screen remains.
                Assert.IsType<MainViewModel>(Assert.Single(app.Session.Screens));
            }
        }
    }
}
