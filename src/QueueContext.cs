/*
 * Keeps a paged window of at most 50 queue items over a play queue whose length is read from XML,
 * with Start and End as inclusive indices into the full queue. UpdateLengthAndEndpoints resets the
 * window when the length changes and then moves it to the page holding NowPlayingIndex.
 * UpdateLengthOnly only clamps End. PopulateData replaces the loaded items, and NextPage and
 * PrevPage step the window by 50. NowPlayingIndex is a public field, so it should be set before
 * UpdateLengthAndEndpoints for the window to follow it.
 */
using System.Collections.Generic;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace BluOs
{
    public class QueueContext
    {
        public int Length;
        public int Start;
        public int End;
        public int ContextIndex;
        public int NowPlayingIndex;
        public List<QueueListItem> Items;
        public QueueContext()
        {
            this.Length = 0;
            this.Items = new List<QueueListItem>();
            this.NowPlayingIndex = 0;
            this.Start = 0;
            this.End = 49;
        }

        public ushort ScrollToItem
        {
            get
            {
                // Gives the now-playing position inside its 50-item page, so index 123 yields 23.
                return (ushort)(NowPlayingIndex % 50);
            }
        }

        public void UpdateLengthAndEndpoints(XElement data)
        {
            if (data.Element("length") != null)
            {
                var length = int.Parse(data.Element("length").Value);
                // Start and End are only reset when the length actually changes, which keeps the
                // current page if the same length is reported again.
                if (Length != length)
                {
                    Length = length;
                    Start = 0;
                    // Caps the first page at 50 items, so a length of 30 gives End 29 and a length
                    // of 120 gives End 49.
                    End = Length > 50 ? 49 : Length - 1;
                }
            }
            else if (data.Attribute("length") != null)
            {
                var length = int.Parse(data.Attribute("length").Value);
                if (Length != length)
                {
                    Length = length;
                    Start = 0;
                    End = Length > 50 ? 49 : Length - 1;
                }
            }


            // An empty queue gives End 49, not -1, and NowPlayingIndex 0.
            if(Length == 0)
            {
                NowPlayingIndex = 0;
                End = 49;
            }
            else if(NowPlayingIndex > 1)
            {
                // Rounds down to the start of the page, so with NowPlayingIndex 123 Start becomes
                // 100. End is then 129 for a length of 130, or 149 for a length of 300.
                Start = (NowPlayingIndex / 50) * 50;
                if(Length <= Start + 49)
                {
                    End = Length - 1;
                    return;
                }
                End = Start + 49;
            }
            else
            {
                // When the now-playing index is 0 or 1, Start is left as it is and End is only
                // clamped to the last item.
                if (End >= Length)
                {
                    End = Length - 1;
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike UpdateLengthAndEndpoints, Start is never moved and End is kept, but for the
        /// Length - 1 clamp.
        /// </summary>
        public void UpdateLengthOnly(XElement data)
        {
            if (data.Element("length") != null)
            {
                Length = int.Parse(data.Element("length").Value);
            }
            else if (data.Attribute("length") != null)
            {
                Length = int.Parse(data.Attribute("length").Value);
            }

            if (Length == 0)
            {
                NowPlayingIndex = 0;
                End = 49;
            }
            else
            {
                if (End >= Length)
                {
                    End = Length - 1;
                    return;
                }
            }
        }

        public void PopulateData(XElement data)
        {
            // Builds a new list, so earlier items are dropped, and only "song" children are read.
            Items = new List<QueueListItem>();
            foreach (var song in data.Elements("song"))
            {
                Items.Add(new QueueListItem(song));
            }
        }

        public void NextPage()
        {
            // Advances only when items lie past End. With a length of 120 and End 99, Start
            // becomes 100 and End becomes 119.
            if(Length - 1 > End)
            {
                Start += 50;
                if(Length <= End + 50)
                {
                    End = Length - 1;
                    return;
                }
                End += 50;
                
            }
        }

        public void PrevPage()
        {
            if(Start > 0)
            {
                // Always sets End to a full page of 49 past the new Start.
                Start = Start - 50;
                End = Start + 49;
            }
        }
    }
}
