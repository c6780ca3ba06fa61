/*
 * Runs a BluOsDevice against a fake player whose reply for each path the test sets, through a
 * Panel that records the requests sent and the join lines printed.
 */
using System.Linq;
using Xunit;

namespace BluOs.Tests
{
    public class DeviceRuleTests
    {
        [Fact]
        public void BrowseRowsIndexTheWholeLevelPastTheFirstPage()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Browse"] = "<browse>" + string.Concat(Enumerable.Range(0, 120).Select(i => i == 51
                    ? "<item text='51' type='album' playURL='/Play?album=51' contextMenuKey='Menu:51'/>"
                    : "<item text='" + i + "'/>")) + "</browse>";
                panel.Start();
                panel.Device.ListNext();
                // After ListNext the page starts at 50, so row 2 is item 51 (50 + 2 − 1), the only
                // item with a menu and a play URL.
                panel.Device.MainListItemContextSelect(2);
                panel.Device.MainListItemPlayAll(2);
                panel.Device.ListNext();
                // Row 21 of the last page would be item 120, past the end, so it adds no request.
                panel.Device.MainListItemSelect(21);
                Assert.Equal(new[] { "/Browse?key=Menu%3A51", "/Play?album=51" }, panel.Requests);
            }
        }

        [Fact]
        public void StatusSendsVolumeZeroAndKeepsStoredServicesWhenNoneIsNamed()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Status"] = "<status><service>LocalMusic</service><volume>20</volume></status>";
                panel.Start();
                // LocalMusic shows as Library with the player's lib.png, and volume 20 is sent as
                // 12977.
                panel.Has("SetServiceNameFeedback: Library", "SetStationImageUrl: " + panel.Player.Address + "/lib.png", "SetVolumeFeedback: 12977");

                panel.Player.Replies["/Status"] = "<status><volume>0</volume></status>";
                panel.Has("SetServiceNameFeedback: ", "SetStationImageUrl: ", "SetVolumeFeedback: 0");

                panel.Clear();
                panel.Player.Replies["/Status"] = "<status><service>LocalMusic</service><volume>0</volume></status>";
                panel.Has("SetServiceNameFeedback: Library", "SetStationImageUrl: " + panel.Player.Address + "/lib.png");
                var polls = panel.Player.Requests.Count;
                // Further polls naming the same service must not resend it: exactly one such line
                // since Clear.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => panel.Player.Requests.Count >= polls + 2, 5000));
                Assert.Single(panel.Joins, "SetServiceNameFeedback: Library");
            }
        }
    }
}
