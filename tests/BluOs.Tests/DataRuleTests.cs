/*
 * Checks how the reply types read player XML, given as text to FakePlayer's Xml: browse levels and
 * their items, presets, the queue's length and pages, and services. Each test builds one element
 * and asserts what the types derive from it, such as encoded keys, type numbers, default URLs and
 * images, and page endpoints. The queue tests set a now-playing index before the length arrives,
 * as the page that gets chosen depends on it.
 */
using System.Linq;
using Xunit;
using static BluOs.Tests.FakePlayer;

namespace BluOs.Tests
{
    public class BrowseContextTests
    {
        [Fact]
        public void CategoryHeadersComeBeforeTheirItemsAndKeysAreUrlEncoded()
        {
            // The loose item comes first in the XML and a category without text holds b1, to show
            // where each one ends up.
            var context = new BrowseContext(Xml(
                "<browse searchKey='Lib:search?x=1' nextKey=''>" +
                "<item text='loose'/>" +
                "<category text='Albums'><item text='a1' browseKey='Lib:album/1'/><item text='a2'/></category>" +
                "<category><item text='b1'/></category>" +
                "</browse>"));

            // A titled category gives a bracketed header row ahead of its items, an untitled one
            // gives only its items, and loose items follow all categories.
            Assert.Equal(new[] { "[Albums]", "a1", "a2", "b1", "loose" }, context.Items.Select(i => i.Text1.ToString()));
            Assert.False(context.Items[0].HasImage);
            // An empty nextKey reads as null, not as an empty key.
            Assert.Null(context.NextKey);
            // Keys are percent-encoded in full: ':' as %3A, '?' as %3F and '=' as %3D.
            Assert.Equal("Lib%3Asearch%3Fx%3D1", context.SearchKey);
            Assert.Equal("Lib%3Aalbum%2F1", context.Items[1].BrowseKey);
            Assert.Equal("Next%3A2", new BrowseContext(Xml("<browse nextKey='Next:2'/>")).NextKey);
        }

        [Fact]
        public void PagesOfFiftyOverOneHundredTwentyItems()
        {
            // 120 items make pages of 50: 0–49, 50–99 and a last page cut to 100–119.
            var context = new BrowseContext(Xml("<browse>" + string.Concat(Enumerable.Repeat("<item text='x'/>", 120)) + "</browse>"));
            context.SetEndpoints(0);
            Assert.Equal((0, 49), (context.Start, context.End));
            context.NextPage();
            Assert.Equal((50, 99), (context.Start, context.End));
            context.NextPage();
            Assert.Equal((100, 119), (context.Start, context.End));
            // NextPage on the last page and PrevPage on the first leave the endpoints as they are.
            context.NextPage();
            Assert.Equal((100, 119), (context.Start, context.End));
            context.PrevPage();
            Assert.Equal((50, 99), (context.Start, context.End));
            context.PrevPage();
            context.PrevPage();
            Assert.Equal((0, 49), (context.Start, context.End));
            // Index 100 gives its page, again ending at item 119.
            context.SetEndpoints(100);
            Assert.Equal((100, 119), (context.Start, context.End));
        }
    }

    public class BrowseItemTests
    {
        [Fact]
        public void TypeNamesBecomeNumbersAndUnknownOnesText()
        {
            var names = new[] { "link", "audio", "artist", "composer", "album", "playlist", "track", "text", "section", "folder", "video" };
            // Names map to 0 through 9 in list order; an unknown name such as video and a missing
            // type both give 7, the number for text.
            Assert.Equal(new ushort[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 7 }, names.Select(n => new BrowseItem(Xml("<item type='" + n + "'/>")).Type));
            Assert.Equal(7, new BrowseItem(Xml("<item/>")).Type);
        }

        [Fact]
        public void SecondLineIsCutAt255Characters()
        {
            // 300 characters keep their first 255; a missing text2 gives an empty string rather
            // than null.
            Assert.Equal(new string('y', 255), new BrowseItem(Xml("<item text2='" + new string('y', 300) + "'/>")).Text2.ToString());
            Assert.Equal("", new BrowseItem(Xml("<item/>")).Text2.ToString());
        }

        [Fact]
        public void AlbumsAndPlaylistsAutoplayTheirPlayUrlUnlessAutoplayUrlIsGiven()
        {
            // An album with only playURL autoplays that URL, with state 1.
            var album = new BrowseItem(Xml("<item type='album' playURL='/Play?a'/>"));
            Assert.Equal(("/Play?a", 1), (album.AutoPlayUrl, (int)album.AutoPlayState));
            // A given autoplayURL wins for AutoPlayUrl while PlayUrl keeps playURL.
            var playlist = new BrowseItem(Xml("<item type='playlist' playURL='/Play?p' autoplayURL='/Auto?p'/>"));
            Assert.Equal(("/Play?p", "/Auto?p", 1), (playlist.PlayUrl, playlist.AutoPlayUrl, (int)playlist.AutoPlayState));
            // A plain track has no autoplay URL and state 0.
            var song = new BrowseItem(Xml("<item type='audio' playURL='/Play?s'/>"));
            Assert.Equal((null, 0), (song.AutoPlayUrl, (int)song.AutoPlayState));
        }

        [Fact]
        public void ContextMenuKeyShowsTheContextMenu()
        {
            // The key is encoded like browse keys and sets the state to 1; no key leaves it at 0.
            var item = new BrowseItem(Xml("<item contextMenuKey='Lib:menu/1'/>"));
            Assert.Equal(("Lib%3Amenu%2F1", 1), (item.ContextMenuKey, (int)item.ContextMenuState));
            Assert.Equal(0, new BrowseItem(Xml("<item/>")).ContextMenuState);
        }
    }

    public class PresetItemTests
    {
        [Fact]
        public void UrlIsWrappedAsAPlayRequestAndMissingImageGetsTheDefault()
        {
            // A url without a leading slash is prefixed with "Play?url=" as it stands, not encoded
            // and with no slash added; no image gives /images/noartwork.jpg.
            var preset = new PresetItem(Xml("<preset id='1' name='Jazz' url='Radio:s1'/>"));
            Assert.Equal("Play?url=Radio:s1", preset.Url);
            Assert.Equal("/images/noartwork.jpg", preset.Image);
            // A url that is already a path, and a given image, are kept unchanged.
            var played = new PresetItem(Xml("<preset id='2' name='Rock' url='/Play?url=x' image='/img/2.png'/>"));
            Assert.Equal(("/Play?url=x", "/img/2.png"), (played.Url, played.Image));
        }
    }

    public class QueueContextTests
    {
        /// <summary>
        /// NowPlayingIndex is set first because UpdateLengthAndEndpoints picks the page from it.
        /// </summary>
        private static QueueContext Queue(int length, int nowPlaying)
        {
            var queue = new QueueContext();
            queue.NowPlayingIndex = nowPlaying;
            queue.UpdateLengthAndEndpoints(Xml("<playlist length='" + length + "'/>"));
            return queue;
        }

        [Fact]
        public void UpdateLengthAndEndpointsPicksThePage()
        {
            // Length 30 gives a single page, 0–29.
            var short30 = Queue(30, 0);
            Assert.Equal((30, 0, 29), (short30.Length, short30.Start, short30.End));
            // An index of 122, past length 120, lands on the last page, 100–119.
            var later = Queue(120, 122);
            Assert.Equal((100, 119), (later.Start, later.End));

            // An empty queue resets the index to 0 and leaves a full-size page, 0–49.
            var empty = Queue(0, 7);
            Assert.Equal((0, 0, 49), (empty.NowPlayingIndex, empty.Start, empty.End));

            var moved = Queue(120, 1);
            moved.NextPage();
            // The length may come as an attribute or as a child element; an unchanged 120 keeps
            // the page at 50–99 instead of going back to the page that holds song 1.
            moved.UpdateLengthAndEndpoints(Xml("<playlist><length>120</length></playlist>"));
            Assert.Equal((50, 99), (moved.Start, moved.End));
            // Length 10 no longer reaches start 50, so the page falls back to 0–9.
            moved.UpdateLengthAndEndpoints(Xml("<playlist><length>10</length></playlist>"));
            Assert.Equal((0, 9), (moved.Start, moved.End));
        }

        [Fact]
        public void UpdateLengthOnlyKeepsThePageButForTheLastSong()
        {
            var queue = Queue(120, 1);
            queue.NextPage();
            // Losing one song only updates Length and keeps the page at 50–99.
            queue.UpdateLengthOnly(Xml("<playlist length='119'/>"));
            Assert.Equal((119, 50, 99), (queue.Length, queue.Start, queue.End));
            queue.NextPage();
            // On the last page, 100–119, length 118 cuts the end to 117.
            queue.UpdateLengthOnly(Xml("<playlist><length>118</length></playlist>"));
            Assert.Equal((100, 117), (queue.Start, queue.End));
            // Length 0 resets the index to 0 and the end to 49.
            queue.UpdateLengthOnly(Xml("<playlist length='0'/>"));
            Assert.Equal((0, 49), (queue.NowPlayingIndex, queue.End));
        }

        [Fact]
        public void PagesStopAtTheEnds()
        {
            // The limits match the browse pages: NextPage stops at 100–119 and PrevPage at 0–49.
            var queue = Queue(120, 1);
            queue.NextPage();
            queue.NextPage();
            Assert.Equal((100, 119), (queue.Start, queue.End));
            queue.NextPage();
            Assert.Equal((100, 119), (queue.Start, queue.End));
            queue.PrevPage();
            Assert.Equal((50, 99), (queue.Start, queue.End));
            queue.PrevPage();
            queue.PrevPage();
            Assert.Equal((0, 49), (queue.Start, queue.End));
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void TypeNamesDisplayNamesAndIcons()
        {
            var types = new[] { "LocalMusic", "Alarms", "RadioService", "CloudService", "AudioInputs", "Other" };
            // An unknown type name such as Other is read as LocalMusic.
            Assert.Equal(new[] { ServiceType.LocalMusic, ServiceType.Alarms, ServiceType.RadioService, ServiceType.CloudService, ServiceType.AudioInputs, ServiceType.LocalMusic },
                types.Select(t => new Service(Xml("<service name='n' displayname='d' type='" + t + "' icon='/i.png'/>")).Type));
            // KKbox shows its display name and gets the library icon although it has none; other
            // services show their name attribute and their own icon.
            var kkbox = new Service(Xml("<service name='KKbox' displayname='KKBOX Music' type='CloudService'/>"));
            Assert.Equal(("KKBOX Music", "/images/LibraryIcon.png"), (kkbox.Name, kkbox.Icon));
            var other = new Service(Xml("<service name='Radio' displayname='Net Radio' type='RadioService' icon='/r.png'/>"));
            Assert.Equal(("Radio", "/r.png"), (other.Name, other.Icon));
        }
    }
}
