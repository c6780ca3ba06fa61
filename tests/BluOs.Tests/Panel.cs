using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

namespace BluOs.Tests
{
    /// <summary>
    /// BluOsDevice joined as the example joins it, recording each join's line instead of printing
    /// it, against a fake player that answers the start's requests.
    /// </summary>
    public sealed class Panel : IDisposable
    {
        public readonly FakePlayer Player = new FakePlayer();
        public readonly BluOsDevice Device = new BluOsDevice();
        private readonly ConcurrentQueue<string> _joins = new ConcurrentQueue<string>();

        public Panel()
        {
            Player.Replies["/Services"] = "<services><service name='LocalMusic' displayname='Library' type='LocalMusic' icon='/lib.png'/></services>";
            Player.Replies["/audiomodes"] = "<audiomodes volume='variable'/>";
            Player.Replies["/Browse"] = "<browse><item text='Library' type='link' browseKey='Lib:' image='/lib.png'/>" +
                "<item text='Web' type='folder' browseKey='Web:' image='http://images.test/w.png'/></browse>";
            Player.Replies["/Name"] = "<name>Kitchen</name>";
            Device.SymbolName = "Test";
            Device.DeviceAddress = Player.Address;
            Example.Program.Bind(Device, _joins.Enqueue);
        }

        public string[] Joins
        {
            get { return _joins.ToArray(); }
        }

        /// <summary>
        /// Requests since the start, status polls left out.
        /// </summary>
        public string[] Requests
        {
            get { return Player.Requests.Where(r => r != "/Status").ToArray(); }
        }

        public void Start()
        {
            Device.StartPolling();
            Has("SetPlayerNameFeedback: Kitchen");
            Player.Requests.Clear();
        }

        /// <summary>
        /// Waits up to five seconds for each line to be sent since the last Clear of the joins.
        /// </summary>
        public void Has(params string[] lines)
        {
            var deadline = DateTime.Now.AddSeconds(5);
            while (lines.Except(Joins).Any() && DateTime.Now < deadline)
            {
                Thread.Sleep(20);
            }
            Assert.Empty(lines.Except(Joins));
        }

        public void Clear()
        {
            _joins.Clear();
        }

        public void Dispose()
        {
            Device.StopPolling();
            Player.Dispose();
        }
    }
}
