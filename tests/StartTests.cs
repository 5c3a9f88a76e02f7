/*
 * Checks that starting a Session brings the plugin up: the load announcement is spoken first, the
 * probe and every handler group log their install without an error line, and an unsupported engine
 * locale gets announced.
 */
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginStartsHooksEveryHandlerAndFollowsTheEngineLocale()
    {
        using (var session = new Session())
        {
            Assert.Equal("声韵之恋无障碍模组已加载。", session.Spoken.First());
            Assert.True(session.Logged("native patch probe callback executed successfully"));
            // The leading "] " means each group name must follow a closing bracket, so a name
            // inside another message does not count.
            foreach (var name in new[] { "Page", "Title", "Settings", "Story", "Phone", "Confirmation", "Backlog", "Save/load" })
                Assert.True(session.Logged("] " + name + " hooks installed"), name);
            Assert.True(session.Logged("Appreciation native lifecycle/data/navigation hooks installed."));
            Assert.False(session.Logged("[ERROR]"));
            Assert.True(session.Logged("Game engine initialization completed."));
            session.Host.Localization.SelectedLocale = "xx";
            Assert.Equal("Plugin messages do not support the current locale: xx.", session.Last);
        }
    }
}
