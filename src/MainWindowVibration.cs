/*
 * Runs the vibration analysis tab. The recording is stepped through in windows of analizeTimestep,
 * each window's events update pixelTable, and weightingInfo counts active neighbours per pixel.
 * Each step's summed count difference is appended to a Vibration series. Graph 1 plots that series
 * over time, and graph 2 plots frequencies between peaks detected in it. Button handlers set the
 * parameters and raise bRequestAnalize, thread_analize does the stepping, and thread_view draws
 * snapshots on the UI thread, with the copied* fields passed between them under the bRequestView
 * handshake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Diagnostics;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Pen = System.Windows.Media.Pen;
using Rectangle = System.Drawing.Rectangle;

namespace EBVibration
{
    public partial class MainWindow : Window
    {
        string[] resolutionStr = new string[] { "x1", "x2", "x5", "x10", "x20", "x50" };
        /// <summary>
        /// Step factor per resolution entry: analizeTimestep is the timeout in ms times this value,
        /// which in microseconds equals the timeout times ratio / 1000. So x1 makes a step as long
        /// as the timeout, x2 half of it and x50 a fiftieth; 10 ms at x5 gives 2000 us.
        /// </summary>
        ulong[] resolutionRatio = new ulong[] { 1000, 500, 200, 100, 50, 20 };
        /// <summary>
        /// Index i selects the offset table of radius i + 1 in btn_startAnalize_Click.
        /// </summary>
        string[] vicinityStr = new string[] { "1", "2", "3", "4", "5" };
        /// <summary>
        /// The index of each entry must equal PV_WEIGHTING and PV_DIFFERENTIAL, because previewKind
        /// is taken straight from the combo box index.
        /// </summary>
        string[] previewStr = new string[] { "重みづけ", "画素差分" };
        /// <summary>
        /// Order matches TR_ALL and TR_DISPLAYED, since timeRange is the combo index.
        /// </summary>
        string[] timeRangeStr = new string[] { "全体", "表示レンジ" };
        /// <summary>
        /// Order matches FD_MAX to FD_FALL, since freqDetect is the combo index.
        /// </summary>
        string[] freqDetectStr = new string[] { "極大値", "極小値", "負->正", "正->負" };

        const int NUM_VICINITY = 5;
        const int PV_WEIGHTING = 0;
        const int PV_DIFFERENTIAL = 1;
        /// <summary>
        /// Passed at start-up to get a blank white preview; GenBitmap treats any other unknown kind
        /// the same way.
        /// </summary>
        const int PV_NONE = -1;
        int previewKind;
        const int TR_ALL = 0;
        const int TR_DISPLAYED = 1;
        int timeRange;
        const int FD_MAX = 0;
        const int FD_MIN = 1;
        const int FD_RISE = 2;
        const int FD_FALL = 3;
        int freqDetect;

        const int GRAPH_WIDTH = 640;
        const int GRAPH_HEIGHT = 120;
        /// <summary>
        /// At 96 dpi one drawing unit is one pixel of these 640 by 120 targets. Each redraw starts
        /// with a white rectangle because Render draws over the existing content.
        /// </summary>
        System.Windows.Media.Imaging.RenderTargetBitmap bmp_graph1 = new System.Windows.Media.Imaging.RenderTargetBitmap(GRAPH_WIDTH, GRAPH_HEIGHT, 96, 96, System.Windows.Media.PixelFormats.Default);
        System.Windows.Media.Imaging.RenderTargetBitmap bmp_graph2 = new System.Windows.Media.Imaging.RenderTargetBitmap(GRAPH_WIDTH, GRAPH_HEIGHT, 96, 96, System.Windows.Media.PixelFormats.Default);

        // モノのパルスを解析するためにフレーム中の全ピクセルの直近の動作情報を記録する配列
        EbPixel[,] pixelTable = new EbPixel[480, 640];

        // 全画素を参照した結果の加重テーブル
        public Weighting weightingInfo = new Weighting();
        Thread th_analize;
        Thread th_view;
        /// <summary>
        /// Handshake flag: thread_analize raises it after filling the copied* fields and takes no
        /// new snapshot while it is set; thread_view clears it once a snapshot is drawn.
        /// </summary>
        bool bRequestView = false;
        bool bAckView = false;
        /// <summary>
        /// Raised by the start button and cleared by thread_analize when a run ends; bRequestAbort
        /// stops a run only at the end of its current step.
        /// </summary>
        bool bRequestAnalize = false;
        bool bRequestAbort = false;
        int analizePolarity;
        /// <summary>
        /// Microseconds, the timeout in ms times 1000; also the spacing of samples in
        /// Vibration.diff is analizeTimestep.
        /// </summary>
        ulong analizeTimeout;
        ulong analizeTimestep;

        #region カーソルの実装
        Point downPosS;
        bool downPosSValid = false;
        Point downPosE;
        bool downPosEValid = false;
        #endregion

        #region 重みの加算値を加算する箇所。
        /// <summary>
        /// Each table lists every offset (dx, dy) other than (0,0) with dx*dx + dy*dy up to 1, 4,
        /// 9, 16 or 25 respectively, giving 4, 12, 28, 48 and 80 entries.
        /// </summary>
        public shortPoint[] offsetToVicinity_1 = new shortPoint[]
        {
            new shortPoint(-1,0), new shortPoint(0,-1), new shortPoint(1,0), new shortPoint(0,1)
        };

        public shortPoint[] offsetToVicinity_4 = new shortPoint[]
       {
            new shortPoint(-1,0), new shortPoint(0,-1), new shortPoint(1,0), new shortPoint(0,1),
            new shortPoint(-1,-1), new shortPoint(1,-1), new shortPoint(-1,1), new shortPoint(1,1),
            new shortPoint(-2,0), new shortPoint(0,-2), new shortPoint(2,0), new shortPoint(0,2),
       };

        public shortPoint[] offsetToVicinity_9 = new shortPoint[]
        {
            new shortPoint(-1,0), new shortPoint(0,-1), new shortPoint(1,0), new shortPoint(0,1),
            new shortPoint(-1,-1), new shortPoint(1,-1), new shortPoint(-1,1), new shortPoint(1,1),
            new shortPoint(-2,0), new shortPoint(0,-2), new shortPoint(2,0), new shortPoint(0,2),
            new shortPoint(-2,-1), new shortPoint(-1,-2), new shortPoint(-2,1), new shortPoint(1,-2),
            new shortPoint(2,-1), new shortPoint(-1,2), new shortPoint(2,1), new shortPoint(1,2),
            new shortPoint(-2,-2), new shortPoint(2,-2), new shortPoint(-2,2), new shortPoint(2,2),
            new shortPoint(-3,0), new shortPoint(0,-3), new shortPoint(3,0), new shortPoint(0,3)
        };

        public shortPoint[] offsetToVicinity_16 = new shortPoint[]
        {
            new shortPoint(-1,0), new shortPoint(0,-1), new shortPoint(1,0), new shortPoint(0,1),
            new shortPoint(-1,-1), new shortPoint(1,-1), new shortPoint(-1,1), new shortPoint(1,1),
            new shortPoint(-2,0), new shortPoint(0,-2), new shortPoint(2,0), new shortPoint(0,2),
            new shortPoint(-2,-1), new shortPoint(-1,-2), new shortPoint(-2,1), new shortPoint(1,-2),
            new shortPoint(2,-1), new shortPoint(-1,2), new shortPoint(2,1), new shortPoint(1,2),
            new shortPoint(-2,-2), new shortPoint(2,-2), new shortPoint(-2,2), new shortPoint(2,2),
            new shortPoint(-3,0), new shortPoint(0,-3), new shortPoint(3,0), new shortPoint(0,3),
            new shortPoint(-3,-1), new shortPoint(-1,-3), new shortPoint(3,-1), new shortPoint(-1,3),
            new shortPoint(-3,1), new shortPoint(1,-3), new shortPoint(3,1), new shortPoint(1,3),
            new shortPoint(-3,-2), new shortPoint(-2,-3), new shortPoint(3,-2), new shortPoint(-2,3),
            new shortPoint(-3,2), new shortPoint(2,-3), new shortPoint(3,2), new shortPoint(2,3),
            new shortPoint(-4,0), new shortPoint(0,-4), new shortPoint(4,0), new shortPoint(0,4)
        };
        #endregion

        /// <summary>
        /// Radius 5: 80 offsets, the heaviest choice for each Process call.
        /// </summary>
        public shortPoint[] offsetToVicinity_25 = new shortPoint[]
        {
            new shortPoint(-1,0), new shortPoint(0,-1), new shortPoint(1,0), new shortPoint(0,1),
            new shortPoint(-1,-1), new shortPoint(1,-1), new shortPoint(-1,1), new shortPoint(1,1),
            new shortPoint(-2,0), new shortPoint(0,-2), new shortPoint(2,0), new shortPoint(0,2),
            new shortPoint(-2,-1), new shortPoint(-1,-2), new shortPoint(-2,1), new shortPoint(1,-2),
            new shortPoint(2,-1), new shortPoint(-1,2), new shortPoint(2,1), new shortPoint(1,2),
            new shortPoint(-2,-2), new shortPoint(2,-2), new shortPoint(-2,2), new shortPoint(2,2),
            new shortPoint(-3,0), new shortPoint(0,-3), new shortPoint(3,0), new shortPoint(0,3),
            new shortPoint(-3,-1), new shortPoint(-1,-3), new shortPoint(3,-1), new shortPoint(-1,3),
            new shortPoint(-3,1), new shortPoint(1,-3), new shortPoint(3,1), new shortPoint(1,3),
            new shortPoint(-3,-2), new shortPoint(-2,-3), new shortPoint(3,-2), new shortPoint(-2,3),
            new shortPoint(-3,2), new shortPoint(2,-3), new shortPoint(3,2), new shortPoint(2,3),
            new shortPoint(-4,0), new shortPoint(0,-4), new shortPoint(4,0), new shortPoint(0,4),
            new shortPoint(-4,-1), new shortPoint(-1,-4), new shortPoint(-4,1), new shortPoint(1,-4),
            new shortPoint(4,-1), new shortPoint(-1,4), new shortPoint(4,1), new shortPoint(1,4),
            new shortPoint(-3,-3), new shortPoint(3,-3), new shortPoint(-3,3), new shortPoint(3,3),
            new shortPoint(-4,-2), new shortPoint(-2,-4), new shortPoint(-4,2), new shortPoint(2,-4),
            new shortPoint(4,-2), new shortPoint(-2,4), new shortPoint(4,2), new shortPoint(2,4),
            new shortPoint(-4,-3), new shortPoint(-3,-4), new shortPoint(-4,3), new shortPoint(3,-4),
            new shortPoint(4,-3), new shortPoint(-3,4), new shortPoint(4,3), new shortPoint(3,4),
            new shortPoint(-5,0), new shortPoint(0,-5), new shortPoint(5,0), new shortPoint(0,5)
        };

        // WPF描画非同期のためのデータを保持する変数
        int[,] copiedWeightingTable = new int[480, 640];
        /// <summary>
        /// These copies are filled by thread_analize and read by thread_view, so drawing works from
        /// the tables as they were at one step and not from the ones Process is rewriting.
        /// </summary>
        int[,] copiedDiffTable = new int[480, 640];
        int copiedMaxWeight;

        // 明滅周期データ
        Vibration vInfo;
        /// <summary>
        /// Same-sized copy of vInfo that thread_view draws both graphs from.
        /// </summary>
        Vibration copiedVInfo;
        /// <summary>
        /// Top of graph 2 in Hz. It is set when updateFrequencyGraph finds at least two peaks and
        /// otherwise keeps its last value, and img_graph2_MouseDown reads it back.
        /// </summary>
        double freqGraphRange;

        /// <summary>
        /// Percent of the run at the last snapshot, shown by thread_view.
        /// </summary>
        int progress;

        #region 明滅周期データ
        /// <summary>
        /// One sample per analysis step, the sum of diffWTable over all pixels. num is fixed from
        /// the time span and idx counts the samples filled. max and min start at 0, so max is never
        /// below 0 and min never above 0.
        /// </summary>
        public class Vibration
        {
            public int[] diff;
            public int num;
            public int idx;
            public int max;
            public int min;
            public Vibration(ulong beginTime,ulong lastTime,ulong analizeTimestep)
            {
                // Example: a span of 2000000 us with a step of 5000 gives 400 samples; a trailing
                // part of a step is dropped.
                num = (int)((lastTime-beginTime) / analizeTimestep);
                diff = new int[num];
                idx = 0;
                max = 0;
                min = 0;
            }
            public void Add(int[,] diffWTable)
            {
                int sum = 0;
                // Samples past num are dropped.
                if (idx < num)
                {
                    for (int i = 0; i < 480; i++)
                    {
                        for (int j = 0; j < 640; j++)
                        {
                            sum += diffWTable[i, j];
                        }
                    }
                    diff[idx] = sum;
                    max = Math.Max(max, sum);
                    min = Math.Min(min, sum);
                    idx++;
                }
            }
            /// <summary>
            /// The target's diff must hold at least idx entries; thread_analize builds both
            /// instances from the same arguments, so the sizes match.
            /// </summary>
            public void Copy(Vibration vInfo)
            {
                vInfo.num = this.num;
                vInfo.idx = this.idx;
                vInfo.max = this.max;
                vInfo.min = this.min;
                for( int i = 0; i < idx; i++)
                {
                    vInfo.diff[i] = this.diff[i];
                }
            }
        }
        #endregion

        /// <summary>
        /// Allocates one EbPixel per pixel, 307200 in all, while analizeTimeout and analizePolarity
        /// are still 0; clearAll applies the chosen values when each run starts.
        /// </summary>
        private void InitializeVibrationTab()
        {
            // 重みづけ解析用のテーブルを初期化する。すべての画素の状態を記録する。
            for (short y = 0; y < 480; y++)
            {
                for (short x = 0; x < 640; x++ )
                {
                    pixelTable[y, x] = new EbPixel(new shortPoint(x,y),analizeTimeout, analizePolarity);
                }
            }

            cb_resolution.Items.Clear();
            for (int i = 0; i < resolutionStr.Length; i++)
            {
                cb_resolution.Items.Add(resolutionStr[i]);
            }
            cb_resolution.SelectedIndex = 0;

            cb_vicinity.Items.Clear();
            for (int i = 0; i < vicinityStr.Length; i++)
            {
                cb_vicinity.Items.Add(vicinityStr[i]);
            }
            cb_vicinity.SelectedIndex = 0;

            cb_preview.Items.Clear();
            for (int i = 0; i < previewStr.Length; i++)
            {
                cb_preview.Items.Add(previewStr[i]);
            }
            cb_preview.SelectedIndex = 0;

            cb_timeRange1.Items.Clear();
            for (int i = 0; i < timeRangeStr.Length; i++)
            {
                cb_timeRange1.Items.Add(timeRangeStr[i]);
            }
            cb_timeRange1.SelectedIndex = 0;

            cb_freqDetect.Items.Clear();
            for (int i = 0; i < freqDetectStr.Length; i++)
            {
                cb_freqDetect.Items.Add(freqDetectStr[i]);
            }
            cb_freqDetect.SelectedIndex = 0;

            img_graph1.Source = bmp_graph1;
            img_graph2.Source = bmp_graph2;

            Bitmap bmp_weight;
            // With PV_NONE and maxWeight 0, GenBitmap never reads the null tables and returns a
            // white image for the first preview.
            bmp_weight = weightingInfo.GenBitmap(PV_NONE, null, null, 0);
            updateWeightingView(bmp_weight);
            // A null series leaves both graphs as plain white backgrounds.
            updateVibrationGraph(null);
            updateFrequencyGraph(null);

            // Both workers run at below-normal priority, and the spins below hold the constructor
            // until both report alive.
            th_analize = new Thread(new ThreadStart(thread_analize));
            th_analize.Priority = ThreadPriority.BelowNormal;
            th_analize.Start();

            th_view = new Thread(new ThreadStart(thread_view));
            th_view.Priority = ThreadPriority.BelowNormal;
            th_view.Start();

            while (!th_analize.IsAlive) ;
            while (!th_view.IsAlive) ;
        }

        /// <summary>
        /// Stored only; nothing is redrawn until thread_view draws the next snapshot.
        /// </summary>
        private void cb_preview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            previewKind = cb_preview.SelectedIndex;
        }

        /// <summary>
        /// Switching between the whole run and the displayed range changes graph 1's time axis, so
        /// the cursors are cleared and the graph is redrawn from vInfo.
        /// </summary>
        private void cb_timeRange1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            timeRange = cb_timeRange1.SelectedIndex;
            clearCursor();
            updateVibrationGraph(vInfo);
        }

        /// <summary>
        /// Takes effect at the next frequency graph redraw.
        /// </summary>
        private void cb_freqDetect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            freqDetect = cb_freqDetect.SelectedIndex;
        }

        private void clearCursor()
        {
            downPosSValid = false;
            downPosEValid = false;
            path_cursor1s.Data = null;
            path_cursor1e.Data = null;
            tb_cursor1s.Text = "";
            tb_cursor1e.Text = "";
            tb_period.Text = "";
            tb_frequency.Text = "";
        }
        /// <summary>
        /// The left button places the start cursor and the right button places the end cursor. For
        /// TR_ALL the 640 pixels span num steps from beginTime: with num 200 and step 5000, X 320
        /// gives beginTime + 500000. When both cursors exist, the period is their distance and the
        /// frequency is 1000000 divided by it in whole Hz, so 64 pixels give 100000 us and 10 Hz.
        /// </summary>
        private void img_graph1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                downPosS = e.GetPosition(img_graph1);
                downPosSValid = true;

                LineGeometry line = new LineGeometry();
                line.StartPoint = new Point(downPosS.X, 0);
                line.EndPoint = new Point(downPosS.X, GRAPH_HEIGHT);
                path_cursor1s.Data = line;

                if (vInfo != null )
                {
                    switch (timeRange)
                    {
                        case TR_ALL:
                            ulong us = (ulong)(ev.beginTime + downPosS.X * vInfo.num * analizeTimestep / GRAPH_WIDTH);
                            tb_cursor1s.Text = getTimeStr(us);
                            if (downPosEValid)
                            {
                                // The period is the distance between the cursors, whichever side
                                // the end cursor is on.
                                us = (ulong)Math.Abs((downPosE.X - downPosS.X) * vInfo.num * analizeTimestep / GRAPH_WIDTH);
                                tb_period.Text = getTimeStr(us);
                                // A period that comes out as 0 us would divide by zero, so the
                                // frequency box is emptied instead.
                                if (us != 0)
                                {
                                    us = 1000000 / us;
                                    tb_frequency.Text = us.ToString() + "Hz";
                                }
                                else
                                {
                                    tb_frequency.Text = "";
                                }
                            }
                            break;
                        case TR_DISPLAYED:
                            // Here X maps linearly onto viewFrom..viewTo, the same axis
                            // updateVibrationGraph uses for TR_DISPLAYED.
                            us = (ulong)(viewFrom + downPosS.X * (viewTo - viewFrom) / GRAPH_WIDTH);
                            tb_cursor1s.Text = getTimeStr(us);
                            if (downPosEValid)
                            {
                                us = (ulong)Math.Abs((downPosE.X - downPosS.X) * (viewTo - viewFrom) / GRAPH_WIDTH);
                                tb_period.Text = getTimeStr(us);
                                if (us != 0)
                                {
                                    us = 1000000 / us;
                                    tb_frequency.Text = us.ToString() + "Hz";
                                }
                                else
                                {
                                    tb_frequency.Text = "";
                                }
                            }
                            break;
                        default:
                            clearCursor();
                            break;
                    }
                }
            }
            // Both buttons are tested separately, so a press with both held sets both cursors.
            if (e.RightButton == MouseButtonState.Pressed)
            {
                downPosE = e.GetPosition(img_graph1);
                downPosEValid = true;

                LineGeometry line = new LineGeometry();
                line.StartPoint = new Point(downPosE.X, 0);
                line.EndPoint = new Point(downPosE.X,  GRAPH_HEIGHT);
                path_cursor1e.Data = line;

                if (vInfo != null)
                {
                    switch (timeRange)
                    {
                        case TR_ALL:
                            ulong us = (ulong)(ev.beginTime + downPosE.X * vInfo.num * analizeTimestep / GRAPH_WIDTH);
                            tb_cursor1e.Text = getTimeStr(us);

                            if (downPosSValid)
                            {
                                us = (ulong)Math.Abs((downPosE.X - downPosS.X) * vInfo.num * analizeTimestep / GRAPH_WIDTH);
                                tb_period.Text = getTimeStr(us);
                                if (us != 0)
                                {
                                    us = 1000000 / us;
                                    tb_frequency.Text = us.ToString() + "Hz";
                                }
                                else
                                {
                                    tb_frequency.Text = "";
                                }
                            }
                            break;
                        case TR_DISPLAYED:
                            us = (ulong)(viewFrom + downPosE.X * (viewTo - viewFrom) / GRAPH_WIDTH);
                            tb_cursor1e.Text = getTimeStr(us);

                            if (downPosSValid)
                            {
                                us = (ulong)Math.Abs((downPosE.X - downPosS.X) * (viewTo - viewFrom) / GRAPH_WIDTH);
                                tb_period.Text = getTimeStr(us);
                                if (us != 0)
                                {
                                    us = 1000000 / us;
                                    tb_frequency.Text = us.ToString() + "Hz";
                                }
                                else
                                {
                                    tb_frequency.Text = "";
                                }
                            }
                            break;
                        default:
                            clearCursor();
                            break;
                    }
                }
            }
       }

        /// <summary>
        /// Reads a frequency off graph 2 by inverting its drawing scale, y = 119 - freq * 120 /
        /// freqGraphRange. With freqGraphRange 120, a click at y 19 gives 100 Hz and a period of
        /// 10000 us.
        /// </summary>
        private void img_graph2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point downPos = e.GetPosition(img_graph2);
                LineGeometry line = new LineGeometry();
                line.StartPoint = new Point(0, downPos.Y);
                line.EndPoint = new Point(GRAPH_WIDTH,  downPos.Y);
                path_cursor2.Data = line;

                double freq = (GRAPH_HEIGHT-1 - downPos.Y) * freqGraphRange / GRAPH_HEIGHT;
                tb_frequency2.Text = freq.ToString()+"Hz";
                ulong us = freq > 0 ? (ulong)(1000000 / freq) : 0;
                // The period from this cursor is also written to tb_period, which replaces the
                // value from the graph 1 cursors. A frequency of zero or below has no period.
                tb_period2.Text = tb_period.Text = us > 0 ? getTimeStr(us) : "";
            }
        }

        /// <summary>
        /// Only stores parameters and raises bRequestAnalize, which thread_analize picks up on its
        /// next poll. A timeout that is not a whole number or is 0 returns with only
        /// analizePolarity changed.
        /// </summary>
        private void btn_startAnalize_Click(object sender, RoutedEventArgs e)
        {
            // The combo order matches EbPixel's POL_ constants, so the index is used as the
            // polarity directly.
            analizePolarity = cb_polarity.SelectedIndex;

            // タイムアウト
            ulong timeoutMs;
            if (!ulong.TryParse(tb_oTimeout.Text, out timeoutMs) || timeoutMs == 0) return;
            analizeTimeout = timeoutMs * 1000;

            analizeTimestep = timeoutMs * resolutionRatio[cb_resolution.SelectedIndex];

            switch (cb_vicinity.SelectedIndex)
            {
                case 0:
                    weightingInfo.offsetToVicinity = offsetToVicinity_1;
                    break;
                case 1:
                    weightingInfo.offsetToVicinity = offsetToVicinity_4;
                    break;
                case 2:
                    weightingInfo.offsetToVicinity = offsetToVicinity_9;
                    break;
                case 3:
                    weightingInfo.offsetToVicinity = offsetToVicinity_16;
                    break;
                case 4:
                    weightingInfo.offsetToVicinity = offsetToVicinity_25;
                    break;
                // An unselected vicinity box returns before the buttons or request flags change.
                default:
                    return;
            }

            btn_startAnalize.IsEnabled = false;
            btn_abortAnalize.IsEnabled = true;
            tb_status.Text = "解析中・・・";
            // Cleared before bRequestAnalize is raised so that an earlier abort cannot end the new
            // run at its first step.
            bRequestAbort = false;
            bRequestAnalize = true;
       }

        /// <summary>
        /// thread_analize sees this only when the current step has finished.
        /// </summary>
        private void btn_abortAnalize_Click(object sender, RoutedEventArgs e)
        {
            bRequestAbort = true;
        }

        /// <summary>
        /// Puts every pixel back to invalid with the current timeout and polarity, and zeroes the
        /// weighting tables, so a run starts without state from the previous one.
        /// </summary>
        public void clearAll()
        {
            for (int y = 0; y < 480; y++)
            {
                for (int x = 0; x < 640; x++)
                {
                    pixelTable[y, x].clear(analizeTimeout,analizePolarity);
                }
            }
            weightingInfo.Clear();
        }

        /// <summary>
        /// A Bitmap made with new Bitmap(width, height) is 32 bpp ARGB, stored as B, G, R, A bytes,
        /// which is the Bgra32 layout passed here. The finally block unlocks the bits even when
        /// Create throws.
        /// </summary>
        private void updateWeightingView(Bitmap bmp_weight)
        {
            // Bitmap オブジェクトのピクセルデータを Image コントロールに表示させる
            var data = bmp_weight.LockBits(
                new Rectangle(0, 0, bmp_weight.Width, bmp_weight.Height),
                ImageLockMode.ReadOnly,
                bmp_weight.PixelFormat);
            try
            {
                BitmapSource bs = BitmapSource.Create(
                    data.Width,
                    data.Height,
                    bmp_weight.HorizontalResolution,
                    bmp_weight.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    data.Scan0,
                    data.Stride * data.Height,
                    data.Stride);
                this.img_weight.Source = bs;
            }
            finally
            {
                bmp_weight.UnlockBits(data);
            }
        }
        /// <summary>
        /// Scales the series as y = 119 - (value - min) * 120 / (max - min), so min sits on the
        /// bottom row and max one row above the top edge. With min -40 and max 80, value 0 lands at
        /// y 79, which is also where the grey zero line is drawn.
        /// </summary>
        private void updateVibrationGraph(Vibration vInfo)
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            Brush whiteBrush = new SolidColorBrush(Colors.White);
            Pen diffPen = new Pen(new SolidColorBrush(Colors.Navy), 1.0);
            Pen centerPen = new Pen(new SolidColorBrush(Color.FromArgb(128, 128, 128, 128)), 1.0);

            drawingContext.DrawRectangle(whiteBrush, null, new Rect(0, 0, GRAPH_WIDTH, GRAPH_HEIGHT));
            // Plotting runs to num rather than idx, so during a run the samples not yet filled are
            // drawn at their initial 0.
            if (vInfo != null && vInfo.num > 0)
            {
                int begin = 0;
                int last = vInfo.num;
                if( timeRange == TR_DISPLAYED)
                {
                    // Turns the displayed time window into sample indexes. The clamps below keep
                    // them inside 0 to num, and begin below num.
                    begin = (int)((viewFrom - ev.beginTime) / analizeTimestep);
                    last = (int)((viewTo - ev.beginTime) / analizeTimestep);
                }
                begin = Math.Max(0, Math.Min(vInfo.num - 1, begin));
                last = Math.Min(vInfo.num, last);

                Point pointA, pointB;
                pointA = new Point(0, GRAPH_HEIGHT-1);
                pointB = new Point(0, GRAPH_HEIGHT-1);
                double magni = vInfo.max - vInfo.min;
                // Each sample is offset by -min before scaling, so min is drawn at the bottom and
                // zero at the centre line that is drawn below.
                double center = -vInfo.min;
                pointA.X = 0;
                pointA.Y = GRAPH_HEIGHT-1 - (vInfo.diff[begin] + center) * GRAPH_HEIGHT / magni;
                for (int idx = begin+1; idx < last; idx++)
                {
                    // Samples spread evenly across the width: sample begin + k lands at k * 640 /
                    // (last - begin).
                    pointB.X = (double)(idx - begin) * GRAPH_WIDTH / (last - begin);
                    pointB.Y = GRAPH_HEIGHT-1 - (vInfo.diff[idx] + center) * GRAPH_HEIGHT / magni;
                    drawingContext.DrawLine(diffPen, pointA, pointB);
                    pointA.X = pointB.X;
                    pointA.Y = pointB.Y;
                }
                pointA.X = 0;
                pointA.Y = GRAPH_HEIGHT-1 - (center) * GRAPH_HEIGHT / magni;
                pointB.X = GRAPH_WIDTH - 1;
                pointB.Y = pointA.Y;
                drawingContext.DrawLine(centerPen, pointA, pointB);
            }
            drawingContext.Close();
            bmp_graph1.Render(drawingVisual);
        }

        /// <summary>
        /// Finds a fall that follows a rise or plateau, and keeps it only if the series goes below
        /// 0 before rising again. The index added is the first falling sample, one after the top.
        /// Example: 0, 5, 3, -2 gives 2, since 3 falls from 5 and -2 follows without a rise.
        /// </summary>
        private void calcMaxList(List<int> peakList, Vibration vInfo)
        {
            // Starting at 0 lets a fall at the first pair count as a turn.
            int prevDiff = 0;

            for (int idx = 1; idx < vInfo.idx; idx++)
            {
                int diff = vInfo.diff[idx] - vInfo.diff[idx - 1];
                if (prevDiff >= 0 && diff < 0)
                {
                    for (int j = idx+1; j < vInfo.idx; j++)
                    {
                        if (vInfo.diff[j] < 0)
                        {
                            peakList.Add(idx);
                            break;
                        }
                        else if (vInfo.diff[j] > vInfo.diff[j-1])
                        {
                            break;
                        }
                    }
                }
                prevDiff = diff;
            }
        }
        /// <summary>
        /// Mirror of calcMaxList: a rise after a fall or plateau is kept once the series reaches 0
        /// or above before falling again. Example: 0, -5, -3, 2 gives 2.
        /// </summary>
        private void calcMinList(List<int> peakList, Vibration vInfo)
        {
            int prevDiff = 0;

            for (int idx = 1; idx < vInfo.idx; idx++)
            {
                int diff = vInfo.diff[idx] - vInfo.diff[idx - 1];
                if (prevDiff <= 0 && diff > 0)
                {
                    for (int j = idx+1; j < vInfo.idx; j++)
                    {
                        if (vInfo.diff[j] >= 0)
                        {
                            peakList.Add(idx);
                            break;
                        }
                        else if (vInfo.diff[j] < vInfo.diff[j - 1])
                        {
                            break;
                        }
                    }
                }
                prevDiff = diff;
            }
        }
        /// <summary>
        /// Adds each index where the series goes from below 0 to 0 or above; -3, 0, 4, -1, 2 gives
        /// 1 and 4.
        /// </summary>
        private void calcRiseList(List<int> peakList, Vibration vInfo)
        {
            for (int idx = 1; idx < vInfo.idx; idx++)
            {
                if (vInfo.diff[idx] >= 0)
                {
                    if (vInfo.diff[idx - 1] < 0)
                    {
                        peakList.Add(idx);
                    }
                }
            }
        }
        /// <summary>
        /// The opposite crossing, from 0 or above to below 0; the same series gives 3.
        /// </summary>
        private void calcFallList(List<int> peakList, Vibration vInfo)
        {
            for (int idx = 1; idx < vInfo.idx; idx++)
            {
                if (vInfo.diff[idx] < 0)
                {
                    if (vInfo.diff[idx - 1] >= 0 )
                    {
                        peakList.Add(idx);
                    }
                }
            }
        }

        /// <summary>
        /// Makes one point per gap between neighbouring peaks: the gap in steps times
        /// analizeTimestep gives microseconds, and 1000000 divided by that gives Hz. Each point
        /// sits at the gap's midpoint, scaled against num. Example: step 1000 us and peaks at 10,
        /// 20 and 30 give two 100 Hz points, an average of 100 and a range of 120, so both are
        /// drawn at y 19.
        /// </summary>
        private void updateFrequencyGraph(Vibration vInfo)
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            List<int> peakList = new List<int>();
            Brush whiteBrush = new SolidColorBrush(Colors.White);

            drawingContext.DrawRectangle(whiteBrush, null, new Rect(0, 0, GRAPH_WIDTH, GRAPH_HEIGHT));

            if (vInfo!=null && vInfo.num > 0)
            {
                // Other freqDetect values leave peakList empty, so only the background is drawn.
                switch (freqDetect)
                {
                    case FD_MAX:
                        calcMaxList(peakList, vInfo);
                        break;
                    case FD_MIN:
                        calcMinList(peakList, vInfo);
                        break;
                    case FD_RISE:
                        calcRiseList(peakList, vInfo);
                        break;
                    case FD_FALL:
                        calcFallList(peakList, vInfo);
                        break;
                }
                // At least two peaks are needed to form one interval. The loops below take each
                // interval from the first peak on.
                if (peakList.Count > 1)
                {
                    int last = peakList.Count - 1;
                    Point pointA, pointB;
                    pointA = new Point(0, GRAPH_HEIGHT-1);
                    pointB = new Point(0, GRAPH_HEIGHT - 1);
                    Pen diffPen = new Pen(new SolidColorBrush(Colors.Navy), 1.0);
                    double freqSum = 0;
                    for (int j = 0; j < last; j++)
                    {
                        ulong t = (ulong)(peakList[j + 1] - peakList[j]) * analizeTimestep;
                        // Every peak list is strictly increasing, so t is above 0 whenever
                        // analizeTimestep is.
                        if (t > 0 )
                        {
                            freqSum += 1000000.0 / t;
                        }
                    }
                    // Divides by last, the number of intervals summed. The graph top is then 1.2
                    // times that average.
                    freqSum /= last;
                    freqGraphRange = freqSum * 1.2;

                    // No line is drawn to the first point, so each segment joins two computed
                    // points.
                    bool first = true;
                    for (int j = 0; j < last; j++)
                    {
                        pointB.X = (peakList[j+1] + peakList[j]) * (double)GRAPH_WIDTH / (2.0 * vInfo.num);
                        ulong t = (ulong)(peakList[j + 1] - peakList[j]) * analizeTimestep;
                        if (t > 0)
                        {
                            double freq = 1000000.0 / t;
                                 pointB.Y = GRAPH_HEIGHT - 1 - freq * GRAPH_HEIGHT / freqGraphRange;
                                 if (!first)
                                {
                                    drawingContext.DrawLine(diffPen, pointA, pointB);
                                }
                                pointA.X = pointB.X;
                                pointA.Y = pointB.Y;
                                first = false;
                        }
                    }
                }
            }
            drawingContext.Close();
            bmp_graph2.Render(drawingVisual);
        }

        /// <summary>
        /// Each run resets the pixel and weighting state and then walks t from beginTime in steps
        /// of analizeTimestep. For each step it decodes the window [t, t + step) through ev, feeds
        /// the events to pixelTable, counts neighbours and appends one sample to vInfo. A run
        /// starts only while bRequestIndex is clear.
        /// </summary>
        private void thread_analize()
        {
            while ( !bClosing)
            {
                if (bRequestAnalize && !bRequestIndex)
                {
                    clearAll();
                    vInfo = new Vibration(ev.beginTime,ev.lastTime,analizeTimestep);
                    copiedVInfo = new Vibration(ev.beginTime, ev.lastTime, analizeTimestep);
                    ulong t = ev.beginTime;
                    while (t < ev.lastTime)
                    {
                        // eventBaseの生成する画像をクリアする。
                        ev.clearImage();

                        // eventBaseにデコードを要求する。
                        ev.decodeUntilTime(rawData, t, t + analizeTimestep,analizePolarity);

                        for (int i = 0; i < ev.eventList.Count; i++)
                        {
                            EventBase.Event evt = ev.eventList[i];
                            // Null entries in eventList are skipped.
                            if( evt != null )
                            {
                                // Only events whose coordinates, after the cast to short, fall
                                // inside the frame reach pixelTable.
                                shortPoint sp = new shortPoint((short)(evt.x), (short)(evt.y));
                                if (sp.IsInImageArea())
                                {
                                    pixelTable[sp.y, sp.x].Update(evt);
                                }
                            }
                        }
                        // Validity is judged at t, the start of the window, so a pixel counts when
                        // its last event is no more than analizeTimeout before t.
                        weightingInfo.Process(pixelTable, t);
                        vInfo.Add(weightingInfo.diffWTable);

                        // 非同期に解析結果を表示する内容を更新する。
                        // 解析完了を待っていると「最大加重値が途中で変わる」ため、表示がおかしくなる。
                        // The last step waits for a pending view, so that its result is always
                        // shown.
                        bool bLastStep = bRequestAbort || t + analizeTimestep >= ev.lastTime;
                        while (bLastStep && bRequestView && !bClosing) Thread.Sleep(1);
                        // A snapshot is taken only while the view thread is idle, so intermediate
                        // steps may never be drawn, but each drawn snapshot is consistent.
                        if ( !bRequestView)
                        {
                            // Example: beginTime 0, lastTime 2000000 and t 500000 give 25.
                            progress = (int)((t - ev.beginTime) * 100 / (ev.lastTime - ev.beginTime));
                            copiedMaxWeight = weightingInfo.CopyTable(copiedWeightingTable, copiedDiffTable);
                            vInfo.Copy(copiedVInfo);
                            bRequestView = true;
                        }
                        // On an abort, the step just finished is already in vInfo and, through the
                        // wait above, in the last snapshot.
                        if (bLastStep) break;

                        Thread.Sleep(1);
                        t += analizeTimestep;

                    }
                    // The last view is drawn before the reset below, so that its status text
                    // does not stay.
                    while (bRequestView && !bClosing) Thread.Sleep(1);
                    // 内部処理の終了後に処理中表示をクリアする。ここだけWPFだから直接tb_statusを変更しちゃダメ。
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        tb_status.Text = "";
                        btn_startAnalize.IsEnabled = true;
                        btn_abortAnalize.IsEnabled = false;
                    }));
                    // The loop returns to idle polling; a new run needs another press of the start
                    // button, which the posted action has re-enabled.
                    bRequestAnalize = false;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// GenBitmap runs here, off the UI thread, and reads previewKind at that moment, so a
        /// preview change shows from the next snapshot.
        /// </summary>
        private void thread_view()
        {
            while (!bClosing)
            {
                if (bRequestView)
                {
                    // WPFのobjectをコピーを渡す処理は非同期に出来ないようだ。
                    Bitmap bmp_weight = weightingInfo.GenBitmap(previewKind, copiedWeightingTable, copiedDiffTable, copiedMaxWeight);

                    // Waits until the UI has drawn the snapshot, so that the analysis thread does not
                    // overwrite it before then.
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        updateWeightingView(bmp_weight);
                        bmp_weight.Dispose();
                        updateVibrationGraph(copiedVInfo);
                        updateFrequencyGraph(copiedVInfo);
                        tb_status.Text = "解析中・・・" + progress.ToString()+"%";
                    }));
                    DoEvents();

                    Thread.Sleep(200);
                    // Cleared after a 200 ms pause, which limits redraws to about five per second.
                    bRequestView = false;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
