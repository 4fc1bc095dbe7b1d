/*
 * Turns a raw event-camera byte stream into timed pixel events, using one of three word layouts
 * chosen by the decoder number. generateIndex is called chunk by chunk over the data and keeps one
 * DecoderState across calls. It counts events and saves a resume point at most once per
 * INDEX_INTERVAL of event time. decodeUntilTime binary-searches those points, restarts decoding
 * from a copy of the saved state, and collects one time window into eventList, the counters and
 * image. Both go through decode, which walks whole words and reports time-high words and events to
 * callbacks that can stop it. Call clearIndex before indexing a new stream and clearImage before
 * drawing a fresh window.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace EBVibration
{
    /// <summary>
    /// Decodes EVT 2.0, 2.1 and 3.0 event data, indexes it by time and extracts the events of a
    /// time window.
    /// </summary>
    public class EventBase
    {
        /// <summary>
        /// One decoded event as stored in eventList; x and y are the raw 11-bit fields, so they may
        /// lie outside the 640x480 image.
        /// </summary>
        public class Event
        {
            public int x;
            public int y;
            public int p;       // 1 positive, 0 negative
            public ulong t;     // us
        }

        /// <summary>
        /// Running decoder state. EVT 2.0 and 2.1 use only timeHigh.
        /// </summary>
        class DecoderState
        {
            /// <summary>
            /// Current row, the column the next vector word starts at, and the polarity of vector
            /// words; only the EVT 3.0 branch reads or writes these three.
            /// </summary>
            public int y;
            public int baseX;
            public int p;
            public ulong timeHigh;
            public ulong timeLow;
            public ulong wraps;     // EVT 3.0の24bit時刻の折り返し回数
            /// <summary>
            /// All fields are value types, so the member-wise clone is fully independent of the
            /// live state, which decode keeps mutating.
            /// </summary>
            public DecoderState copy()
            {
                return (DecoderState)MemberwiseClone();
            }
        }

        /// <summary>
        /// A time-high word: its byte offset, the time it starts and the state just before it.
        /// </summary>
        struct IndexEntry
        {
            /// <summary>
            /// Byte offset of the time-high word itself, so resuming here re-decodes that word with
            /// the saved state.
            /// </summary>
            public int pos;
            public ulong time;
            public DecoderState state;
        }

        public const int DECODER_EVT20 = 0;
        public const int DECODER_EVT21 = 1;
        public const int DECODER_EVT30 = 2;

        // インデックスは1ms毎に作成する。
        const ulong INDEX_INTERVAL = 1000;

        public List<Event> eventList = new List<Event>();
        public byte[,] image = new byte[480, 640];
        public long numPosEvent;
        public long numNegEvent;
        public ulong beginTime;
        public ulong lastTime;

        int decoder;
        DecoderState state = new DecoderState();
        /// <summary>
        /// Kept in ascending time order, because entries are appended only when their time reaches
        /// the last entry's time plus INDEX_INTERVAL; the binary search in decodeUntilTime relies
        /// on this.
        /// </summary>
        List<IndexEntry> index = new List<IndexEntry>();
        /// <summary>
        /// End offset of the indexed data; decodeUntilTime never decodes past it.
        /// </summary>
        int indexedLength;
        long totalPosEvent;
        long totalNegEvent;

        public EventBase(int decoder)
        {
            // Starting state is all zeros, so times count from timeHigh 0 and no wraps.
            resetDecoder(decoder);
        }

        public void resetDecoder(int decoder)
        {
            this.decoder = decoder;
            state = new DecoderState();
        }

        public void clearIndex()
        {
            index.Clear();
            indexedLength = 0;
            totalPosEvent = 0;
            totalNegEvent = 0;
            numPosEvent = 0;
            numNegEvent = 0;
            beginTime = 0;
            lastTime = 0;
            // A fresh state is needed as well, or the next stream would continue the old time-high
            // and wrap count.
            state = new DecoderState();
        }

        public void clearImage()
        {
            // 0xff marks a pixel with no event in the window; decodeUntilTime writes 0, 1 or 0x02
            // over it.
            for (int y = 0; y < 480; y++)
            {
                for (int x = 0; x < 640; x++)
                {
                    image[y, x] = 0xff;
                }
            }
        }

        /// <summary>
        /// Decodes data[pos, pos + length), carrying on the state of the chunk before. Counts the
        /// events, tracks beginTime and lastTime, and adds an index entry at most every
        /// INDEX_INTERVAL.
        /// </summary>
        public void generateIndex(byte[] data, int pos, int length)
        {
            // state is shared with the previous call, so chunks must be given in stream order. Any
            // trailing bytes that do not make up a whole word are never decoded.
            decode(data, pos, pos + length, state, (wordPos, time, s) =>
            {
                // Example: with the last entry at time 2000, a time-high word starting at 2900
                // adds nothing, while one at 3000 adds an entry.
                if (index.Count == 0 || time >= index[index.Count - 1].time + INDEX_INTERVAL)
                {
                    // The state is copied because decode goes on to change s after this callback.
                    index.Add(new IndexEntry { pos = wordPos, time = time, state = s.copy() });
                }
                return true;
            }, (x, y, p, t) =>
            {
                // The totals are zero only before the first event, so beginTime is the first
                // event's time.
                if (totalPosEvent + totalNegEvent == 0) beginTime = t;
                if (t > lastTime) lastTime = t;
                if (p == 1) totalPosEvent++;
                else totalNegEvent++;
                return true;
            });
            // The totals are kept apart, since decodeUntilTime reuses these for a window's counts.
            numPosEvent = totalPosEvent;
            numNegEvent = totalNegEvent;
            indexedLength = pos + length;
        }

        /// <summary>
        /// Decodes the events with from &lt;= t &lt; to into eventList and image. polarity: 1
        /// positive only, 2 negative only, anything else both.
        /// </summary>
        public void decodeUntilTime(byte[] data, ulong from, ulong to, int polarity)
        {
            eventList.Clear();
            numPosEvent = 0;
            numNegEvent = 0;
            // The image is not cleared here, so without clearImage the marks of earlier windows
            // remain.
            if (data == null) return;

            // fromより前で最後のインデックスから始める。無ければ先頭から。
            int lo = 0;
            int hi = index.Count - 1;
            int found = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                // Finds the last entry with time <= from. Example: with entries at 0, 1000 and
                // 2050 and from = 1500, found ends as 1.
                if (index[mid].time <= from)
                {
                    found = mid;
                    lo = mid + 1;
                }
                else hi = mid - 1;
            }
            int pos = 0;
            DecoderState s = new DecoderState();
            if (found >= 0)
            {
                pos = index[found].pos;
                s = index[found].state.copy();
            }

            // Time-high words starting at or after to end the decoding, since no later event can
            // fall inside the window.
            decode(data, pos, indexedLength, s, (wordPos, time, st) => time < to, (x, y, p, t) =>
            {
                if (t >= to) return false;
                // Events before from still have to be decoded to keep the state right, but they
                // are skipped here.
                if (t < from || (polarity == 1 && p == 0) || (polarity == 2 && p == 1)) return true;
                eventList.Add(new Event { x = x, y = y, p = p, t = t });
                if (p == 1) numPosEvent++;
                else numNegEvent++;
                if (x < 640 && y < 480)
                {
                    // 同じ窓で両極性のイベントがあった画素は0x02にする。
                    byte c = image[y, x];
                    // Example: a pixel already 1 that gets a p = 0 event becomes 0x02. It stays
                    // 0x02 afterwards, because c then never equals 0 or 1.
                    image[y, x] = (c == 0xff || c == p) ? (byte)p : (byte)0x02;
                }
                return true;
            });
        }

        /// <summary>
        /// Decodes the whole words of data[pos, end) from state s. onTimeHigh gets each time-high
        /// word's offset, start time and the state before it; onEvent gets x, y, polarity and time.
        /// Either stops the decoding by returning false.
        /// </summary>
        void decode(byte[] data, int pos, int end, DecoderState s, Func<int, ulong, DecoderState, bool> onTimeHigh, Func<int, int, int, ulong, bool> onEvent)
        {
            // Any decoder value other than 0 and 1 is handled as EVT 3.0.
            switch (decoder)
            {
                case DECODER_EVT20:
                    // Each EVT 2.0 word is 4 bytes; the top 4 bits give the type, and types 0 and
                    // 1 are events whose type is the polarity.
                    for (; pos + 4 <= end; pos += 4)
                    {
                        uint w = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos));
                        uint type = w >> 28;
                        if (type == 0x8)
                        {
                            ulong th = w & 0x0fffffff;
                            // The callback sees the state before timeHigh is updated, which is the
                            // state an index entry must hold to replay this word.
                            if (!onTimeHigh(pos, th << 6, s)) return;
                            s.timeHigh = th;
                        }
                        else if (type <= 0x1)
                        {
                            // Example: with timeHigh 5 and low bits 3, t = (5 << 6) | 3 = 323.
                            ulong t = (s.timeHigh << 6) | ((w >> 22) & 0x3f);
                            if (!onEvent((int)((w >> 11) & 0x7ff), (int)(w & 0x7ff), (int)type, t)) return;
                        }
                    }
                    break;
                case DECODER_EVT21:
                    // EVT 2.1 words are 8 bytes. An event word carries a base x in bits 43 to 53
                    // and a 32-bit mask in the low bits, where bit i means an event at x + i.
                    for (; pos + 8 <= end; pos += 8)
                    {
                        ulong w = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(pos));
                        ulong type = w >> 60;
                        if (type == 0x8)
                        {
                            ulong th = (w >> 32) & 0x0fffffff;
                            if (!onTimeHigh(pos, th << 6, s)) return;
                            s.timeHigh = th;
                        }
                        else if (type <= 0x1)
                        {
                            ulong t = (s.timeHigh << 6) | ((w >> 54) & 0x3f);
                            int x = (int)((w >> 43) & 0x7ff);
                            int y = (int)((w >> 32) & 0x7ff);
                            for (int i = 0; i < 32; i++)
                            {
                                if (((w >> i) & 1) != 0 && !onEvent(x + i, y, (int)type, t)) return;
                            }
                        }
                    }
                    break;
                default:        // EVT 3.0
                    // EVT 3.0 words are 2 bytes. Row, base column, polarity and time parts are
                    // held in s between words, and t is built from the values before this word.
                    for (; pos + 2 <= end; pos += 2)
                    {
                        int w = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
                        ulong t = (s.wraps << 24) | (s.timeHigh << 12) | s.timeLow;
                        int mask = 0;
                        int width = 0;
                        switch (w >> 12)
                        {
                            case 0x0:
                                s.y = w & 0x7ff;
                                break;
                            case 0x2:
                                // A single event uses bit 11 as its polarity and the row set by an
                                // earlier type-0 word.
                                if (!onEvent(w & 0x7ff, s.y, (w >> 11) & 1, t)) return;
                                break;
                            case 0x3:
                                s.baseX = w & 0x7ff;
                                s.p = (w >> 11) & 1;
                                break;
                            // Types 4 and 5 are masks over the next 12 or 8 columns starting at
                            // baseX, with the polarity from the last type-3 word.
                            case 0x4:
                                mask = w & 0xfff;
                                width = 12;
                                break;
                            case 0x5:
                                mask = w & 0xff;
                                width = 8;
                                break;
                            case 0x6:
                                s.timeLow = (ulong)(w & 0xfff);
                                break;
                            case 0x8:
                                // 時刻上位が前より小さい時は24bitの時刻が折り返している。
                                ulong th = (ulong)(w & 0xfff);
                                // Example: timeHigh 0xfff followed by th = 0x001 raises wraps from
                                // 0 to 1, giving a start time of (1 << 24) | (1 << 12).
                                ulong wraps = th < s.timeHigh ? s.wraps + 1 : s.wraps;
                                if (!onTimeHigh(pos, (wraps << 24) | (th << 12), s)) return;
                                s.timeHigh = th;
                                s.wraps = wraps;
                                break;
                        }
                        for (int i = 0; i < width; i++)
                        {
                            if (((mask >> i) & 1) != 0 && !onEvent(s.baseX + i, s.y, s.p, t)) return;
                        }
                        // Moves the base column past the mask so that the next mask word continues
                        // from there; width is 0 for all other word types.
                        s.baseX += width;
                    }
                    break;
            }
        }
    }
}
