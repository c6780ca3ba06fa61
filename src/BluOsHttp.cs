/*
 * Turns the device's XML replies into preset and browse list models, and fetches that XML over
 * HTTP. HttpComm lets one request run at a time by holding a mutex across the send and the wait. A
 * callback on another invoked thread sets the wait event, parses the body as an XML fragment and
 * passes it to the caller's action. BrowseContext gathers categories and items into one flat list
 * and pages through it in windows of 50, using Start and End as inclusive indexes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXmlLinq;
using Crestron.SimplSharp.CrestronXml;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;

namespace BluOs
{
	/// <summary>
	/// Holds one PresetItem for each direct "preset" child, in document order; with no such
	/// children Items is empty.
	/// </summary>
	public class PresetsContext
	{
		public List<PresetItem> Items;

		public PresetsContext()
		{
			Items = new List<PresetItem>();
		}

		public PresetsContext(XElement data)
		{
			Items = new List<PresetItem>();

			foreach (var element in data.Elements("preset"))
			{
				Items.Add(new PresetItem(element));
			}
		}
	}

	public class PresetItem
	{
		public SimplSharpString Name;	// because this must be accessable via serial
		public string Image;
		public string Id;
		public string Url;

		public PresetItem()
		{
			Name = string.Empty;
			Image = string.Empty;
			Id = string.Empty;
			Url = string.Empty;
		}

		public PresetItem(XElement data)
		{
			// The name and id attributes must be present, since .Value is read without a null
			// check.
			Name = data.Attribute("name").Value;
			Id = data.Attribute("id").Value;

			if (data.Attribute("image") != null)
			{
				Image = data.Attribute("image").Value;
			}
			else
			{
				// Presets without an image attribute get this fixed default path.
				Image = "/images/noartwork.jpg";
			}

			if (data.Attribute("url") != null)
			{
				Url = data.Attribute("url").Value;
				
				if (!Url.Contains("Play?"))
				{
					Url = "Play?url=" + Url;
				}
			}
		}
	}
	
	/// <summary>
	/// Built from a browse reply, or empty through the default constructor. Callers pick which
	/// items to show with Start and End, using SetEndpoints, NextPage and PrevPage.
	/// </summary>
	public class BrowseContext
	{
		public string ServiceIcon;
		public string ServiceName;
		public string SearchKey;
		public string NextKey;
		public string Type;
		public string PlayUrl;

		public int Start;
		public int End;

		public List<BrowseItem> Items;

		public BrowseContext()
		{
			Items = new List<BrowseItem>();
			Start = 0;
		}

		public BrowseContext(XElement data)
		{
			Items = new List<BrowseItem>();

			if(data.Attribute("playURL") != null)
				PlayUrl = data.Attribute("playURL").Value;

			if (data.Attribute("serviceIcon") != null)
				ServiceIcon = data.Attribute("serviceIcon").Value;

			if (data.Attribute("serviceName") != null)
				ServiceName = data.Attribute("serviceName").Value;

			// The search and next-page keys are stored URL-encoded, so callers must not encode
			// them again.
			if (data.Attribute("searchKey") != null)
				SearchKey = HttpUtility.UrlEncode(data.Attribute("searchKey").Value);

			// An empty nextKey leaves NextKey null, the same as when the attribute is missing.
			if (data.Attribute("nextKey") != null)
				if(data.Attribute("nextKey").Value.Length > 0)
					NextKey = HttpUtility.UrlEncode(data.Attribute("nextKey").Value);
			
			if (data.Attribute("type") != null)
				Type = data.Attribute("type").Value;

			// A category with text adds a header row, so "Albums" becomes "[Albums]" with no
			// image, followed by that category's items. Top-level items are added after all
			// categories.
			foreach (var category in data.Elements("category"))
			{
				if (category.Attribute("text") != null)
				{
					var item = new BrowseItem();
					item.Text1 = "[" + category.Attribute("text").Value + "]";
					item.HasImage = false;
					Items.Add(item);
				}

				foreach (var element in category.Elements("item"))
				{
					Items.Add(new BrowseItem(element));
				}
			}

			foreach (var element in data.Elements("item"))
			{
				Items.Add(new BrowseItem(element));
			}
		}

		/// <summary>
		/// Sets a window of up to 50 items. With 120 items, SetEndpoints(0) gives End 49 and
		/// SetEndpoints(100) gives End 119. Exactly 50 items gives End 49, and an empty list gives
		/// End -1.
		/// </summary>
		public void SetEndpoints(int startValue)
		{
			Start = startValue;

			if(Items.Count > Start + 50)
			{
				End = Start + 49;
			}
			else
			{
				End = Items.Count - 1;
			}
		}

		/// <summary>
		/// A fixed three-row menu whose window covers all three rows.
		/// </summary>
		public static BrowseContext QueueContextMenu()
		{
			var ctx = new BrowseContext();
			ctx.Items.Add(new BrowseItem("Play Now"));
			ctx.Items.Add(new BrowseItem("Delete From Queue"));
			ctx.Items.Add(new BrowseItem("Clear Queue"));
			ctx.Start = 0;
			ctx.End = 2;

			return ctx;
		}

		/// <summary>
		/// Moves forward only if items remain past End. With 120 items, End 49 becomes Start 50,
		/// End 99, then Start 100, End 119. After that, nothing changes.
		/// </summary>
		public void NextPage()
		{
			if (Items.Count - 1 > End)
			{
				Start += 50;
			
				if (Items.Count <= End + 50)
				{
					End = Items.Count - 1;
				}
				else
				{
					End += 50;
				}
			}
		}

		/// <summary>
		/// Moves back by a full window: Start 100, End 119 becomes Start 50, End 99.
		/// </summary>
		public void PrevPage()
		{
			if(Start > 0)
			{
				Start -= 50;
				End = Start + 49;
			}
		}
	}

	/// <summary>
	/// One list row. AutoPlayState and ContextMenuState are 0/1 flags for whether AutoPlayUrl and
	/// ContextMenuKey apply.
	/// </summary>
	public class BrowseItem
	{
		public ushort Type;
		public SimplSharpString Text1;
		public SimplSharpString Text2;
		public string Image;
		public bool HasImage;
		public string BrowseKey;
		public string PlayUrl;
		public string AutoPlayUrl;
		public string ContextMenuKey;
		public string ActionUrl;
		public ushort AutoPlayState;
		public ushort ContextMenuState;

		public BrowseItem()
		{
			Type = BluOsDevice.ListItemTypeText;
			Text1 = string.Empty;
			Text2 = string.Empty;
			HasImage = false;
			AutoPlayState = 0;
			ContextMenuState = 0;
		}

		public BrowseItem(string text)
		{
			Type = BluOsDevice.ListItemTypeText;
			Text1 = text;
			Text2 = string.Empty;
			HasImage = false;
			AutoPlayState = 0;
			ContextMenuState = 0;
		}

		public BrowseItem(XElement data)
		{
			
			// An unknown or missing type falls back to the text type.
			if (data.Attribute("type") != null)
			{
				switch (data.Attribute("type").Value)
				{
					// Link
					case "link":
						Type = BluOsDevice.ListItemTypeLink;
						break;

					// Audio File
					case "audio":
						Type = BluOsDevice.ListItemTypeAudio;
						break;

					// Artist
					case "artist":
						Type = BluOsDevice.ListItemTypeArtist;
						break;

					// Composer
					case "composer":
						Type = BluOsDevice.ListItemTypeComposer;
						break;

					// Album
					case "album":
						Type = BluOsDevice.ListItemTypeAlbum;
						break;

					// Playlist
					case "playlist":
						Type = BluOsDevice.ListItemTypePlaylist;
						break;

					// Track
					case "track":
						Type = BluOsDevice.ListItemTypeTrack;
						break;

					// Text
					case "text":
						Type = BluOsDevice.ListItemTypeText;
						break;

					// Section
					case "section":
						Type = BluOsDevice.ListItemTypeSection;
						break;

					// Folder
					case "folder":
						Type = BluOsDevice.ListItemTypeFolder;
						break;

					default:
						Type = BluOsDevice.ListItemTypeText;
						break;
				}
			}
			else
			{
				Type = BluOsDevice.ListItemTypeText;
			}

			Text1 = data.Attribute("text") != null ? data.Attribute("text").Value : string.Empty;
			// Both text fields are set to UTF-8 encoding. Text2 is also cut to its first 255
			// characters.
			Text1.StringEncoding = CrestronStringEncoding.eStringEncodingUTF8;
			if (data.Attribute("text2") != null)
			{
				var t2 = data.Attribute("text2").Value;
				if (t2.Length > 255) t2 = t2.Substring(0, 255);
				Text2 = t2;
			}
			else
				Text2 = string.Empty;

			Text2.StringEncoding = CrestronStringEncoding.eStringEncodingUTF8;
			
			if (data.Attribute("image") != null)
			{
				HasImage = true;
				Image = data.Attribute("image").Value;
			}
			else
				HasImage = false;

			if (data.Attribute("browseKey") != null)
			{
				BrowseKey = HttpUtility.UrlEncode(data.Attribute("browseKey").Value);
			}

			if (data.Attribute("playURL") != null)
			{
				PlayUrl = data.Attribute("playURL").Value;
				// Albums and playlists reuse their play URL for autoplay. An autoplayURL
				// attribute, read next, overrides that.
				if (Type == BluOsDevice.ListItemTypeAlbum || Type == BluOsDevice.ListItemTypePlaylist)
				{
					AutoPlayUrl = PlayUrl;
					AutoPlayState = 1;
				}
			}
			
			if (data.Attribute("autoplayURL") != null)
			{
				AutoPlayUrl = data.Attribute("autoplayURL").Value;
				AutoPlayState = 1;
			}

			if (data.Attribute("contextMenuKey") != null)
			{
				// Stored URL-encoded, like BrowseKey.
				ContextMenuKey = HttpUtility.UrlEncode(data.Attribute("contextMenuKey").Value);
				ContextMenuState = 1;
			}
			else
			{
				ContextMenuState = 0;
			}

			if (data.Attribute("actionURL") != null)
				ActionUrl = data.Attribute("actionURL").Value;
		}
	}

	// This does not replicate HttpClient but is a nice wrapper to get data from a server
	public class HttpComm
	{
		/// <summary>
		/// One client is shared by both request methods. _clientLock allows only one request at a
		/// time, and _timeoutCount is reset by any reply.
		/// </summary>
		private readonly HttpClient _httpClient;
		private readonly CMutex _clientLock;
		private int _timeoutCount;
		private string _symbolName;
		private bool _debug;

		public event EventHandler<ErrorEventArgs> ErrorEvent = delegate { };

		/// <summary>
		/// The client's own timeout is off, so the Wait calls in Get and GetStatus are the only
		/// time limits.
		/// </summary>
		public HttpComm()
		{
			_httpClient = new HttpClient();
			_httpClient.TimeoutEnabled = false;
			_httpClient.KeepAlive = false;
			_clientLock = new CMutex();
			_timeoutCount = 0;
		}

		/// <summary>
		/// Blocks the caller for up to 4 s to get the mutex, then up to 4 s for a reply. The reply
		/// is delivered to action on another thread, which may still be running after Get returns.
		/// </summary>
		public void Get(string url, Action<XElement> action)
		{
			if (!_clientLock.WaitForMutex(4000))
			{
				Debug("HTTP Comm could not obtain mutex.");
				return;
			}

			try
			{
				// Polls every 100 ms until the shared client is idle before a new request is sent.
				while (_httpClient.ProcessBusy)
				{
					CrestronEnvironment.Sleep(100);
				}

				Debug(">>>>> Sending: " + url);

				// The event starts unset and resets itself after one wait succeeds.
				var evnt = new CEvent(true, false);
				_httpClient.GetAsyncEx(url, System.Text.Encoding.UTF8, ResponseCallback, new HttpCallbackObject(action, evnt));
				// Both request paths share one timeout counter. After 10 timed-out requests with
				// no reply in between, ErrorEvent fires once and the count starts over. A timed-out
				// request's event is not disposed, as its late reply may still set it.
				if (!evnt.Wait(4000))
				{
					Debug("Get Request Timed Out: " + url);
					_httpClient.Abort();
					Interlocked.Increment(ref _timeoutCount);
					if (_timeoutCount >= 10)
					{
						ErrorEvent(null, new ErrorEventArgs("Device is not communicating.  Press OK button to retry."));
						Interlocked.Exchange(ref _timeoutCount, 0);
					}
				}
				else
					evnt.Dispose();
			}
			catch(Exception e)
			{
				ErrorLog.Error("BluOS.HttpComm.Get() Exception: " + e);
			}
			finally
			{
				_clientLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// Works like Get, but waits for the mutex with no time limit, allows 2 s for a reply and
		/// does not log the URL before sending.
		/// </summary>
		public void GetStatus(string url, Action<XElement> action)
		{
			if (!_clientLock.WaitForMutex())
			{
				return;
			}

			try
			{
				while (_httpClient.ProcessBusy)
				{
					CrestronEnvironment.Sleep(100);
				}

				var evnt = new CEvent(true, false);
				_httpClient.GetAsyncEx(url, System.Text.Encoding.UTF8, ResponseCallback, new HttpCallbackObject(action, evnt));
				if (!evnt.Wait(2000))
				{
					Debug("Status Request Timed Out: " + url);
					_httpClient.Abort();
					Interlocked.Increment(ref _timeoutCount);
					if (_timeoutCount >= 10)
					{
						ErrorEvent(null, new ErrorEventArgs("Device is not communicating.  Press OK button to retry."));
						Interlocked.Exchange(ref _timeoutCount, 0);
					}
				}
				else
					evnt.Dispose();
			}
			catch (Exception e)
			{
				ErrorLog.Error("BluOS.HttpComm.GetStatus() Exception: " + e);
			}
			finally
			{
				_clientLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// Moves all handling to an invoked thread, so parsing and the caller's action never run
		/// inside the client's callback.
		/// </summary>
		private void ResponseCallback(string data, HTTP_CALLBACK_ERROR error, object paramUserObject)
		{
			try
			{
				CrestronInvoke.BeginInvoke((o) => this.ReturnCallback(data, paramUserObject));
			}
			catch (Exception e)
			{
				ErrorLog.Error("BluOS.HttpComm.ResponseCallback() Exception: " + e);
			}
		}

		private void ReturnCallback(string data, object paramUserObject)
		{
			try
			{
				// Any reply, even one that then fails to parse, clears the shared timeout count.
				Interlocked.Exchange(ref _timeoutCount, 0);
				var payload = (HttpCallbackObject)paramUserObject;
				// The event is set before parsing. This lets the waiting Get or GetStatus release
				// the mutex while the action is still running.
				payload.Event.Set();
				if (payload.Action != null)
				{
					var settings = new XmlReaderSettings();
					// Fragment conformance allows a body with no XML declaration to load.
					settings.ConformanceLevel = ConformanceLevel.Fragment;
					settings.IgnoreWhitespace = true;
					var xdata = XElement.Load(new XmlReader(data, settings));
					payload.Action(xdata);
				}
			}
			catch(Exception e)
			{
				ErrorLog.Error("BluOS.HttpComm.ReturnCallback() Exception: " + e);
				// A parse error or an exception from the caller's action raises ErrorEvent with
				// this message, which differs from the timeout one.
				ErrorEvent(null, new ErrorEventArgs("Communication Error while receiving data.  Press OK button to retry."));
			}
		}

		/// <summary>
		/// Joins the pieces in order and prints them with the symbol name, but only after
		/// TurnDebugOn.
		/// </summary>
		private void Debug(params string[] messages)
		{
			if (_debug)
			{
				var msg = messages.Aggregate(string.Empty, (current, s) => current + s);
				CrestronConsole.PrintLine("BluOS " + _symbolName + ": " + msg);
			}
		}

		public void TurnDebugOn(string symbolName)
		{
			_symbolName = symbolName;
			_debug = true;
		}

		/// <summary>
		/// Carries the caller's action and that request's wait event through the client's user
		/// object to ReturnCallback.
		/// </summary>
		private struct HttpCallbackObject
		{
			public readonly Action<XElement> Action;
			public readonly CEvent Event;

			public HttpCallbackObject(Action<XElement> a, CEvent e)
			{
				Action = a;
				Event = e;
			}
		}

		public class ErrorEventArgs : EventArgs
		{
			public string Message;

			public ErrorEventArgs(string message)
			{
				Message = message;
			}
		}
	}
}
