/*
 * Exercises EventBase end to end on synthetic recordings. Helpers encode EVT 2.0, 2.1 and 3.0
 * words into byte lists. open() resets the decoder, clears the index and feeds generateIndex in
 * fixed-size chunks. window() calls decodeUntilTime and turns eventList into "x,y,p,t" strings for
 * comparison. Data must be opened before decoding, since decodeUntilTime returns nothing for data
 * that was never indexed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EBVibration;
using Xunit;

namespace EBVibration.Tests
{
    public class EventBaseTests
    {
        /// <summary>
        /// EVT 3.0 encoder: TIME_HIGH only when it changes, then TIME_LOW, ADDR_Y and ADDR_X.
        /// </summary>
        class Evt30Writer
        {
            /// <summary>
            /// Little-endian 16-bit words in output order; some tests append raw words directly
            /// through word().
            /// </summary>
            public List<byte> bytes = new List<byte>();
            /// <summary>
            /// -1 matches no 12-bit value, so the first time() call always emits TIME_HIGH.
            /// </summary>
            int timeHigh = -1;
            public void word(int w)
            {
                bytes.Add((byte)w);
                bytes.Add((byte)(w >> 8));
            }
            public void time(ulong t)
            {
                // Bits 12 to 23 of t. Higher bits are dropped, so times past 2^24 reuse earlier
                // TIME_HIGH values and the reader must detect the wrap.
                int th = (int)((t >> 12) & 0xfff);
                if (th != timeHigh) word(0x8000 | th);
                timeHigh = th;
                word(0x6000 | (int)(t & 0xfff));
            }
            public void addr(int x, int y, int p, ulong t)
            {
                time(t);
                word(y);
                // Polarity goes in bit 11, above the 11-bit x, so x must stay below 2048.
                word(0x2000 | (p << 11) | x);
            }
        }

        static void put32(List<byte> b, uint w)
        {
            b.AddRange(BitConverter.GetBytes(w));
        }

        static void put64(List<byte> b, ulong w)
        {
            b.AddRange(BitConverter.GetBytes(w));
        }

        /// <summary>
        /// A recording of 300 events over about 52 ms that crosses EVT 3.0's 24-bit wrap.
        /// </summary>
        static List<string> makeRecording(Evt30Writer w)
        {
            List<string> events = new List<string>();
            for (int i = 0; i < 300; i++)
            {
                // Times cross 2^24 = 16777216 at i = 100 (16760000 + 100 * 173 = 16777300). The
                // last time is 16811727, 51727 after the first.
                ulong t = 16760000 + (ulong)i * 173;
                // Every third event is negative, giving 100 negative and 200 positive.
                int p = i % 3 == 0 ? 0 : 1;
                w.addr(i * 37 % 640, i * 11 % 480, p, t);
                events.Add(str(i * 37 % 640, i * 11 % 480, p, t));
            }
            return events;
        }

        static string str(int x, int y, int p, ulong t)
        {
            return x + "," + y + "," + p + "," + t;
        }

        static List<string> window(EventBase ev, byte[] data, ulong from, ulong to, int polarity)
        {
            ev.decodeUntilTime(data, from, to, polarity);
            return ev.eventList.Select(e => str(e.x, e.y, e.p, e.t)).ToList();
        }

        /// <summary>
        /// Opens data as menu_open_Click and thread_index do, in chunks of step bytes.
        /// </summary>
        static EventBase open(int decoder, byte[] data, int length, int step)
        {
            EventBase ev = new EventBase(2);
            ev.resetDecoder(decoder);
            ev.clearIndex();
            // The last chunk is cut to what remains; for example, length 20 with step 16 gives
            // chunks of 16 and 4 bytes.
            for (int pos = 0; pos < length; pos += step)
            {
                ev.generateIndex(data, pos, Math.Min(step, length - pos));
            }
            return ev;
        }

        [Fact]
        public void openingGivesTimesAndTotals()
        {
            Evt30Writer w = new Evt30Writer();
            makeRecording(w);
            w.bytes.Add(0x20);      // an incomplete last word
            byte[] data = w.bytes.ToArray();

            // 16-byte chunks split words across generateIndex calls, and the trailing odd byte
            // must not count as an event.
            EventBase ev = open(2, data, data.Length, 16);

            Assert.Equal(16760000UL, ev.beginTime);
            // lastTime is unwrapped: 16811727 is above 2^24.
            Assert.Equal(16760000UL + 299 * 173, ev.lastTime);
            // These totals come from indexing alone, before any window is decoded.
            Assert.Equal(200, ev.numPosEvent);
            Assert.Equal(100, ev.numNegEvent);
        }

        [Fact]
        public void viewingFiltersCountsAndDrawsWindow()
        {
            Evt30Writer w = new Evt30Writer();
            w.addr(10, 20, 1, 100);
            w.addr(10, 20, 0, 150);
            w.addr(30, 40, 1, 200);
            w.addr(50, 60, 0, 250);
            w.addr(700, 10, 1, 260);
            w.addr(5, 5, 1, 400);
            byte[] data = w.bytes.ToArray();
            EventBase ev = open(2, data, data.Length, 8388608);

            ev.clearImage();
            // Polarity -1 returns and counts both polarities. The event at 400 is outside 100 to
            // 300, leaving 5, including the one at x 700.
            Assert.Equal(5, window(ev, data, 100, 300, -1).Count);
            Assert.Equal(3, ev.numPosEvent);
            Assert.Equal(2, ev.numNegEvent);
            // image is indexed [y, x]. Pixel (10,20) saw a positive at 100 and then a negative at
            // 150. Untouched pixels stay 0xff.
            Assert.Equal(0x02, ev.image[20, 10]);
            Assert.Equal(0x01, ev.image[40, 30]);
            Assert.Equal(0x00, ev.image[60, 50]);
            Assert.Equal(0xff, ev.image[5, 5]);

            ev.clearImage();
            // Polarity 1 keeps only positive events and leaves the negative count at zero.
            Assert.Equal(new[] { "10,20,1,100", "30,40,1,200", "700,10,1,260" }, window(ev, data, 100, 300, 1));
            Assert.Equal(0, ev.numNegEvent);
            Assert.Equal(0x01, ev.image[20, 10]);

            ev.clearImage();
            Assert.Equal(new[] { "10,20,0,150", "50,60,0,250" }, window(ev, data, 100, 300, 2));
            Assert.Equal(0, ev.numPosEvent);
            Assert.Equal(0x00, ev.image[20, 10]);
            // Under polarity 2, the positive event at (30,40) is skipped, so its pixel stays 0xff.
            Assert.Equal(0xff, ev.image[40, 30]);
        }

        [Fact]
        public void analysingStepsGiveEveryEventOnce()
        {
            Evt30Writer w = new Evt30Writer();
            List<string> events = makeRecording(w);
            byte[] data = w.bytes.ToArray();
            EventBase ev = open(2, data, data.Length, 64);

            List<string> seen = new List<string>();
            // Windows of 700 start at beginTime, and the loop runs until a window covers lastTime.
            for (ulong t = ev.beginTime; t <= ev.lastTime; t += 700)
            {
                ev.clearImage();
                seen.AddRange(window(ev, data, t, t + 700, 0));
            }
            // The concatenated windows must equal the recording in order, with no event dropped or
            // repeated at window edges, chunk edges or the 24-bit wrap.
            Assert.Equal(events, seen);
        }

        [Fact]
        public void evt20LayoutDecodesTimeAndAddress()
        {
            List<byte> b = new List<byte>();
            put32(b, 0x80000000 | 1000);                                  // time high 1000
            // Time low 5 sits in bits 22 to 27 and joins time high: 1000 << 6 | 5 = 64005. x
            // starts at bit 11, and y is in the low 11 bits.
            put32(b, (0u << 28) | (5u << 22) | (3u << 11) | 2);           // neg, time low 5
            // Type 0xA yields no event.
            put32(b, 0xA0000000);                                         // trigger
            put32(b, (1u << 28) | (63u << 22) | (639u << 11) | 479);      // pos, time low 63
            byte[] data = b.ToArray();
            EventBase ev = open(0, data, data.Length, 8388608);

            Assert.Equal(new[] { "3,2,0,64005", "639,479,1,64063" }, window(ev, data, 0, 100000, 0));
        }

        [Fact]
        public void evt21ValidMaskGivesOneEventPerBit()
        {
            List<byte> b = new List<byte>();
            put64(b, (0x8UL << 60) | (2UL << 32));                                              // time high 2
            // The time is 2 << 6 | 7 = 135. Each set bit n of the low 32-bit mask yields x = 100 +
            // n.
            put64(b, (1UL << 60) | (7UL << 54) | (100UL << 43) | (50UL << 32) | 0x8000000bUL);  // bits 0, 1, 3, 31
            byte[] data = b.ToArray();
            EventBase ev = open(1, data, data.Length, 8388608);

            Assert.Equal(new[] { "100,50,1,135", "101,50,1,135", "103,50,1,135", "131,50,1,135" }, window(ev, data, 0, 1000, 0));
        }

        [Fact]
        public void evt30VectorsMoveBaseXAndTimeWraps()
        {
            Evt30Writer w = new Evt30Writer();
            w.word(0x8fff);             // time high 0xfff
            w.word(0x6010);             // time low 0x10
            w.word(0x0000 | 9);         // y 9
            w.word(0x3000 | 50);        // base x 50, neg
            // Bits 0 and 11 give x 50 and 61, and then base x moves on by 12 to 62.
            w.word(0x4000 | 0x801);     // VECT_12: 50, 61
            w.word(0x5000 | 0x03);      // VECT_8: 62, 63
            // TIME_HIGH dropping from 0xfff to 0 counts as a wrap. The time becomes 1 << 24 and
            // keeps the earlier time low 0x10.
            w.word(0x8000);             // time high 0: wrapped
            w.word(0x3800 | 10);        // base x 10, pos
            // Bit 7 from base 10 gives x 17, positive as set by the 0x3800 base word.
            w.word(0x5000 | 0x80);      // VECT_8: 17
            byte[] data = w.bytes.ToArray();
            EventBase ev = open(2, data, data.Length, 8388608);

            ulong t1 = (0xfffUL << 12) | 0x10;
            ulong t2 = (1UL << 24) | 0x10;
            Assert.Equal(new[] { str(50, 9, 0, t1), str(61, 9, 0, t1), str(62, 9, 0, t1), str(63, 9, 0, t1), str(17, 9, 1, t2) },
                window(ev, data, 0, 1UL << 25, 0));
            Assert.Equal(t2, ev.lastTime);
        }

        [Fact]
        public void evt30WindowAfterIndexEntryKeepsEarlierState()
        {
            Evt30Writer w = new Evt30Writer();
            w.word(0x0000 | 7);         // y 7
            w.word(0x3800 | 100);       // base x 100, pos
            // Times 0, 4096, ..., 36864 each change TIME_HIGH, so each one emits both time words
            // between the address words and the vector.
            for (ulong t = 0; t <= 40000; t += 4096)
            {
                w.time(t);              // index entries along the way
            }
            w.word(0x5000 | 0x01);      // VECT_8: 100
            byte[] data = w.bytes.ToArray();
            EventBase ev = open(2, data, data.Length, 4);

            // The window starts at 36000, past the earlier index entries, yet y 7 and base x 100,
            // set before them, must still apply at 36864.
            Assert.Equal(new[] { str(100, 7, 1, 36864) }, window(ev, data, 36000, 50000, 0));
        }

        [Fact]
        public void decodingStopsAtIndexedData()
        {
            EventBase ev = new EventBase(0);
            // Null data on an EventBase that was never opened yields no events.
            ev.decodeUntilTime(null, 0, 1000, 0);
            Assert.Empty(ev.eventList);

            List<byte> b = new List<byte>();
            put32(b, 0x80000000 | 10);
            put32(b, (1u << 28) | (1u << 11) | 1);
            byte[] data = new byte[b.Count + 64];      // zero bytes after the data, as in rawData
            b.CopyTo(data);
            // The data has not been opened yet, so nothing is decoded even though it holds an
            // event.
            Assert.Empty(window(ev, data, 0, 100000, 0));

            // Only b.Count bytes are indexed, so the zero padding produces no events. The event
            // time is 10 << 6 = 640.
            ev = open(0, data, b.Count, 8388608);
            Assert.Equal(new[] { "1,1,1,640" }, window(ev, data, 0, 100000, 0));
        }
    }
}
