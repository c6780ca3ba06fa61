/*
 * Checks HttpComm.Get against a FakePlayer. A reply that starts with an XML declaration reaches
 * the callback as its root element. Text that isn't XML raises ErrorEvent with the retry message
 * and never calls the callback. Both requests reach the player, in order.
 */
using System.Collections.Concurrent;
using System.Linq;
using Crestron.SimplSharp.CrestronXmlLinq;
using Xunit;

namespace BluOs.Tests
{
    public class HttpCommTests
    {
        [Fact]
        public void AnXmlReplyReachesTheActionAndOtherTextRaisesErrorEvent()
        {
            using (var player = new FakePlayer())
            {
                player.Replies["/Name"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<name>Kitchen</name>";
                player.Replies["/Broken"] = "not xml";
                var comm = new HttpComm();
                var errors = new BlockingCollection<string>();
                comm.ErrorEvent += (sender, args) => errors.Add(args.Message);
                var replies = new BlockingCollection<XElement>();

                comm.Get(player.Address + "/Name", replies.Add);
                // The wait is up to five seconds because the callback runs after Get returns, not
                // inside it.
                Assert.True(replies.TryTake(out var name, 5000));
                Assert.Equal("Kitchen", name.Value);

                comm.Get(player.Address + "/Broken", replies.Add);
                Assert.True(errors.TryTake(out var error, 5000));
                Assert.Equal("Communication Error while receiving data.  Press OK button to retry.", error);
                // This runs after the error has arrived, so the broken reply had its chance to
                // reach the callback and did not.
                Assert.Empty(replies);
                Assert.Equal(new[] { "/Name", "/Broken" }, player.Requests.ToArray());
            }
        }
    }
}
