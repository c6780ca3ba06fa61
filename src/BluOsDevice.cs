/*
 * Drives a BluOS player over HTTP and mirrors its state onto a control interface through delegate
 * properties that the host assigns. Each request is a path appended to DeviceAddress and handed to
 * HttpComm with a callback that parses the XML reply; a reply whose root element is named error
 * goes to RaiseErrorEvent instead. StartPolling loads the service list, the audio modes and the
 * root browse level, then starts a one-second timer. Status replies from that timer update
 * playback, titles, images, progress, volume and transport buttons, mostly sending feedback only
 * when a cached value changes. The list area is shared by three views (browse, presets and queue),
 * chosen by _currentNavSelection, which also routes list selection, paging and context-menu calls.
 * A transport error reported by HttpComm stops polling until ErrorOk starts it again.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using System.Collections.Generic;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace BluOs
{
    /// <summary>
    /// One instance serves one player. The fields below cache the last values sent to the interface
    /// so that status polls can skip unchanged outputs. The browse, presets and queue contexts hold
    /// the data currently behind the list rows.
    /// </summary>
    public class BluOsDevice
    {
        #region Event Delegates

        /// <summary>
        /// The Signal delegates carry one value for a single output. The Join delegates also carry
        /// the one-based row or item number that the list and context-menu setters address. Digital
        /// values are Show (1) or Hide (0).
        /// </summary>
        public delegate void AnalogSignalDelegate(ushort value);
        public delegate void AnalogJoinDelegate(ushort join, ushort value);
        public delegate void SerialSignalDelegate(SimplSharpString text);
        public delegate void SerialJoinDelegate(ushort join, SimplSharpString text);
        public delegate void DigitalSignalDelegate(ushort state);
        public delegate void DigitalJoinDelegate(ushort join, ushort state);

        #endregion
        
        /// <summary>
        /// One level of browse navigation: the path, relative to the device address, that reloads
        /// the level, and the first item index of the page shown there. BrowseNext and BrowseBack
        /// rewrite Start while paging, so a level that is returned to reopens on the page last
        /// shown.
        /// </summary>
        class BrowseHistoryItem
        {
            public string Url;
            public int Start;

            public BrowseHistoryItem(string url, int start)
            {
                Url = url;
                Start = start;
            }
        }

        #region Variable Declarations

        /// <summary>
        /// ANSI escape sequences for console text colour. Debug wraps each message in one of these
        /// and ends it with ColorReset.
        /// </summary>
        public const string ColorBlack   = "\x1b[30;1m";
        public const string ColorRed     = "\x1b[31;1m";
        public const string ColorGreen   = "\x1b[32;1m";
        public const string ColorYellow  = "\x1b[33;1m";
        public const string ColorBlue    = "\x1b[34;1m";
        public const string ColorMagenta = "\x1b[35;1m";
        public const string ColorCyan    = "\x1b[36;1m";
        public const string ColorWhite   = "\x1b[37;1m";
        public const string ColorReset   = "\x1b[0m";
        public const string ConsoleClear = "\x1b[2J";

        /// <summary>
        /// Gates all Debug output; set through DebugOn.
        /// </summary>
        private bool _debug = false;

        private readonly HttpComm _httpComm;
        private readonly Dictionary<string, Service> _services;

        /// <summary>
        /// Prefix of every request URL and of any device-relative image or icon path. It stays
        /// empty until DeviceAddress is set.
        /// </summary>
        private string _deviceAddress = String.Empty;

        /// <summary>
        /// A non-null timer means status polling is running. StartPolling and StopPolling test this
        /// field, so at most one timer exists.
        /// </summary>
        private CTimer _pollTimer;
        /// <summary>
        /// Set on the first initial browse reply that is not an error, and never cleared in this
        /// class. Until then, NavigationSelect only re-requests the services and the root browse
        /// level.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Holds NavBrowse, NavPresets or NavQueue. It routes MainListItemSelect,
        /// MainListItemContextSelect, ListNext, ListBack and ContextMenuItemSelect.
        /// </summary>
        private ushort _currentNavSelection;

        private BrowseContext _browseContext;
        /// <summary>
        /// The root entry for /Browse sits at the bottom of the stack. The stack holds more than
        /// one entry only after a level has been entered through a browse key, next key or search.
        /// </summary>
        private readonly Stack<BrowseHistoryItem> _browseHistory;

        /// <summary>
        /// Menu entries from the last context-menu open. ContextMenuItemSelect reads them by row.
        /// </summary>
        private BrowseContext _contextMenuResults;

        /// <summary>
        /// Set by the host before Search is called; URL encoded when the query is built.
        /// </summary>
        public string SearchText;

        private PresetsContext _presetsContext;

        private QueueContext _queueContext;

        /// <summary>
        /// Digital values passed to every visibility setter.
        /// </summary>
        public const ushort Show = 1;
        public const ushort Hide = 0;

        /// <summary>
        /// The service named in the latest status reply. It supplies the back, skip, love and ban
        /// URLs and the station icon fallback.
        /// </summary>
        private Service _currentService;
        /// <summary>
        /// Last playback state sent through SetPlayButtonMode; PlayPause chooses its request from
        /// this value.
        /// </summary>
        private ushort _playing;
        /// <summary>
        /// Last shuffle and repeat values parsed from status. Shuffle and Repeat choose their next
        /// request from these.
        /// </summary>
        private ushort _shuffleMode;
        private ushort _repeatMode;

        /// <summary>
        /// Last title texts sent. An absent title element clears its text once and then sends
        /// nothing more.
        /// </summary>
        private string _title1;
        private string _title2;
        private string _title3;

        /// <summary>
        /// These hold the raw values from the status reply, not the device-prefixed URLs that are
        /// sent. The change checks compare raw with raw.
        /// </summary>
        private string _statusImageUrl;
        private string _stationImageUrl;

        /// <summary>
        /// Whole seconds; totlen is truncated at its decimal point before it is stored.
        /// </summary>
        private ushort _trackTotalTime;
        private ushort _trackCurrentTime;

        /// <summary>
        /// View numbers, also sent out through SetNavigationSelectionFeedback.
        /// </summary>
        public const ushort NavBrowse = 0;
        public const ushort NavPresets = 1;
        public const ushort NavQueue = 2;

        /// <summary>
        /// Row type values for SetMainListItemType. Browse rows take their type from the browse
        /// context, preset and queue rows use ListItemTypeText, and the now-playing queue row is
        /// marked with ListItemTypeTrack.
        /// </summary>
        public const ushort ListItemTypeLink = 0;
        public const ushort ListItemTypeAudio = 1;
        public const ushort ListItemTypeArtist = 2;
        public const ushort ListItemTypeComposer = 3;
        public const ushort ListItemTypeAlbum = 4;
        public const ushort ListItemTypePlaylist = 5;
        public const ushort ListItemTypeTrack = 6;
        public const ushort ListItemTypeText = 7;
        public const ushort ListItemTypeSection = 8;
        public const ushort ListItemTypeFolder = 9;

        /// <summary>
        /// Last skip count text sent, so SetSkipCountText fires only when the count changes.
        /// </summary>
        private string _skipCountText;
        /// <summary>
        /// Refreshed on every status reply; for cloud services it decides whether the transport
        /// buttons are hidden.
        /// </summary>
        private bool _streamUrlPresent;

        /// <summary>
        /// Raw player volume level, before scaling to the analog range.
        /// </summary>
        private ushort _volume;
        
        /// <summary>
        /// Full URL last sent as the browse header icon.
        /// </summary>
        private string _serviceIconUrl;
        
        #endregion

        #region Constructors

        public BluOsDevice()
        {
            // The handler is attached before any request can be made, so a transport error on the
            // first poll already stops polling and raises the error outputs.
            _httpComm = new HttpComm();
            _httpComm.ErrorEvent += OnHttpError;

            _services = new Dictionary<string, Service>();

            _browseContext = new BrowseContext();
            _presetsContext = new PresetsContext();
            _queueContext = new QueueContext();

            // The argument is only the stack's initial capacity; it does not limit the depth.
            _browseHistory = new Stack<BrowseHistoryItem>(100);
            _currentService = new Service();

            _currentNavSelection = NavBrowse;
            // Starting as Stopped means the first PlayPause press sends /Play.
            _playing = (ushort) GeneralPlaybackStates.Stopped;
            _shuffleMode = 0;
            _repeatMode = 0;

            _title1 = string.Empty;
            _title2 = string.Empty;
            _title3 = string.Empty;

            _statusImageUrl = string.Empty;
            _stationImageUrl = string.Empty;

            _trackTotalTime = 0;
            _trackCurrentTime = 0;

            _serviceIconUrl = string.Empty;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Joins all messages in order between the colour code and ColorReset, prefixed with
        /// "BluOS" and SymbolName. Nothing is printed while debugging is off.
        /// </summary>
        private void Debug(string color, params string[] messages)
        {
            if (_debug)
                CrestronConsole.PrintLine("BluOS " + SymbolName + ": " + color + messages.Aggregate(string.Empty, (current, s) => current + s) + ColorReset);
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Can be called again (ErrorOk does so): the data requests are repeated every time, but a
        /// timer that is already running is kept.
        /// </summary>
        public void StartPolling()
        {
            // Status replies that name a service return early until the service list reply has
            // been parsed. The Browse reply adds the Spotify entry and, the first time only, sets
            // up the root browse level.
            _httpComm.Get(_deviceAddress + "/Services", ParseServicesResponse);
            _httpComm.Get(_deviceAddress + "/audiomodes", ParseAudiomodesResponse);
            _httpComm.Get(_deviceAddress + "/Browse", ParseInitialBrowseResponse);

            // Only the presets and queue views are reloaded here. The browse view is set up by the
            // initial browse reply the first time and is otherwise left as it is.
            switch (_currentNavSelection)
            {
                case NavPresets:
                    NavigationSelect(NavPresets);
                    break;

                case NavQueue:
                    NavigationSelect(NavQueue);
                    break;
            }

            if (_pollTimer == null)
            {
                Debug(ColorYellow, "Starting Status Polling");
                // The first status request goes out after 1000 ms, then one follows every 1000 ms.
                _pollTimer = new CTimer(PollStatusCallback, null, 1000, 1000);
            }
        }

        public void StopPolling()
        {
            if (_pollTimer != null)
            {
                // The timer is disposed and the field set to null, so the next StartPolling
                // creates a new timer.
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
                Debug(ColorYellow, "Status Polling Stopped");
            }
        }

        /// <summary>
        /// Timer callback; the state argument is not used. Each tick asks for /Status, and the
        /// reply is handled by ParseStatusResponse.
        /// </summary>
        public void PollStatusCallback(object o)
        {
            _httpComm.GetStatus(_deviceAddress + "/Status", ParseStatusResponse);
        }

        /// <summary>
        /// Adds each service element by its name attribute. Names already in the dictionary are
        /// skipped, so repeated StartPolling calls do not make Dictionary.Add throw. Alarms is
        /// never added, so a status naming it returns early in ParseStatusResponse.
        /// </summary>
        private void ParseServicesResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Services");
            }
            else
            {
                foreach (var n in responseData.Elements("service"))
                {
                    if (_services.ContainsKey(n.Attribute("name").Value)) continue;

                    if (n.Attribute("name").Value == "Alarms") continue;
                    
                    _services.Add(n.Attribute("name").Value, new Service(n));
                    Debug(ColorCyan, ">>>>> Service Added: ", n.Attribute("name").Value);
                }
            }
        }

        private void ParseAudiomodesResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Audiomodes");
            }
            else
            {
                // volume="fixed" hides the volume control and any other value shows it. A reply
                // without the attribute also hides it.
                if (responseData.Attribute("volume") != null)
                {
                    if (responseData.Attribute("volume").Value == "fixed")
                    {
                        SetVolumeVisibility(Hide);
                    }
                    else
                    {
                        SetVolumeVisibility(Show);
                    }
                }
                else
                {
                    Debug(ColorRed, ">>>>> AudioModes: Did not return a volume attribute to determine fixed versus variable");
                    SetVolumeVisibility(Hide);
                }
            }
        }


        /// <summary>
        /// Runs after StartPolling and after every NavigationSelect made before initialization.
        /// </summary>
        private void ParseInitialBrowseResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Initial Browse");
            }
            else
            {
                // When the service list has no Spotify entry, one is built from the root browse
                // item whose text is Spotify, using its image as the icon. The AudioInputs type
                // makes UpdateTransportsVisibility hide every transport unless the status actions
                // show them, and ParseStatusResponse maps Capture streams to this name.
                if (!_services.ContainsKey("Spotify"))
                {
                    foreach (var n in responseData.Elements("item"))
                    {
                        // Items without a text attribute, or Spotify items without an image
                        // attribute, throw here; nothing in this method catches that.
                        if (n.Attribute("text").Value != "Spotify") continue;

                        var service = new Service();

                        service.Name = "Spotify";
                        service.DisplayName = "Spotify";
                        service.Icon = n.Attribute("image").Value;
                        service.Type = ServiceType.AudioInputs;

                        _services.Add("Spotify", service);

                        Debug(ColorGreen, ">>>>> Added Spotify Service");

                        break;
                    }
                }

                // Runs once. The flag is set before NavigationSelect so that the call takes its
                // initialized branch and draws the root list instead of requesting again.
                if (_initialized == false)
                {
                    _initialized = true;
                    _browseContext = new BrowseContext(responseData);
                    _browseContext.SetEndpoints(0);
                    _browseHistory.Clear();
                    // The root entry starts on page 0. BrowseBack and BrowseNext rewrite its Start
                    // as the user pages at the top level.
                    _browseHistory.Push(new BrowseHistoryItem("/Browse", 0));
                    SetListBackButtonVisibility(Hide);
                    NavigationSelect(NavBrowse);
                }

                // The name is requested after every initial browse reply, not only the first.
                _httpComm.Get(_deviceAddress + "/Name", ParseNameResponse);
            }
        }

        private void ParseNameResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Name");
            }
            else
            {
                // The player name is the text content of the reply's root element.
                Debug(ColorMagenta, ">>>>> Device Name: " + responseData.Value);
                SetPlayerNameFeedback(responseData.Value);
            }
        }

        /// <summary>
        /// Handles each poll reply. The sections below run in order, and most compare with their
        /// cached field and call their output only on change. An exception from a missing attribute
        /// or a failed number parse is caught at the end, so the sections after the failing one are
        /// skipped for that reply and the next poll tries again.
        /// </summary>
        private void ParseStatusResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Status");
                return;
            }

            try
            {
                // Evaluate Service Name

                if (responseData.Element("service") != null)
                {
                    var serviceName = responseData.Element("service").Value;

                    // A Capture source whose streamUrl contains "spotify" is resolved to the
                    // Spotify entry added in ParseInitialBrowseResponse, so that entry's name and
                    // icon are used.
                    if (serviceName == "Capture")
                    {
                        if (responseData.Element("streamUrl") != null)
                        {
                            if (responseData.Element("streamUrl").Value.Contains("spotify"))
                                serviceName = "Spotify";
                        }
                    }

                    // An unknown name returns before any other section runs. Titles, images,
                    // volume and the rest then stay as they were until the service list contains
                    // the name.
                    if (_currentService.Name != serviceName)
                    {
                        if (!_services.ContainsKey(serviceName))
                        {
                            Debug(ColorRed, "ParseStatusResponse() Received Unknown Service in Response Data");
                            return;
                        }
                        // Switching services changes where UpdateTransportsVisibility stores
                        // action URLs and which icon is used as the station image fallback.
                        _currentService = _services[serviceName];
                        SetServiceNameFeedback(_currentService.DisplayName);
                    }
                }
                else
                {
                    // With no service element, the current service becomes a new empty one, so the
                    // stored Service objects keep their names.
                    if (_currentService.Name != string.Empty)
                    {
                        _currentService = new Service();
                        SetServiceNameFeedback(string.Empty);
                    }
                }

                // Recorded before UpdateTransportsVisibility, which reads it for cloud services.
                _streamUrlPresent = responseData.Element("streamUrl") != null;

                // Called on every poll, not only when something changed. It may also store action
                // URLs on the current service.
                UpdateTransportsVisibility(responseData.Element("actions"));
                
                // Evaluate Play Status

                if (responseData.Element("state") != null)
                {
                    { 
                        // play and stream count as Playing, pause and stop as Stopped, and
                        // connecting as Warming. Any other state string leaves _playing and the
                        // play button unchanged.
                        switch (responseData.Element("state").Value)
                        {
                            case "play":
                            case "stream":
                            {
                                if (_playing != (ushort) GeneralPlaybackStates.Playing)
                                {
                                     _playing = (ushort) GeneralPlaybackStates.Playing;
                                     SetPlayButtonMode(_playing);
                                }
                                break;
                            }
                            case "pause":
                            case "stop":
                            {
                                if (_playing != (ushort) GeneralPlaybackStates.Stopped)
                                {
                                     _playing = (ushort) GeneralPlaybackStates.Stopped;
                                     SetPlayButtonMode(_playing);
                                }
                                break;
                            }
                            case "connecting":
                            {
                               if (_playing != (ushort) GeneralPlaybackStates.Warming)
                               {
                                   _playing = (ushort) GeneralPlaybackStates.Warming;
                                   SetPlayButtonMode(_playing);
                               }

                               break;
                            }
                        }
                    }
                }
                else
                {
                    Debug(ColorRed, "!!!! ParseStatusResponse(): <state> Element missing !!!!");
                }

                // Evaluate Shuffling Status

                if (responseData.Element("shuffle") != null)
                {
                    // The value is passed through as parsed and is not checked against a range. A
                    // non-numeric value throws and ends this reply's processing at this point.
                    if (_shuffleMode != ushort.Parse(responseData.Element("shuffle").Value))
                    {
                        _shuffleMode = ushort.Parse(responseData.Element("shuffle").Value);
                        SetShuffleMode(_shuffleMode);
                    }
                }
                else
                {
                    Debug(ColorRed, "!!!! ParseStatusResponse(): <shuffle> Element missing !!!!");
                }

                // Evaluate Repeating Status

                if (responseData.Element("repeat") != null)
                {
                    // Repeat() steps through this stored mode as 0, 1 and 2.
                    if (_repeatMode != ushort.Parse(responseData.Element("repeat").Value))
                    {
                        _repeatMode = ushort.Parse(responseData.Element("repeat").Value);
                        SetRepeatMode(_repeatMode);
                    }
                }
                else
                {
                    Debug(ColorRed, "!!!! ParseStatusResponse(): <repeat> Element missing !!!!");
                }

                // Evaluate Title 1

                if (responseData.Element("title1") != null)
                {
                    // Absent titles clear their cached text once; a title that stays absent sends
                    // nothing on later polls.
                    if (_title1 != responseData.Element("title1").Value)
                    {
                        _title1 = responseData.Element("title1").Value;
                        SetTitle1TextFeedback(_title1);
                    }
                }
                else if (_title1 != string.Empty)
                {
                    _title1 = string.Empty;
                    SetTitle1TextFeedback(_title1);
                }

                // Evaluate Title 2

                if (responseData.Element("title2") != null)
                {
                    if (_title2 != responseData.Element("title2").Value)
                    {
                        _title2 = responseData.Element("title2").Value;
                        SetTitle2TextFeedback(_title2);
                    }
                }
                else if (_title2 != string.Empty)
                {
                    _title2 = string.Empty;
                    SetTitle2TextFeedback(_title2);
                }

                // Evaluate Title 3

                if (responseData.Element("title3") != null)
                {
                    // Bullet characters in the third title are replaced with a hyphen before the
                    // text is compared, stored and sent.
                    var title3 = responseData.Element("title3").Value.Replace('\u2022', '-');
                    if (_title3 != title3)
                    {
                        _title3 = title3;
                        SetTitle3TextFeedback(_title3);
                    }
                }
                else if (_title3 != string.Empty)
                {
                    _title3 = string.Empty;
                    SetTitle3TextFeedback(_title3);
                }

                // Evaluate Status Image

                if (responseData.Element("image") != null)
                {
                    // image wins over currentImage. A value that does not contain "http" is sent
                    // with DeviceAddress in front, for example a path starting with '/'. The cache
                    // keeps the raw value so the comparison on the next poll matches.
                    if (_statusImageUrl != responseData.Element("image").Value)
                    {
                        _statusImageUrl = responseData.Element("image").Value;
                        if (_statusImageUrl.Contains("http"))
                        {
                            SetStatusImageUrl(_statusImageUrl);
                        }
                        else
                        {
                            SetStatusImageUrl(_deviceAddress + _statusImageUrl);
                        }
                    }
                }
                else if (responseData.Element("currentImage") != null)
                {
                    // currentImage is used only when no image element exists.
                    if (_statusImageUrl != responseData.Element("currentImage").Value)
                    {
                        _statusImageUrl = responseData.Element("currentImage").Value;
                        if (_statusImageUrl.Contains("http"))
                        {
                            SetStatusImageUrl(_statusImageUrl);
                        }
                        else
                        {
                            SetStatusImageUrl(_deviceAddress + _statusImageUrl);
                        }
                    }
                }
                else if (_statusImageUrl != string.Empty)
                {
                    // With neither element present, the artwork URL is cleared once.
                    _statusImageUrl = string.Empty;
                    SetStatusImageUrl(_statusImageUrl);
                }

                // Evaluate Station Image

                if (responseData.Element("stationImage") != null)
                {
                    // A station image equal to the raw status image is not sent; the current
                    // service icon is sent in its place. _stationImageUrl then holds the icon
                    // path, so later polls with the same pair reach the inner else-if and send
                    // nothing.
                    if (_stationImageUrl != responseData.Element("stationImage").Value)
                    {

                        if (responseData.Element("stationImage").Value != _statusImageUrl)
                        {
                            _stationImageUrl = responseData.Element("stationImage").Value;
                            if (_stationImageUrl.Contains("http"))
                            {
                                SetStationImageUrl(_stationImageUrl);
                            }
                            else
                            {
                                SetStationImageUrl(_deviceAddress + _stationImageUrl);
                            }
                        }
                        else if (_stationImageUrl != _currentService.Icon)
                        {
                            _stationImageUrl = _currentService.Icon;
                            SetStationImageUrl(_deviceAddress + _currentService.Icon);
                        }
                    }
                }
                else if (_currentService.Name == string.Empty)
                {
                    // Without a station image and without a named service, the station URL is
                    // cleared once.
                    if (_stationImageUrl != string.Empty)
                    {
                        _stationImageUrl = string.Empty;
                        SetStationImageUrl(_stationImageUrl);
                    }
                }
                else if (_stationImageUrl != _currentService.Icon)
                {
                    // Otherwise the current service icon stands in. It is always prefixed with
                    // DeviceAddress, unlike the status images.
                    _stationImageUrl = _currentService.Icon;
                    SetStationImageUrl(_deviceAddress + _currentService.Icon);
                }

                // Evaluate Track Progress

                if (responseData.Element("totlen") != null)
                {
                    // Only whole seconds are kept: "245.7" becomes 245 and is shown as 4:05 (245 /
                    // 60 = 4, 245 % 60 = 5, with a 0 added before single-digit seconds).
                    var trackTime = ushort.Parse(responseData.Element("totlen").Value.Split('.')[0]);

                    if (_trackTotalTime != trackTime)
                    {
                        _trackTotalTime = trackTime;
                        var minutes = _trackTotalTime / 60;
                        var seconds = _trackTotalTime % 60;
                        if (seconds < 10)
                        {
                            SetTrackTotalTimeText(minutes + ":0" + seconds);
                        }
                        else
                        {
                            SetTrackTotalTimeText(minutes + ":" + seconds);
                        }

                    }

                    // The current time is handled only when a total is present. A reply with
                    // totlen but no secs leaves the time text and the progress as they were.
                    if (responseData.Element("secs") != null)
                    {
                        if (_trackCurrentTime != ushort.Parse(responseData.Element("secs").Value))
                        {
                            // The track length row is shown only when secs changes, and it is
                            // hidden on any reply without totlen.
                            SetTrackLengthVisibility(Show);

                            _trackCurrentTime = ushort.Parse(responseData.Element("secs").Value);
                            var minutes = _trackCurrentTime / 60;
                            var seconds = _trackCurrentTime % 60;

                            if (seconds < 10)
                            {
                                SetTrackCurrentTimeText(minutes + ":0" + seconds);
                            }
                            else
                            {
                                SetTrackCurrentTimeText(minutes + ":" + seconds);
                            }

                            // Progress scales to 0-65535 in int arithmetic: 60 s into 240 s gives
                            // 60 * 65535 / 240 = 16383. With a stored total of zero, the division
                            // throws; the catch below logs it, and the volume and song sections
                            // are skipped for that reply.
                            SetTrackProgressFeedback((ushort)(_trackCurrentTime * 65535 / _trackTotalTime));
                        }
                    }
                }
                else
                {
                    // Hidden on every reply without totlen; this call is not limited to changes.
                    SetTrackLengthVisibility(Hide);
                }

                // Evaluate Volume Level

                if (responseData.Element("volume") != null)
                {
                    // The level is first parsed as signed so that a negative value can be filtered
                    // out. Negative values never update the stored volume or the feedback.
                    var v = short.Parse(responseData.Element("volume").Value);
                    if (v >= 0)
                    {
                        // The stored level scales by 65536 / 101: 50 gives 3276800 / 101 = 32443,
                        // and 100 gives 64887.
                        if (_volume != ushort.Parse(responseData.Element("volume").Value))
                        {
                            _volume = ushort.Parse(responseData.Element("volume").Value);
                            SetVolumeFeedback((ushort)(65536 * _volume / 101));
                        }
                    }
                }

                // Evaluate Current Track Index

                if (responseData.Element("song") != null)
                {
                    // The player's index starts at 0 and is stored starting at 1: song 14 becomes
                    // 15. UpdateQueueItems checks this value against Start and End + 1.
                    var currentIndex = int.Parse(responseData.Element("song").Value) + 1; 

                    if (_queueContext.NowPlayingIndex != currentIndex)
                    {
                        _queueContext.NowPlayingIndex = currentIndex;
                        // Only the row markers are redrawn, and only while the queue view is
                        // showing.
                        UpdateQueueCurrentTrack();
                    }
                }
            }
            catch(Exception exception)
            {
                // Printed only while debugging is on; no error feedback is raised and polling
                // continues.
                Debug("ParseStatusResponse()", exception.ToString());
            }
        }

        /// <summary>
        /// Each newly entered level opens on its first page. The header is drawn before the rows,
        /// and UpdateBrowseItems then sets the back and next buttons from the page position.
        /// </summary>
        private void ParseBrowseResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Browse");
            }
            else
            {
                Debug(ColorYellow, responseData.ToString());
                _browseContext = new BrowseContext(responseData);
                _browseContext.SetEndpoints(0);
                UpdateBrowseContextHeader();
                UpdateBrowseItems();
            }
        }

        /// <summary>
        /// Reloads the level now at the top of the history, on the page stored in its Start.
        /// BrowseNext and BrowseBack keep that value current while paging.
        /// </summary>
        private void ParseBrowseBackResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Browse");
            }
            else
            {
                Debug(ColorYellow, responseData.ToString());
                _browseContext = new BrowseContext(responseData);
                _browseContext.SetEndpoints(_browseHistory.Peek().Start);
                UpdateBrowseContextHeader();
                UpdateBrowseItems();
            }
        }

        /// <summary>
        /// The presets view has no paging, search, play-all or service icon, so those header items
        /// are hidden before the rows are filled.
        /// </summary>
        private void ParsePresetsResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Presets");
            }
            else
            {
                Debug(ColorCyan, responseData.ToString());
                _presetsContext = new PresetsContext(responseData);

                SetBrowseServiceIconVisibility(Hide);
                SetListBackButtonVisibility(Hide);
                SetListNextButtonVisibility(Hide);
                SetSearchButtonVisibility(Hide);
                SetListNextButtonVisibility(Hide);
                SetListBackButtonVisibility(Hide);
                SetPlayAllButtonVisiblity(Hide);

                // Resets the rows that presets will fill. Presets show no second line and no
                // context menu and no autoplay button.
                for (ushort i = 1; i <= _presetsContext.Items.Count; i++)
                {
                    SetMainListItemType(i, ListItemTypeText);
                    SetMainListItemText2(i, string.Empty);
                    SetMainListItemContextMenuVisibility(i, Hide);
                    SetMainListItemAutoPlayVisibility(i, Hide);
                }
                
                // The title is fixed; it carries no count, unlike the queue title.
                SetMainListTitle("Presets");

                UpdatePresetsItems();
            }
        }

        /// <summary>
        /// First step of loading the queue view. The reply sets the length and the page window
        /// through the queue context, then the items of that window are requested; the list is
        /// drawn in ParseQueueSectionResponse.
        /// </summary>
        private void ParseQueueLengthResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Queue Length");
            }
            else
            {
                Debug(ColorBlack, responseData.ToString());
                _queueContext.UpdateLengthAndEndpoints(responseData);
                _httpComm.Get(_deviceAddress + "/Playlist?start=" + _queueContext.Start + "&end=" + _queueContext.End, ParseQueueSectionResponse);
            }
        }

        /// <summary>
        /// Used after a delete. It calls UpdateLengthOnly instead of UpdateLengthAndEndpoints
        /// before requesting the Start-End window again.
        /// </summary>
        private void ParseQueueUpdateResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Queue Update");
            }
            else
            {
                Debug(ColorBlack, responseData.ToString());
                _queueContext.UpdateLengthOnly(responseData);
                _httpComm.Get(_deviceAddress + "/Playlist?start=" + _queueContext.Start + "&end=" + _queueContext.End, ParseQueueSectionResponse);
            }
        }

        private void ParseQueueSectionResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Queue Section");
            }
            else
            {
                Debug(ColorWhite, responseData.ToString());
                // The context's Items hold only the requested window, so rows 1..Count map
                // straight onto it.
                _queueContext.PopulateData(responseData);

                if (_queueContext.Length == 0)
                {
                    SetMainListTitle("Queue (Empty)");
                }
                else
                {
                    // Start and End are zero-based and are shown from 1: Start 0, End 9, Length 25
                    // gives "Queue (1-10 of 25)".
                    SetMainListTitle("Queue (" + (_queueContext.Start + 1) + "-" + (_queueContext.End + 1) + " of " + _queueContext.Length + ")");
                }

                SetBrowseServiceIconVisibility(Hide);
                SetSearchButtonVisibility(Hide);
                SetPlayAllButtonVisiblity(Hide);

                // Every row is reset to plain text with its context menu shown. UpdateQueueItems
                // then marks the now-playing row as a track.
                for (ushort i = 1; i <= _queueContext.Items.Count; i++)
                {
                    SetMainListItemType(i, ListItemTypeText);
                    SetMainListItemContextMenuVisibility(i, Show);
                    SetMainListItemAutoPlayVisibility(i, Hide);
                }

                UpdateQueueItems();
            }
        }

        /// <summary>
        /// Fills the menu that MainListItemContextSelect has already made visible. Rows are
        /// numbered from 1 in item order, and the size is sent after the texts.
        /// </summary>
        private void ParseContextMenuResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Context Menu");
            }
            else
            {
                Debug(ColorBlack, responseData.ToString());
                _contextMenuResults = new BrowseContext(responseData);
                _contextMenuResults.SetEndpoints(0);

                ushort i = 1;
                foreach (var item in _contextMenuResults.Items)
                {
                    SetContextMenuItemText(i, item.Text1);
                    i++;
                }

                SetContextMenuListSize((ushort)_contextMenuResults.Items.Count);
            }
        }

        /// <summary>
        /// The reply text is the new level. It is scaled as in ParseStatusResponse and cached, so
        /// the next status poll with the same level sends nothing.
        /// </summary>
        private void ParseVolumeResponse(XElement responseData)
        {
            if (responseData.Name == "error")
            {
                RaiseErrorEvent(responseData, "Volume");
            }
            else
            {
                if (_volume != ushort.Parse(responseData.Value))
                {
                    _volume = ushort.Parse(responseData.Value);
                    SetVolumeFeedback( (ushort) (65536 * _volume / 101) );
                }
            }
        }

        /// <summary>
        /// Called by the host when a view tab is chosen, and internally by StartPolling and the
        /// initial browse reply.
        /// </summary>
        public void NavigationSelect(ushort selection)
        {
            
            // If the interface becomes unresponsive, or the user switches macros, this module won't be properly initialized.  So every time the user switches the list, reinitialize

            if (!_initialized)
            {
                // Before initialization the requested selection is not stored. The initial browse
                // reply then shows the browse view, so presets or queue have to be selected again
                // afterwards.
                _httpComm.Get(_deviceAddress + "/Services", ParseServicesResponse);
                _httpComm.Get(_deviceAddress + "/Browse", ParseInitialBrowseResponse);
            }
            else
            {
                // The selection is stored and fed back before any data arrives. Presets and queue
                // rows are drawn later by their reply parsers.
                _currentNavSelection = selection;
                SetNavigationSelectionFeedback(_currentNavSelection);

                switch (_currentNavSelection)
                {
                    // Browse redraws from the context already loaded and makes no request.
                    case NavBrowse:
                        UpdateBrowseContextHeader();
                        UpdateBrowseItems();
                        break;

                    case NavPresets:
                        _httpComm.Get(_deviceAddress + "/Presets", ParsePresetsResponse);
                        break;

                    case NavQueue:
                        // The queue is loaded in two requests: this one for the length, then the
                        // page window from ParseQueueLengthResponse.
                        _httpComm.Get(_deviceAddress + "/Playlist?length=1", ParseQueueLengthResponse);
                        break;
                }
            }
        }

        /// <summary>
        /// join is the one-based row on the list. Each view maps it to its own items and checks its
        /// own range.
        /// </summary>
        public void MainListItemSelect(ushort join)
        {
            switch (_currentNavSelection)
            {
                case NavBrowse:
                    BrowseItemSelect(join);
                    break;

                case NavPresets:
                    PresetItemSelect(join);
                    break;

                case NavQueue:
                    QueueItemSelect(join);
                    break;
            }
        }

        public void MainListItemContextSelect(ushort join)
        {
            // Joins are one-based while list indexes are zero-based. Browse items hold the whole
            // level, so the page Start is added; the queue's items hold only the shown page.
            var i = join - 1;
            // Browse opens the menu only for items with a context key. The menu is shown before
            // the reply arrives, and ParseContextMenuResponse fills it. The queue uses a fixed
            // three-entry menu and stores the row for ContextMenuItemSelect. The presets view has
            // no context menu.
            switch (_currentNavSelection)
            {
                case NavBrowse:
                    if (_browseContext.Items[i + _browseContext.Start].ContextMenuKey != null)
                    {
                        SetContextMenuVisibility(Show);
                        _httpComm.Get(_deviceAddress + "/Browse?key=" + _browseContext.Items[i + _browseContext.Start].ContextMenuKey, ParseContextMenuResponse);
                    }
                    break;

                case NavQueue:
                    // Kept as an index into the current queue page, read when a menu row is
                    // chosen.
                    _queueContext.ContextIndex = i;
                    _contextMenuResults = BrowseContext.QueueContextMenu();
                    SetContextMenuItemText(1, _contextMenuResults.Items[0].Text1);
                    SetContextMenuItemText(2, _contextMenuResults.Items[1].Text1);
                    SetContextMenuItemText(3, _contextMenuResults.Items[2].Text1);
                    SetContextMenuListSize(3);
                    SetContextMenuVisibility(Show);
                    break;
            }
        }

        public void MainListItemPlayAll(ushort join)
        {
            // Row numbers are offset by the page start: join 3 on a page starting at item 20 gives
            // item 21. The request has no reply handler.
            var i = join - 1 + _browseContext.Start;
            if (_browseContext.Items[i].AutoPlayUrl != null)
            {
                _httpComm.Get(_deviceAddress + _browseContext.Items[i].AutoPlayUrl, null);
            }
        }

        /// <summary>
        /// Only browse and queue page; in the presets view this does nothing. ListBack below
        /// follows the same routing.
        /// </summary>
        public void ListNext()
        {
            switch (_currentNavSelection)
            {
                case NavBrowse:
                    BrowseNext();
                    break;
                case NavQueue:
                    QueueNext();
                    break;
            }
        }

        public void ListBack()
        {
            switch (_currentNavSelection)
            {
                case NavBrowse:
                    BrowseBack();
                    break;
                case NavQueue:
                    QueueBack();
                    break;
            }
        }

        /// <summary>
        /// Resets the history to the root entry alone before requesting /Browse, so
        /// ParseBrowseResponse sees a single level and the back button stays hidden.
        /// </summary>
        public void BrowseHome()
        {
            _browseHistory.Clear();
            _browseHistory.Push(new BrowseHistoryItem("/Browse", 0));
            _httpComm.Get(_deviceAddress + "/Browse", ParseBrowseResponse);
            SetListBackButtonVisibility(Hide);
        }

        private void BrowseItemSelect(ushort join)
        {
            // Join 1 on a page starting at item 10 selects item 10. Rows past the loaded items are
            // ignored.
            int i = join - 1 + _browseContext.Start;

            if (i >= _browseContext.Items.Count) return;

            // The order matters when an item has several links: a browse key opens a new level
            // first, then a play URL, then an action URL. Play and action requests have no reply
            // handler.
            if (_browseContext.Items[i].BrowseKey != null)
            {
                // The new level's entry starts with the current page start. Leaving it reads only
                // the entry below, and paging at the new level overwrites this value.
                _browseHistory.Push(new BrowseHistoryItem("/Browse?key=" + _browseContext.Items[i].BrowseKey, _browseContext.Start));
                _httpComm.Get(_deviceAddress + "/Browse?key=" + _browseContext.Items[i].BrowseKey, ParseBrowseResponse);
            }
            else if (_browseContext.Items[i].PlayUrl != null)
            {
                _httpComm.Get(_deviceAddress + _browseContext.Items[i].PlayUrl, null);
            }
            else if (_browseContext.Items[i].ActionUrl != null)
            {
                _httpComm.Get(_deviceAddress + _browseContext.Items[i].ActionUrl, null);
            }
        }

        /// <summary>
        /// On the first page the level is left: its entry is popped and the level beneath is
        /// requested again, reopening on its stored Start. Otherwise it pages back within the
        /// loaded items and records the new Start on the current entry. Pop or Peek on too few
        /// entries throws; the back button is shown only when Start &gt; 0 or more than one entry
        /// exists.
        /// </summary>
        private void BrowseBack()
        {
            if (_browseContext.Start == 0)
            {
                _browseHistory.Pop();
                _httpComm.Get(_deviceAddress + _browseHistory.Peek().Url, ParseBrowseBackResponse);
            }
            else
            {
                _browseContext.PrevPage();
                _browseHistory.Peek().Start = _browseContext.Start;

                UpdateBrowseContextHeader();
                UpdateBrowseItems();
            }
        }

        /// <summary>
        /// A server-side next key is entered as a new history level, so going back from it takes
        /// the pop path. Otherwise it pages forward within the loaded items and records the new
        /// Start on the current entry.
        /// </summary>
        private void BrowseNext()
        {
            if (_browseContext.NextKey != null)
            {
                _browseHistory.Push(new BrowseHistoryItem("/Browse?key=" + _browseContext.NextKey, _browseContext.Start));
                _httpComm.Get(_deviceAddress + "/Browse?key=" + _browseContext.NextKey, ParseBrowseResponse);
            }
            else
            {
                _browseContext.NextPage();
                _browseHistory.Peek().Start = _browseContext.Start;

                UpdateBrowseContextHeader();
                UpdateBrowseItems();
            }
        }

        public void Search()
        {
            // Without a search key on the current level, the call sends nothing.
            if (_browseContext.SearchKey != null)
            {
                // The search text is URL encoded into the query, and the search becomes a history
                // level so that back returns from it.
                _browseHistory.Push(new BrowseHistoryItem("/Browse?key=" + _browseContext.SearchKey + "&q=" + HttpUtility.UrlEncode(SearchText), _browseContext.Start));
                _httpComm.Get(_deviceAddress + "/Browse?key=" + _browseContext.SearchKey + "&q=" + HttpUtility.UrlEncode(SearchText), ParseBrowseResponse);
            }
        }

        /// <summary>
        /// The icon is sent only when the computed URL differs from the last one sent. Title,
        /// search, back, next and play-all visibility are sent every time.
        /// </summary>
        private void UpdateBrowseContextHeader()
        {
            if (_serviceIconUrl != _browseContext.ServiceIcon)
            {
                if (_browseContext.ServiceIcon != null)
                {
                    // Absolute icon URLs are used as they are; any other path gets DeviceAddress
                    // in front.
                    if (_browseContext.ServiceIcon.Contains("http"))
                    {
                        _serviceIconUrl = _browseContext.ServiceIcon;
                        SetBrowseServiceIconUrl(_serviceIconUrl);
                    }
                    else
                    {
                        _serviceIconUrl = _deviceAddress + _browseContext.ServiceIcon;
                        SetBrowseServiceIconUrl(_serviceIconUrl);
                    }
                    SetBrowseServiceIconVisibility(Show);
                }
                else
                {
                    SetBrowseServiceIconVisibility(Hide);
                }
            }

            SetMainListTitle(_browseContext.ServiceName ?? string.Empty);
            SetSearchButtonVisibility(_browseContext.SearchKey != null ? Show : Hide);
            // This only looks at history depth. UpdateBrowseItems, which runs next in every caller
            // in this class, also shows back when Start > 0.
            SetListBackButtonVisibility(_browseHistory.Count > 1 ? Show : Hide);
            SetListNextButtonVisibility(_browseContext.NextKey != null ? Show : Hide);
            SetPlayAllButtonVisiblity(_browseContext.PlayUrl != null ? Show : Hide);
        }

        private void UpdateBrowseItems()
        {
            ushort j = 1;

            // Items Start through End inclusive fill rows from 1: Start 10 and End 19 fill rows
            // 1-10.
            for (int i = _browseContext.Start; i <= _browseContext.End; i++)
            {
                SetMainListItemType(j, _browseContext.Items[i].Type);

                if (_browseContext.Items[i].HasImage)
                {
                    SetMainListItemImageVisibility(j, Show);

                    // Item images without "http" are device-relative and get DeviceAddress in
                    // front.
                    if (_browseContext.Items[i].Image.Contains("http"))
                    {
                        SetMainListItemImageUrl(j, _browseContext.Items[i].Image);
                    }
                    else
                    {
                        SetMainListItemImageUrl(j, _deviceAddress + _browseContext.Items[i].Image);
                    }
                }
                else
                {
                    SetMainListItemImageVisibility(j, Hide);
                }

                SetMainListItemText1(j, _browseContext.Items[i].Text1);
                SetMainListItemText2(j, _browseContext.Items[i].Text2);
                SetMainListItemContextMenuVisibility(j, _browseContext.Items[i].ContextMenuState);
                SetMainListItemAutoPlayVisibility(j, _browseContext.Items[i].AutoPlayState);

                j++;
            }

            // After the loop j is one past the last row filled, so the decrement gives the row
            // count (10 in the example above).
            j--;
            SetMainListSize(j);
            // Sends row 1 and then 0, so the list scrolls to the top and the output is left at 0.
            SetMainListScrollToItem(1);
            SetMainListScrollToItem(0);

            // Next is shown when loaded items remain past End, or when the server offers a next
            // key.
            if (_browseContext.Items.Count > _browseContext.End + 1)
            {
                SetListNextButtonVisibility(Show);
            }
            else if (_browseContext.NextKey != null)
            {
                SetListNextButtonVisibility(Show);
            }
            else
            {
                SetListNextButtonVisibility(Hide);
            }

            // Back is shown on a later page of this level, or when a level exists to return to.
            if (_browseContext.Start > 0)
            {
                SetListBackButtonVisibility(Show);
            }
            else if (_browseHistory.Count > 1)
            {
                SetListBackButtonVisibility(Show);
            }
            else
            {
                SetListBackButtonVisibility(Hide);
            }
        }

        private void PresetItemSelect(ushort join)
        {
            // Rows past the preset count are ignored; row n recalls the nth preset's Id.
            if (join > _presetsContext.Items.Count) return;

            var i = join - 1;
            _httpComm.Get(_deviceAddress + "/Preset?id=" + _presetsContext.Items[i].Id, null);
        }

        /// <summary>
        /// Every preset row shows an image. URLs without "http" get DeviceAddress in front.
        /// </summary>
        private void UpdatePresetsItems()
        {
            ushort k = 1;
            foreach (var item in _presetsContext.Items)
            {
                if (item.Image.Contains("http"))
                {
                    SetMainListItemImageUrl(k, item.Image);
                }
                else
                {
                    SetMainListItemImageUrl(k, _deviceAddress + item.Image);
                }
                SetMainListItemImageVisibility(k, Show);
                SetMainListItemText1(k, item.Name);
                k++;
            }
            SetMainListSize((ushort) _presetsContext.Items.Count);
        }

        public void NextPreset()
        {
            // The ids "+" and "-" are sent as they are to step presets on the player. PresetRecall
            // below sends the given number directly.
            _httpComm.Get(_deviceAddress + "/Preset?id=+", null);
        }

        public void PreviousPreset()
        {
            _httpComm.Get(_deviceAddress + "/Preset?id=-", null);
        }

        public void PresetRecall(ushort presetNum)
        {
            _httpComm.Get(_deviceAddress + "/Preset?id=" + presetNum, null);
        }

        private void QueueItemSelect(ushort join)
        {
            // Rows past the current page are ignored, and items without an Id send nothing.
            if (join > _queueContext.Items.Count) return;

            var i = join - 1;
            if (_queueContext.Items[i].Id != null)
            {
                _httpComm.Get(_deviceAddress + "/Play?id=" + _queueContext.Items[i].Id, null);   
            }
        }

        private void QueueNext()
        {
            // The page is moved in the context first, so the request carries the new window. The
            // list is redrawn when the section reply arrives.
            _queueContext.NextPage();
            _httpComm.Get(_deviceAddress + "/Playlist?start=" + _queueContext.Start + "&end=" + _queueContext.End, ParseQueueSectionResponse);
        }

        private void QueueBack()
        {
            _queueContext.PrevPage();
            _httpComm.Get(_deviceAddress + "/Playlist?start=" + _queueContext.Start + "&end=" + _queueContext.End, ParseQueueSectionResponse);
        }

        private void UpdateQueueItems()
        {
            ushort i = 1;
            foreach (var item in _queueContext.Items)
            {
                SetMainListItemText1(i, item.Title);
                SetMainListItemText2(i, item.Artist);

                // Each row's icon comes from the service named on the item. It is always prefixed
                // with DeviceAddress, and the image is hidden when the service is unknown.
                if (_services.ContainsKey(item.Service))
                {
                    SetMainListItemImageUrl(i, _deviceAddress + _services[item.Service].Icon);
                    SetMainListItemImageVisibility(i, Show);
                }
                else
                {
                    SetMainListItemImageVisibility(i, Hide);
                }
                i++;
            }
            SetMainListSize((ushort) _queueContext.Items.Count);

            if (_queueContext.Start > 0)
                SetListBackButtonVisibility(Show);
            else
                SetListBackButtonVisibility(Hide);

            // Next is shown while items remain past the window: Length 25 with End 19 gives 24 >
            // 19, so it is shown.
            if (_queueContext.Length - 1 > _queueContext.End)
                SetListNextButtonVisibility(Show);
            else
                SetListNextButtonVisibility(Hide);

            // NowPlayingIndex starts at 1, so it falls on this page when Start < index <= End + 1.
            // With Start 10, End 19 and song 14 (index 15), the track is on this page and gets
            // marked and scrolled to.
            if ((_queueContext.NowPlayingIndex > _queueContext.Start) && (_queueContext.NowPlayingIndex <= _queueContext.End + 1))
            {
                SetMainListScrollToItem(_queueContext.ScrollToItem);
                SetMainListScrollToItem(0);
                SetMainListItemType(_queueContext.ScrollToItem, ListItemTypeTrack);
            }
            else
            {
                // When the playing track is on another page, the list scrolls to the top instead.
                SetMainListScrollToItem(1);
                SetMainListScrollToItem(0);
            }
        }

        private void UpdateQueueCurrentTrack()
        {
            // Skipped unless the queue view is showing. All rows are reset to text first so that
            // only one row stays marked.
            if (_currentNavSelection == NavQueue)
            {
                for (ushort i = 1; i <= _queueContext.Items.Count; i++)
                {
                    SetMainListItemType(i, ListItemTypeText);
                }
                SetMainListItemType(_queueContext.ScrollToItem, ListItemTypeTrack);
            }
        }

        public void PlayPause()
        {
            // The choice follows the cached state from the last poll. While Warming, nothing is
            // sent, and the button changes only once a later status reply reports the new state.
            if (_playing == (ushort) GeneralPlaybackStates.Playing)
                _httpComm.Get(_deviceAddress + "/Pause", null);
            else if (_playing == (ushort) GeneralPlaybackStates.Stopped)
                _httpComm.Get(_deviceAddress + "/Play", null);
        }

        public void Play()
        {
            _httpComm.Get(_deviceAddress + "/Play", null);
        }

        public void Pause()
        {
            _httpComm.Get(_deviceAddress + "/Pause", null);
        }

        public void Stop()
        {
            _httpComm.Get(_deviceAddress + "/Stop", null);
        }

        public void Back()
        {
            // Uses the back URL stored from the status actions for the current service, or /Back
            // when none was stored. Skip below follows the same pattern with /Skip.
            if (_currentService.BackUrl != null)
            {
                _httpComm.Get(_deviceAddress + _currentService.BackUrl, null);
            }
            else
            {
                _httpComm.Get(_deviceAddress + "/Back", null);
            }
        }

        public void Skip()
        {
            if (_currentService.SkipUrl != null)
            {
                _httpComm.Get(_deviceAddress + _currentService.SkipUrl, null);
            }
            else
            {
                _httpComm.Get(_deviceAddress + "/Skip", null);
            }
        }

        public void Shuffle()
        {
            // Any nonzero cached mode sends state 0. The cached mode changes only when a later
            // status reply reports it.
            if (_shuffleMode == 0)
            {
                _httpComm.Get(_deviceAddress + "/Shuffle?state=1", null);
            }
            else
            {
                _httpComm.Get(_deviceAddress + "/Shuffle?state=0", null);
            }
        }

        public void Repeat()
        {
            // Cycles the cached mode 0 to 1, 1 to 2 and 2 to 0. When the mode was 0, a second
            // request to /Repeat without a state follows the first.
            switch (_repeatMode)
            {
                case 0:
                    _httpComm.Get(_deviceAddress + "/Repeat?state=1", null);
                    break;

                case 1:
                    _httpComm.Get(_deviceAddress + "/Repeat?state=2", null);
                    break;

                case 2:
                    _httpComm.Get(_deviceAddress + "/Repeat?state=0", null);
                    break;
            }

            if (_repeatMode == 0)
            {
                _httpComm.Get(_deviceAddress + "/Repeat", null);
            }
        }

        public void Love()
        {
            // Sends the love URL from the status actions. If a notification text exists, it is
            // shown, the calling thread sleeps for 4 s, and the notification is hidden. Ban below
            // works the same way.
            if (_currentService.LoveUrl != null)
            {
                _httpComm.Get(_deviceAddress + _currentService.LoveUrl, null);

                if (_currentService.LoveNotification != null)
                {
                    SetNotificationText(_currentService.LoveNotification);
                    SetNotificationVisibility(Show);
                    CrestronEnvironment.Sleep(4000);
                    SetNotificationVisibility(Hide);
                }
            }
        }

        public void Ban()
        {
            if (_currentService.BanUrl != null)
            {
                _httpComm.Get(_deviceAddress + _currentService.BanUrl, null);

                if (_currentService.BanNotification != null)
                {
                    SetNotificationText(_currentService.BanNotification);
                    SetNotificationVisibility(Show);
                    CrestronEnvironment.Sleep(4000);
                    SetNotificationVisibility(Hide);
                }
            }
        }

        /// <summary>
        /// The value goes to the player unscaled as the level. The reply is scaled back for
        /// feedback in ParseVolumeResponse.
        /// </summary>
        public void SetVolume(ushort value)
        {
            _httpComm.Get(_deviceAddress + "/Volume?level=" + value, ParseVolumeResponse);
        }

        /// <summary>
        /// Decides the visibility of the seven transport outputs on each status reply: first a
        /// default set per service type, then overrides from the reply's actions element.
        /// </summary>
        private void UpdateTransportsVisibility(XElement actions)
        {
            ushort backButtonFb = Hide;
            ushort skipButtonFb = Hide;
            ushort skipCountVis = Hide;
            ushort loveButtonFb = Hide;
            ushort banButtonFb = Hide;
            ushort shuffleButtonFb = Hide;
            ushort repeatButtonFb = Hide;

            // Service types without a case here keep every button hidden, as the initial values
            // set them.
            switch (_currentService.Type)
            {
                case ServiceType.LocalMusic:
                    backButtonFb = Show;
                    skipButtonFb = Show;
                    skipCountVis = Hide;
                    loveButtonFb = Hide;
                    banButtonFb = Hide;
                    shuffleButtonFb = Show;
                    repeatButtonFb = Show;
                    break;

                case ServiceType.Alarms:
                    backButtonFb = Hide;
                    skipButtonFb = Hide;
                    skipCountVis = Hide;
                    loveButtonFb = Hide;
                    banButtonFb = Hide;
                    shuffleButtonFb = Hide;
                    repeatButtonFb = Hide;
                    break;

                case ServiceType.AudioInputs:
                    backButtonFb = Hide;
                    skipButtonFb = Hide;
                    skipCountVis = Hide;
                    loveButtonFb = Hide;
                    banButtonFb = Hide;
                    shuffleButtonFb = Hide;
                    repeatButtonFb = Hide;
                    break;

                case ServiceType.RadioService:
                    backButtonFb = Hide;
                    skipButtonFb = Hide;
                    skipCountVis = Hide;
                    loveButtonFb = Hide;
                    banButtonFb = Hide;
                    shuffleButtonFb = Hide;
                    repeatButtonFb = Hide;
                    break;

                case ServiceType.CloudService:
                    skipCountVis = Hide;
                    loveButtonFb = Hide;
                    banButtonFb = Hide;
                    // Cloud services hide back, skip, shuffle and repeat while the status carries
                    // a stream URL, and show them otherwise.
                    if (_streamUrlPresent)
                    {
                        backButtonFb = Hide;
                        skipButtonFb = Hide;
                        shuffleButtonFb = Hide;
                        repeatButtonFb = Hide;
                    }
                    else
                    {
                        backButtonFb = Show;
                        skipButtonFb = Show;
                        shuffleButtonFb = Show;
                        repeatButtonFb = Show;
                    }
                    break;
            }

            if (actions != null)
            {
                // Each action element must have a name attribute. An action with a url shows its
                // button and stores the URL on the current service. Stored URLs are not cleared
                // when a later reply lacks the action, but the button then follows the type
                // default.
                foreach (var element in actions.Elements())
                {
                    switch (element.Attribute("name").Value)
                    {
                        case "back":
                            if (element.Attribute("url") != null)
                            {
                                backButtonFb = Show;
                                _currentService.BackUrl = element.Attribute("url").Value;
                            }
                            else
                            {
                                backButtonFb = Hide;
                            }
                            break;

                        case "skip":
                            if (element.Attribute("url") != null)
                            {
                                skipButtonFb = Show;
                                _currentService.SkipUrl = element.Attribute("url").Value;

                                if (element.Attribute("count") != null)
                                {
                                    skipCountVis = Show;

                                    // The count is shown on every reply that carries it, but its
                                    // text is sent only when it changes.
                                    if (_skipCountText != element.Attribute("count").Value)
                                    {
                                        _skipCountText = element.Attribute("count").Value;
                                        SetSkipCountText(_skipCountText);
                                    }

                                }
                            }
                            else
                                skipButtonFb = Hide;
                            break;

                        case "love":
                            if (element.Attribute("url") != null)
                            {
                                loveButtonFb = Show;
                                _currentService.LoveUrl = element.Attribute("url").Value;

                                if (element.Attribute("notification") != null)
                                {
                                    _currentService.LoveNotification = element.Attribute("notification").Value;
                                }
                            }
                            else
                                loveButtonFb = Hide;
                            break;

                        case "ban":
                            if (element.Attribute("url") != null)
                            {
                                banButtonFb = Show;
                                _currentService.BanUrl = element.Attribute("url").Value;

                                if (element.Attribute("notification") != null)
                                {
                                    _currentService.BanNotification = element.Attribute("notification").Value;
                                }
                            }
                            else
                                banButtonFb = Hide;
                            break;
                    }
                }
            }

            // All seven outputs are sent on every call, changed or not.
            SetBackButtonVisibility(backButtonFb);
            SetSkipButtonVisibility(skipButtonFb);
            SetSkipCountVisibility(skipCountVis);
            SetLoveButtonVisibility(loveButtonFb);
            SetBanButtonVisibility(banButtonFb);
            SetShuffleButtonVisibility(shuffleButtonFb);
            SetRepeatButtonVisibility(repeatButtonFb);
        }

        public void PlayAll()
        {
            // Plays the whole current browse level, if the level has a play URL.
            if (_browseContext.PlayUrl != null)
            {
                _httpComm.Get(_deviceAddress + _browseContext.PlayUrl, null);
            }
        }

        public void ContextMenuClose()
        {
            SetContextMenuVisibility(Hide);
        }

        public void ContextMenuItemSelect(ushort join)
        {
            var i = join - 1;
            switch (_currentNavSelection)
            {
                case NavBrowse:
                    // In browse, a row without an action URL does nothing and leaves the menu
                    // open.
                    if (_contextMenuResults.Items[i].ActionUrl != null)
                    {
                        _httpComm.Get(_deviceAddress + _contextMenuResults.Items[i].ActionUrl, null);
                        SetContextMenuVisibility(Hide);
                    }
                    break;

                case NavQueue:
                    // Queue menu rows: 1 plays the stored item, 2 deletes it and refreshes the
                    // length while keeping the window, and 3 clears the queue and reloads it from
                    // its length. The menu closes after any row.
                    switch (join)
                    {
                        case 1:
                            _httpComm.Get(_deviceAddress + "/Play?id=" + _queueContext.Items[_queueContext.ContextIndex].Id, null);
                            break;

                        case 2:
                            _httpComm.Get(_deviceAddress + "/Delete?id=" + _queueContext.Items[_queueContext.ContextIndex].Id, null);
                            _httpComm.Get(_deviceAddress + "/Playlist?length=1", ParseQueueUpdateResponse);
                            break;

                        case 3:
                            _httpComm.Get(_deviceAddress + "/Clear", null);
                            _httpComm.Get(_deviceAddress + "/Playlist?length=1", ParseQueueLengthResponse);
                            break;
                    }
                    SetContextMenuVisibility(Hide);
                    break;
            }
            
        }

        public void SelectInput(ushort inputNum)
        {
            // 0 is Bluetooth, 1 and 2 are analog inputs 1 and 2, and 3 and 4 are S/PDIF inputs 1
            // and 2. Other numbers send nothing.
            switch (inputNum)
            {
                case 0:
                    _httpComm.Get(_deviceAddress + "/Play?inputType=bluetooth", null);
                    break;
                case 1:
                    _httpComm.Get(_deviceAddress + "/Play?inputType=analog&id=1", null);
                    break;
                case 2:
                    _httpComm.Get(_deviceAddress + "/Play?inputType=analog&id=2", null);
                    break;
                case 3:
                    _httpComm.Get(_deviceAddress + "/Play?inputType=spdif&id=1", null);
                    break;
                case 4:
                    _httpComm.Get(_deviceAddress + "/Play?inputType=spdif&id=2", null);
                    break;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each request URL is this value followed by a path beginning with '/'. Setting it
        /// replaces the queue context, so queue paging and the now-playing index start over.
        /// </summary>
        public string DeviceAddress
        {
            get { return _deviceAddress; }
            set
            {
                _deviceAddress = value;
                _queueContext = new QueueContext();
            }
        }

        /// <summary>
        /// Any nonzero value turns on local and HttpComm debugging, tagged with SymbolName. Zero
        /// turns off only local output; HttpComm is not told.
        /// </summary>
        public ushort DebugOn
        {
            set
            {
                if (value > 0)
                {
                    _debug = true;
                    _httpComm.TurnDebugOn(SymbolName);
                    Debug(ColorBlue, "Debugging Enabled");
                }
                else
                    _debug = false;
            }
        }

        /// <summary>
        /// Tags console lines, error log entries and HttpComm debugging for this instance.
        /// </summary>
        public string SymbolName = String.Empty;

        /// <summary>
        /// Every output is sent by calling these properties directly, so each one used by a code
        /// path has to be assigned before that path runs.
        /// </summary>
        public AnalogSignalDelegate SetNavigationSelectionFeedback { get; set; }
        public SerialSignalDelegate SetPlayerNameFeedback { get; set; }
        public SerialSignalDelegate SetMainListTitle { get; set; }
        public AnalogSignalDelegate SetMainListScrollToItem { get; set; }
        public AnalogSignalDelegate SetMainListSize { get; set; }
        public SerialJoinDelegate SetMainListItemText1 { get; set; }
        public SerialJoinDelegate SetMainListItemText2 { get; set; }
        public SerialJoinDelegate SetMainListItemImageUrl { get; set; }
        public DigitalJoinDelegate SetMainListItemImageVisibility { get; set; }
        public AnalogJoinDelegate SetMainListItemType { get; set; }
        public DigitalJoinDelegate SetMainListItemAutoPlayVisibility { get; set; }
        public DigitalJoinDelegate SetMainListItemContextMenuVisibility { get; set; }
        public DigitalSignalDelegate SetBrowseServiceIconVisibility { get; set; }
        public SerialSignalDelegate SetBrowseServiceIconUrl { get; set; }
        public DigitalSignalDelegate SetSearchButtonVisibility { get; set; }
        public DigitalSignalDelegate SetListNextButtonVisibility { get; set; }
        public DigitalSignalDelegate SetListBackButtonVisibility { get; set; }
        public DigitalSignalDelegate SetPlayAllButtonVisiblity { get; set; }
        public DigitalSignalDelegate SetContextMenuVisibility { get; set; }
        public SerialJoinDelegate SetContextMenuItemText { get; set; }
        public AnalogSignalDelegate SetContextMenuListSize { get; set; }
        public DigitalSignalDelegate SetBackButtonVisibility { get; set; }
        public DigitalSignalDelegate SetSkipButtonVisibility { get; set; }
        public DigitalSignalDelegate SetSkipCountVisibility { get; set; }
        public SerialSignalDelegate SetSkipCountText { get; set; }
        public DigitalSignalDelegate SetLoveButtonVisibility { get; set; }
        public DigitalSignalDelegate SetBanButtonVisibility { get; set; }
        public DigitalSignalDelegate SetShuffleButtonVisibility { get; set; }
        public DigitalSignalDelegate SetRepeatButtonVisibility { get; set; }
        public DigitalSignalDelegate SetTrackLengthVisibility { get; set; }
        public SerialSignalDelegate SetTrackCurrentTimeText { get; set; }
        public SerialSignalDelegate SetTrackTotalTimeText { get; set; }
        public AnalogSignalDelegate SetTrackProgressFeedback { get; set; }
        public AnalogSignalDelegate SetPlayButtonMode { get; set; }
        public AnalogSignalDelegate SetShuffleMode { get; set; }
        public AnalogSignalDelegate SetRepeatMode { get; set; }
        public SerialSignalDelegate SetStatusImageUrl { get; set; }
        public SerialSignalDelegate SetTitle1TextFeedback { get; set; }
        public SerialSignalDelegate SetTitle2TextFeedback { get; set; }
        public SerialSignalDelegate SetTitle3TextFeedback { get; set; }
        public SerialSignalDelegate SetStationImageUrl { get; set; }
        public SerialSignalDelegate SetServiceNameFeedback { get; set; }
        public DigitalSignalDelegate SetNotificationVisibility { get; set; }
        public SerialSignalDelegate SetNotificationText { get; set; }
        public DigitalSignalDelegate SetErrorEventFeedback { get; set; }
        public SerialSignalDelegate SetErrorMessageText { get; set; }
        public AnalogSignalDelegate SetVolumeFeedback { get; set; }
        public DigitalSignalDelegate SetVolumeVisibility { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Transport failures stop polling. The error text is sent, the error output is pulsed 1
        /// then 0, and the text is written to the error log. ErrorOk restarts polling.
        /// </summary>
        private void OnHttpError(object o, HttpComm.ErrorEventArgs args)
        {
            StopPolling();
            Debug(ColorRed, args.Message);
            SetErrorMessageText(args.Message);
            SetErrorEventFeedback(1);
            SetErrorEventFeedback(0);
            ErrorLog.Notice("BluOS @ " + SymbolName + ": " + args.Message);
        }

        /// <summary>
        /// Handles error replies from the player. The message comes from a message child element
        /// first, or else from a message attribute. Polling is not stopped, and the error output is
        /// pulsed 1 then 0 as in OnHttpError.
        /// </summary>
        private void RaiseErrorEvent(XElement responseData, string description)
        {
            string message = "";

            if (responseData.Element("message") != null)
            {
                message = "Error with " + description + " request: " + responseData.Element("message").Value;
            }
            else if (responseData.Attribute("message") != null)
            {
                message = "Error with " + description + " request: " + responseData.Attribute("message").Value;
            }

            Debug(ColorRed, message);
            SetErrorMessageText(message);
            SetErrorEventFeedback(1);
            SetErrorEventFeedback(0);
            ErrorLog.Notice("BluOS @ " + SymbolName + ": " + message);
        }

        /// <summary>
        /// Restarts everything through StartPolling, which also requests the services, audio modes
        /// and root browse level again.
        /// </summary>
        public void ErrorOk()
        {
            StartPolling();
        }

        #endregion
    }
}
