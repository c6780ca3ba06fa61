/*
 * Drives BluOsDevice through Panel, which binds it like the example program and records every join
 * line, against a FakePlayer that serves canned XML. Each test sets replies for its paths and
 * calls Start, which waits for the player name and then clears the request log. It then calls
 * device methods, uses Has to wait up to five seconds for the expected join lines, and compares
 * Panel.Requests, which leaves out status polls, with the exact request order. Clear empties the
 * joins, so a later Has matches only lines sent after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BluOs.Tests
{
    /// <summary>
    /// One test a job, driving BluOsDevice from its public surface as the host does.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Connect()
        {
            using (var panel = new Panel())
            {
                panel.Device.StartPolling();
                // Relative image paths get the player address in front ("/lib.png" becomes Address
                // + "/lib.png"), while absolute URLs pass through unchanged. The link item maps to
                // type 0 and the folder item to type 9.
                panel.Has("SetVolumeVisibility: 1", "SetPlayerNameFeedback: Kitchen", "SetMainListSize: 2",
                    "SetMainListItemText1[1]: Library", "SetMainListItemType[1]: 0", "SetMainListItemImageUrl[1]: " + panel.Player.Address + "/lib.png",
                    "SetMainListItemText1[2]: Web", "SetMainListItemType[2]: 9", "SetMainListItemImageUrl[2]: http://images.test/w.png");
                Assert.Equal(new[] { "/Services", "/audiomodes", "/Browse", "/Name" }, panel.Requests);

                // A second StartPolling reads /audiomodes again, and a fixed volume hides the
                // volume control.
                panel.Player.Replies["/audiomodes"] = "<audiomodes volume='fixed'/>";
                panel.Device.StartPolling();
                panel.Has("SetVolumeVisibility: 0");
            }
        }

        [Fact]
        public void NowPlaying()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Status"] = "<status><service>LocalMusic</service><state>play</state><shuffle>1</shuffle><repeat>2</repeat>" +
                    "<title1>Song</title1><title2>Artist</title2><title3>Album \u2022 2021</title3><image>/art.jpg</image><totlen>245.3</totlen>" +
                    "<secs>90</secs><volume>50</volume><actions><action name='skip' url='/Skip?x' count='3'/></actions></status>";
                panel.Start();
                // The expected values trace as follows. LocalMusic takes its display name and icon
                // from /Services. 245.3 seconds shows as 4:05 and 90 as 1:30. 24074 equals 90 ×
                // 65535 / 245, which uses the whole seconds of the length. 32443 equals 50 × 65535
                // / 101, rounded. The bullet in title3 becomes a hyphen. The skip action's count
                // of 3 shows the skip count, and the love button stays hidden because there is no
                // love action.
                panel.Has("SetServiceNameFeedback: Library", "SetPlayButtonMode: 1", "SetShuffleMode: 1", "SetRepeatMode: 2",
                    "SetTitle1TextFeedback: Song", "SetTitle2TextFeedback: Artist", "SetTitle3TextFeedback: Album - 2021",
                    "SetStatusImageUrl: " + panel.Player.Address + "/art.jpg", "SetStationImageUrl: " + panel.Player.Address + "/lib.png",
                    "SetTrackTotalTimeText: 4:05", "SetTrackCurrentTimeText: 1:30", "SetTrackProgressFeedback: 24074", "SetVolumeFeedback: 32443",
                    "SetBackButtonVisibility: 1", "SetShuffleButtonVisibility: 1", "SetLoveButtonVisibility: 0", "SetSkipCountVisibility: 1", "SetSkipCountText: 3");
                // After clearing, later polls send the skip count visibility again but do not
                // resend the unchanged title3.
                panel.Clear();
                panel.Has("SetSkipCountVisibility: 1");
                Assert.DoesNotContain(panel.Joins, j => j.StartsWith("SetTitle3TextFeedback"));

                panel.Device.StopPolling();
                // The pause lets a poll that is already in flight finish before the count is
                // taken. The count must then stay the same for 1.5 seconds.
                Thread.Sleep(300);
                var polls = panel.Player.Requests.Count;
                Thread.Sleep(1500);
                Assert.Equal(polls, panel.Player.Requests.Count);
            }
        }

        [Fact]
        public void Browse()
        {
            using (var panel = new Panel())
            {
                // 120 songs in all. Only Song 0 has a playURL, so selecting it plays instead of
                // browsing.
                panel.Player.Replies["/Browse?key=Lib%3A"] = "<browse serviceName='Library'><item text='Song 0' playURL='/Play?url=s0'/>" +
                    string.Concat(Enumerable.Range(1, 119).Select(i => "<item text='Song " + i + "'/>")) + "</browse>";
                panel.Player.Replies["/Browse?key=Web%3A"] = "<browse nextKey='Web:2'><item text='Page 1'/></browse>";
                panel.Start();
                panel.Device.MainListItemSelect(1);
                // The first page holds 50 items, Songs 0 to 49, so row 50 is Song 49.
                panel.Has("SetMainListTitle: Library", "SetMainListItemText1[50]: Song 49", "SetMainListSize: 50", "SetListBackButtonVisibility: 1");
                panel.Device.MainListItemSelect(1);
                // Paging inside one browse reply makes no request. Page two starts at Song 50.
                panel.Device.ListNext();
                panel.Has("SetMainListItemText1[1]: Song 50", "SetListNextButtonVisibility: 1");
                panel.Clear();
                panel.Device.ListNext();
                // The third page holds the last 20 songs, 100 to 119, and hides the next button.
                panel.Has("SetMainListItemText1[20]: Song 119", "SetMainListSize: 20", "SetListNextButtonVisibility: 0");
                panel.Clear();
                // ListBack steps back one page at a time before it leaves the browse level.
                panel.Device.ListBack();
                panel.Has("SetMainListItemText1[1]: Song 50", "SetMainListSize: 50");
                panel.Device.ListBack();
                panel.Clear();
                // Leaving the level fetches /Browse again for the top menu and hides the back
                // button.
                panel.Device.ListBack();
                panel.Has("SetMainListItemText1[1]: Library", "SetListBackButtonVisibility: 0");

                panel.Device.MainListItemSelect(2);
                // A reply with nextKey shows the next button. ListNext then requests that key,
                // encoded as "Web%3A2".
                panel.Has("SetMainListItemText1[1]: Page 1", "SetListNextButtonVisibility: 1");
                panel.Device.ListNext();
                panel.Clear();
                // BrowseHome fetches /Browse again from any depth.
                panel.Device.BrowseHome();
                panel.Has("SetMainListItemText1[1]: Library", "SetListBackButtonVisibility: 0");
                Assert.Equal(new[] { "/Browse?key=Lib%3A", "/Play?url=s0", "/Browse", "/Browse?key=Web%3A", "/Browse?key=Web%3A2", "/Browse" }, panel.Requests);
            }
        }

        [Fact]
        public void Search()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Browse"] = "<browse searchKey='Lib:'><item text='Library'/></browse>";
                panel.Player.Replies["/Browse?key=Lib%3A&q=blue"] = "<browse><item text='Blue Song'/></browse>";
                panel.Start();
                // A searchKey on the top-level reply shows the search button.
                panel.Has("SetSearchButtonVisibility: 1");
                panel.Device.SearchText = "blue";
                // Search sends the searchKey with SearchText as q.
                panel.Device.Search();
                panel.Has("SetMainListItemText1[1]: Blue Song", "SetMainListSize: 1", "SetListBackButtonVisibility: 1");
            }
        }

        [Fact]
        public void BrowseContextMenu()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Browse"] = "<browse><item text='Album' type='album' contextMenuKey='Menu:1'/></browse>";
                panel.Player.Replies["/Browse?key=Menu%3A1"] = "<browse><item text='Add' actionURL='/Add?id=1'/><item text='Info'/></browse>";
                panel.Start();
                // The item's contextMenuKey is browsed, and its items fill the context menu.
                panel.Device.MainListItemContextSelect(1);
                panel.Has("SetContextMenuVisibility: 1", "SetContextMenuItemText[1]: Add", "SetContextMenuItemText[2]: Info", "SetContextMenuListSize: 2");
                panel.Clear();
                // Selecting an item with an actionURL sends that URL and hides the menu.
                panel.Device.ContextMenuItemSelect(1);
                panel.Has("SetContextMenuVisibility: 0");
                panel.Clear();
                panel.Device.ContextMenuClose();
                panel.Has("SetContextMenuVisibility: 0");
                // "Info" has no URL and is never selected, so only two requests are made.
                Assert.Equal(new[] { "/Browse?key=Menu%3A1", "/Add?id=1" }, panel.Requests);
            }
        }

        [Fact]
        public void PlayAll()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Browse"] = "<browse playURL='/Play?url=all'><item text='Album' type='album' playURL='/Play?url=album'/></browse>";
                panel.Start();
                // A playURL on the browse root shows the play-all button. A playURL on an item
                // shows that row's autoplay button.
                panel.Has("SetPlayAllButtonVisiblity: 1", "SetMainListItemAutoPlayVisibility[1]: 1");
                panel.Device.PlayAll();
                panel.Device.MainListItemPlayAll(1);
                Assert.Equal(new[] { "/Play?url=all", "/Play?url=album" }, panel.Requests);
            }
        }

        [Fact]
        public void Presets()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Presets"] = "<presets><preset id='4' name='Jazz' image='http://images.test/j.png'/><preset id='7' name='News'/></presets>";
                panel.Start();
                panel.Device.NavigationSelect(1);
                panel.Has("SetNavigationSelectionFeedback: 1", "SetMainListTitle: Presets", "SetMainListSize: 2",
                    "SetMainListItemText1[1]: Jazz", "SetMainListItemImageUrl[1]: http://images.test/j.png",
                    "SetMainListItemText1[2]: News", "SetMainListItemImageUrl[2]: " + panel.Player.Address + "/images/noartwork.jpg");
                // Row 2 recalls by its preset id 7, not by its position. PresetRecall passes its
                // number straight through, and Next and Previous send "+" and "-".
                panel.Device.MainListItemSelect(2);
                panel.Device.PresetRecall(3);
                panel.Device.NextPreset();
                panel.Device.PreviousPreset();
                Assert.Equal(new[] { "/Presets", "/Preset?id=7", "/Preset?id=3", "/Preset?id=+", "/Preset?id=-" }, panel.Requests);
            }
        }

        [Fact]
        public void Queue()
        {
            using (var panel = new Panel())
            {
                // The current song is 1, so row 2 (id 1) is marked as type 6.
                panel.Player.Replies["/Status"] = "<status><song>1</song></status>";
                panel.Player.Replies["/Playlist?length=1"] = "<playlist length='5'/>";
                panel.Player.Replies["/Playlist?start=0&end=4"] = "<playlist length='5'>" +
                    string.Concat(Enumerable.Range(0, 5).Select(i => "<song id='" + i + "'><title>T" + i + "</title><art>A" + i + "</art></song>")) + "</playlist>";
                panel.Start();
                // The queue first asks for its length with length=1, then fetches ids 0 to
                // length−1 (0 to 4 for 5 songs).
                panel.Device.NavigationSelect(2);
                panel.Has("SetMainListTitle: Queue (1-5 of 5)", "SetMainListItemText1[1]: T0", "SetMainListItemText2[5]: A4", "SetMainListSize: 5", "SetMainListItemType[2]: 6");
                // Rows count from 1 and ids from 0, so row 3 plays id 2.
                panel.Device.MainListItemSelect(3);
                panel.Device.MainListItemContextSelect(4);
                panel.Has("SetContextMenuItemText[2]: Delete From Queue", "SetContextMenuListSize: 3", "SetContextMenuVisibility: 1");
                // The first context option plays the row's song: row 4 gives id 3.
                panel.Device.ContextMenuItemSelect(1);

                panel.Player.Replies["/Playlist?length=1"] = "<playlist length='4'/>";
                panel.Device.MainListItemContextSelect(4);
                // The second option deletes id 3, then reloads with the new length of 4, which
                // fetches ids 0 to 3.
                panel.Device.ContextMenuItemSelect(2);
                panel.Has("SetMainListTitle: Queue (1-4 of 4)");

                panel.Player.Replies["/Playlist?length=1"] = "<playlist length='120'/>";
                panel.Device.MainListItemContextSelect(1);
                // The third option sends /Clear whatever the row. It then reloads, and a length of
                // 120 gives a first page of ids 0 to 49.
                panel.Device.ContextMenuItemSelect(3);
                panel.Has("SetMainListTitle: Queue (1-50 of 120)");
                // Unlike browse pages, each queue page is fetched again: 50–99, then 100–119, and
                // ListBack fetches 50–99 once more.
                panel.Device.ListNext();
                panel.Device.ListNext();
                panel.Has("SetMainListTitle: Queue (101-120 of 120)");
                panel.Device.ListBack();
                panel.Has("SetMainListTitle: Queue (51-100 of 120)");
                Assert.Equal(new[] { "/Playlist?length=1", "/Playlist?start=0&end=4", "/Play?id=2", "/Play?id=3",
                    "/Delete?id=3", "/Playlist?length=1", "/Playlist?start=0&end=3", "/Clear", "/Playlist?length=1", "/Playlist?start=0&end=49",
                    "/Playlist?start=50&end=99", "/Playlist?start=100&end=119", "/Playlist?start=50&end=99" }, panel.Requests);
            }
        }

        [Fact]
        public void Transport()
        {
            using (var panel = new Panel())
            {
                const string actions = "<service>LocalMusic</service><actions><action name='back' url='/Action?back'/>" +
                    "<action name='love' url='/Love' notification='Loved'/><action name='ban' url='/Ban' notification='Banned'/></actions>";
                panel.Player.Replies["/Status"] = "<status><state>play</state><shuffle>0</shuffle><repeat>0</repeat>" + actions + "</status>";
                panel.Start();
                panel.Has("SetPlayButtonMode: 1", "SetLoveButtonVisibility: 1");
                // PlayPause and Shuffle choose their request from the last polled status: playing
                // sends /Pause, paused sends /Play, and shuffle 0 sends state=1.
                panel.Device.PlayPause();
                panel.Device.Shuffle();
                panel.Device.Repeat();
                // Has waits until the new status is polled, so the next commands act on the
                // updated modes.
                panel.Player.Replies["/Status"] = "<status><state>pause</state><shuffle>1</shuffle><repeat>1</repeat>" + actions + "</status>";
                panel.Has("SetPlayButtonMode: 0", "SetShuffleMode: 1", "SetRepeatMode: 1");
                panel.Device.PlayPause();
                panel.Device.Shuffle();
                panel.Device.Repeat();
                panel.Player.Replies["/Status"] = "<status><state>connecting</state><repeat>2</repeat>" + actions + "</status>";
                panel.Has("SetPlayButtonMode: 2", "SetRepeatMode: 2");
                panel.Device.PlayPause();
                panel.Device.Repeat();
                panel.Device.Play();
                panel.Device.Pause();
                panel.Device.Stop();
                // Back sends the url of the status "back" action.
                panel.Device.Back();
                panel.Device.Skip();
                panel.Clear();
                // Love and Ban send their action urls, then show that action's notification text
                // and hide it again.
                panel.Device.Love();
                panel.Device.Ban();
                Assert.Equal(new[] { "SetNotificationText: Loved", "SetNotificationVisibility: 1", "SetNotificationVisibility: 0",
                    "SetNotificationText: Banned", "SetNotificationVisibility: 1", "SetNotificationVisibility: 0" }, panel.Joins.Where(j => j.StartsWith("SetNotification")));
                Assert.Equal(new[] { "/Pause", "/Shuffle?state=1", "/Repeat?state=1", "/Repeat", "/Play", "/Shuffle?state=0", "/Repeat?state=2",
                    "/Repeat?state=0", "/Play", "/Pause", "/Stop", "/Action?back", "/Skip", "/Love", "/Ban" }, panel.Requests);
            }
        }

        [Fact]
        public void Volume()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Volume?level=30"] = "<volume>30</volume>";
                // The feedback comes from the reply's level. 19466 equals 30 × 65535 / 101,
                // rounded.
                panel.Device.SetVolume(30);
                panel.Has("SetVolumeFeedback: 19466");
                Assert.Equal(new[] { "/Volume?level=30" }, panel.Requests);
            }
        }

        [Fact]
        public void Inputs()
        {
            using (var panel = new Panel())
            {
                // Six calls give five requests, so one of the indexes 0–5 sends nothing.
                for (ushort i = 0; i <= 5; i++)
                {
                    panel.Device.SelectInput(i);
                }
                Assert.Equal(new[] { "/Play?inputType=bluetooth", "/Play?inputType=analog&id=1", "/Play?inputType=analog&id=2",
                    "/Play?inputType=spdif&id=1", "/Play?inputType=spdif&id=2" }, panel.Requests);
            }
        }

        [Fact]
        public void Errors()
        {
            using (var panel = new Panel())
            {
                panel.Player.Replies["/Browse?key=Lib%3A"] = "<error message='x'/>";
                panel.Start();
                panel.Device.MainListItemSelect(1);
                // An error element in a reply produces a message prefixed with the request type,
                // and the error event is raised and then lowered.
                panel.Has("SetErrorMessageText: Error with Browse request: x", "SetErrorEventFeedback: 1", "SetErrorEventFeedback: 0");

                // With connections aborted, the next status poll fails and shows the retry
                // message.
                panel.Player.Down = true;
                panel.Has("SetErrorMessageText: Communication Error while receiving data.  Press OK button to retry.");
                // After that error polling stops, so no request arrives for 1.5 seconds.
                Thread.Sleep(300);
                panel.Player.Requests.Clear();
                Thread.Sleep(1500);
                Assert.Empty(panel.Player.Requests);

                panel.Player.Down = false;
                // ErrorOk starts over: the name is fetched again and status polls resume.
                panel.Device.ErrorOk();
                panel.Has("SetPlayerNameFeedback: Kitchen");
                Assert.True(SpinWait.SpinUntil(() => panel.Player.Requests.Contains("/Status"), 5000));
            }
        }

        [Fact]
        public void Debug()
        {
            using (var panel = new Panel())
            {
                var console = new StringWriter();
                var standard = Console.Out;
                // The writer is synchronized because the device may write from other threads.
                Console.SetOut(TextWriter.Synchronized(console));
                try
                {
                    panel.Device.DebugOn = 1;
                    panel.Device.Play();
                }
                finally
                {
                    // Restoring the console in finally keeps later output out of this writer, even
                    // if Play throws.
                    Console.SetOut(standard);
                }
                // Log lines start with "BluOS " plus SymbolName, and the enable message is colored
                // blue.
                Assert.Contains("BluOS Test: " + BluOsDevice.ColorBlue + "Debugging Enabled", console.ToString());
                Assert.Contains("BluOS Test: >>>>> Sending: " + panel.Player.Address + "/Play", console.ToString());
            }
        }
    }
}
