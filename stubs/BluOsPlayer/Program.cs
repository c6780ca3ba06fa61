// Plain stand-in for a networked music player's HTTP API, so that the module can run here. It
// answers the paths that the module sends from a data file and a small play state, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace BluOsPlayer
{
    public static class Program
    {
        private static XElement _data;
        private static List<XElement> _queue;
        private static string _service;
        private static string _state;
        private static string _title1;
        private static int _shuffle;
        private static int _repeat;
        private static int _volume;
        private static int _song;
        private static int _secs;
        private static int _preset;
        private static DateTime _playingSince;

        /// <summary>
        /// Arguments: [port] [data file]; defaults 11000 and the player.xml beside the program.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "11000";
            _data = XElement.Load(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "player.xml"));
            _queue = _data.Element("playlist").Elements("song").ToList();
            var status = _data.Element("status");
            _service = (string)status.Element("service");
            _state = (string)status.Element("state") ?? "stop";
            _title1 = (string)status.Element("title1");
            _shuffle = (int?)status.Element("shuffle") ?? 0;
            _repeat = (int?)status.Element("repeat") ?? 0;
            _volume = (int?)status.Element("volume") ?? 0;
            _song = (int?)status.Element("song") ?? 0;
            _secs = (int?)status.Element("secs") ?? 0;
            _playingSince = DateTime.Now;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Player stand-in on http://127.0.0.1:" + port);
            while (true)
            {
                var context = listener.GetContext();
                Console.WriteLine("Player got " + context.Request.RawUrl);
                XElement reply;
                try
                {
                    reply = Answer(context.Request.RawUrl);
                }
                catch (Exception e)
                {
                    reply = Error(e.Message);
                }
                var body = Encoding.UTF8.GetBytes(reply.ToString());
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static XElement Answer(string url)
        {
            var parts = url.Split('?', 2);
            var query = parts.Length < 2 ? new Dictionary<string, string>() : parts[1].Split('&').Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : string.Empty);
            string Q(string name) => query.TryGetValue(name, out var value) ? value : null;

            switch (parts[0])
            {
                case "/Services":
                case "/audiomodes":
                case "/Name":
                case "/Presets":
                    return _data.Element(parts[0].Substring(1).ToLowerInvariant());
                case "/Browse":
                    return Browse(Q("key"), Q("q"));
                case "/Playlist":
                    return Playlist(Q("length"), Q("start"), Q("end"));
                case "/Delete":
                    _queue.RemoveAt(int.Parse(Q("id")));
                    return State();
                case "/Clear":
                    _queue.Clear();
                    return State();
                // Status ignores any etag and timeout in the query and answers at once, whereas a
                // BluOS player can hold such a long-polled request open until its status changes.
                case "/Status":
                    return Status();
                case "/Play" when query.Count == 0:
                case "/Pause":
                case "/Stop":
                    SetState(parts[0].Substring(1).ToLowerInvariant());
                    return State();
                case "/Play" when Q("inputType") != null:
                    Play((Q("inputType") + " " + Q("id")).Trim());
                    _service = "Capture";
                    return State();
                case "/Play" when Q("id") != null:
                    return PlaySong(int.Parse(Q("id")));
                case "/Skip":
                    return PlaySong((_song + 1) % _queue.Count);
                case "/Back":
                    return PlaySong((_song + _queue.Count - 1) % _queue.Count);
                case "/Shuffle":
                    _shuffle = int.Parse(Q("state"));
                    return State();
                case "/Repeat":
                    _repeat = Q("state") != null ? int.Parse(Q("state")) : _repeat;
                    return State();
                case "/Volume":
                    _volume = int.Parse(Q("level"));
                    return new XElement("volume", _volume);
                case "/Preset":
                    return Preset(Q("id"));
            }

            // Play requests that the data file holds: an item's URLs or a browse level's playURL.
            var item = _data.Descendants().FirstOrDefault(e => new[] { "playURL", "autoplayURL", "actionURL" }.Any(a => (string)e.Attribute(a) == url));
            if (item != null)
            {
                Play((string)item.Attribute("text") ?? (string)item.Attribute("serviceName"));
                return State();
            }
            if (_data.Element("status").Descendants("action").Any(a => (string)a.Attribute("url") == url))
            {
                return State();
            }
            return Error("Unknown request " + url);
        }

        /// <summary>
        /// The browse element with that key (the one without a key for the root); a search keeps
        /// only the items whose text contains the query.
        /// </summary>
        private static XElement Browse(string key, string search)
        {
            var level = _data.Elements("browse").FirstOrDefault(b => (string)b.Attribute("key") == key);
            if (level == null)
            {
                return Error("No browse level " + key);
            }
            var reply = new XElement(level);
            if (search != null)
            {
                reply.Descendants("item").Where(i => !((string)i.Attribute("text") ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)).Remove();
            }
            return reply;
        }

        private static XElement Playlist(string length, string start, string end)
        {
            var reply = new XElement("playlist", new XAttribute("length", _queue.Count));
            if (length == null)
            {
                for (var i = int.Parse(start); i <= int.Parse(end) && i < _queue.Count; i++)
                {
                    var song = new XElement(_queue[i]);
                    song.SetAttributeValue("id", i);
                    reply.Add(song);
                }
            }
            return reply;
        }

        private static XElement Status()
        {
            var reply = new XElement(_data.Element("status"));
            reply.SetElementValue("service", _service);
            reply.SetElementValue("state", _state);
            reply.SetElementValue("shuffle", _shuffle);
            reply.SetElementValue("repeat", _repeat);
            reply.SetElementValue("volume", _volume);
            reply.SetElementValue("song", _song);
            reply.SetElementValue("secs", Secs());
            reply.SetElementValue("title1", _title1);
            return reply;
        }

        private static XElement Preset(string id)
        {
            var presets = _data.Element("presets").Elements("preset").ToList();
            _preset = id == "+" ? (_preset + 1) % presets.Count
                : id == "-" ? (_preset + presets.Count - 1) % presets.Count
                : presets.FindIndex(p => (string)p.Attribute("id") == id);
            Play((string)presets[_preset].Attribute("name"));
            return State();
        }

        private static XElement PlaySong(int index)
        {
            Play((string)_queue[index].Element("title"));
            _song = index;
            return State();
        }

        private static void Play(string title)
        {
            _service = (string)_data.Element("status").Element("service");
            _title1 = title;
            _secs = 0;
            _playingSince = DateTime.Now;
            _state = "play";
        }

        private static void SetState(string state)
        {
            _secs = Secs();
            _playingSince = DateTime.Now;
            _state = state;
        }

        private static int Secs()
        {
            return _secs + (_state == "play" ? (int)(DateTime.Now - _playingSince).TotalSeconds : 0);
        }

        private static XElement State()
        {
            return new XElement("state", _state);
        }

        private static XElement Error(string message)
        {
            return new XElement("error", new XAttribute("message", message));
        }
    }
}
