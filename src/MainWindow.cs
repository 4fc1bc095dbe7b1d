/*
 * Tracks per-pixel activity on a fixed 640 by 480 frame and turns it into neighbour-count maps.
 * Events go to EbPixel.Update, which marks a pixel active and stamps its times. Weighting.Process
 * then counts, for each pixel, how many offsets in offsetToVicinity land on a pixel still active
 * at the given time. It keeps the previous counts and stores previous minus current in diffWTable.
 * offsetToVicinity must be assigned before Process runs, and GenBitmap colours either table from
 * snapshots taken with CopyTable, scaled by the maxWeight that CopyTable returned.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using Color = System.Drawing.Color;

namespace EBVibration
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set copies values into an existing instance, while EbPixel builds a new shortPoint from
        /// the one it is given so the two are not shared.
        /// </summary>
        public class shortPoint            // 引数の型にとって構造体が使えないとやってられないので（ここは深く突っ込むところじゃないな）
        {
            public shortPoint( short x, short y)
            {
                this.x = x;
                this.y = y;
            }
            public short x;
            public short y;
            public bool IsInImageArea()
            {
                if (x >= 0 && x < 640 && y >= 0 && y < 480) return true;
                else return false;
            }
            /// <summary>
            /// Checks only for negatives, so unlike IsInImageArea a point past 639 or 479 still
            /// counts as valid.
            /// </summary>
            public bool IsValid()
            {
                if ( x < 0 || y < 0) return false;
                else return true;
            }
            public void Set(shortPoint p)
            {
                x = p.x;
                y = p.y;
            }
            public override string ToString()
            {
                return string.Format("({0},{1})", x, y);
            }
            public double Distance(shortPoint p)
            {
                return Math.Sqrt((((double)(p.x - x)) * (p.x - x)) + ((p.y - y) * (p.y - y)));
            }
            /// <summary>
            /// Acos of dy over the distance gives 0 to 180 degrees, and the sign comes from dx. For
            /// example, dx 3, dy 0 gives +90, dx -3, dy 0 gives -90, and dx 0, dy -2 gives 180. A
            /// point equal to this one has distance 0, so the ratio and the result are NaN.
            /// </summary>
            public double Angle(shortPoint p)
            {
                // y軸の正の向きを0度とし、逆時計回りに-180度まで、時計回りに+180度まで
                // （古いBASICのタートルグラフィックスのような感覚）
                // 東＝+90, 南＝+180, 西＝-90, 北＝0

                double r = 0.0;

                int dy = p.y - y;
                int dx = p.x - x;

                double radi = Math.Acos(dy / this.Distance(p));

                if (dx >= 0)
                {
                    if (dy >= 0)
                    {
                        // 第1象限内なので、単純にラジアンから度数をに直す。
                        r = radi * 180.0 / Math.PI;
                    }
                    else
                    {
                        // 第2象限内なので反時計回りの角度を求める。
                        r = radi * 180.0 / Math.PI;
                    }
                }
                else
                {
                    if (dy >= 0)
                    {
                        // 第4象限内なので反時計回りの角度を求める。
                        r = -radi * 180.0 / Math.PI;
                    }
                    else
                    {
                        // 第3象限内なので時計回りの角度を求める。
                        r = -radi * 180.0 / Math.PI;
                    }
                }
                return r;
            }
        }

        /// <summary>
        ///  フレーム画像の各画素について、直近のオンイベントとオフイベントのタイムスタンプを記録する。
        /// </summary>
        public class EbPixel
        {
            public shortPoint p;            // この画素のX-Y座標を記録しておく。
            public ulong timeout;           // パルス継続時間のタイムアウトを設定しておく。1フレームの時間と同じでも良い。
            /// <summary>
            /// Construction ends with clear(0), so every pixel starts invalid with both times at 0.
            /// </summary>
            public EbPixel(shortPoint p, ulong timeout, int pol)
            {
                this.p = new shortPoint(p.x, p.y);
                this.timeout = timeout;
                this.pol = pol;
                this.clear(0);
            }
            public void clear(ulong t)
            {
                tBegin = t;
                tLast = t;
                bValid = false;
            }
            public void clear(ulong timeout,int pol)
            {
                this.timeout = timeout;
                this.pol = pol;
                this.clear(0);
            }

            // 極性を指定する。
            public const int POL_BOTH = 0;
            public const int POL_POS_ONLY = 1;
            public const int POL_NEG_ONLY = 2;
            /// <summary>
            /// The analysis passes the polarity combo box index straight in, so the order of that
            /// list must match POL_BOTH, POL_POS_ONLY and POL_NEG_ONLY.
            /// </summary>
            public int pol;

            // 直近のパルスが始まった時刻
            public ulong tBegin;

            // 直近のパルスが最後に更新された時刻
            public ulong tLast;

            // tLastで記録した時刻がタイムアウトした時はfalseになる。
            public bool bValid;

            /// <summary>
            /// Events rejected by the polarity test leave the times and bValid untouched. tBegin
            /// moves only while the pixel is invalid, so it marks the first event after a timeout,
            /// while tLast follows every accepted event.
            /// </summary>
            public void Update(EventBase.Event e )
            {
                // 極性を指定していて、イベントの極性が一致しなければ何もせず戻る。
                if ((pol == POL_POS_ONLY && e.p == 0) || (pol == POL_NEG_ONLY && e.p == 1)) return;

                // 無効な画素で始めてパルスを受信した時、パルス開始時刻を記録する。
                if (bValid == false)
                {
                    tBegin = e.t;
                    bValid = true;
                }

                // パルスが来るたびにパルス最終時刻を更新する。
                tLast = e.t;
            }

            /// <summary>
            /// The span is compared as signed values, so a tNow slightly before tLast gives a
            /// negative span and does not time out. Example: timeout 10000, tLast 50000 and tNow
            /// 65000 give 15000, so the pixel turns invalid and stays so until the next Update
            /// starts a new pulse.
            /// </summary>
            public bool  IsValid( ulong tNow )
            {
                // 最終パルスを記録した時刻が、指定された時刻から見てタイムアウトを経過している時はパルスが無効である。
                if ((long)(tNow - tLast) > (long)timeout) bValid = false;
                return bValid;
            }
        }

        public class Weighting
        {
            const int WEIGHT_COLOR_NUM = 32;        // 重みづけの加算色数
            /// <summary>
            /// Shades from white at index 0 to RGB (0,255,0) at index 31 for the count map.
            /// </summary>
            Color[] c_weight = new Color[WEIGHT_COLOR_NUM];
            /// <summary>
            /// 64 slots centred on white at index 32; higher indexes shade toward RGB (0,128,255)
            /// and lower ones toward (255,128,0). Index 0 is never filled, and GenBitmap's clamp
            /// keeps lookups within 1 to 63.
            /// </summary>
            Color[] c_diff = new Color[WEIGHT_COLOR_NUM * 2];
            /// <summary>
            /// None of the offset tables on MainWindow contains (0,0), so a pixel's own state is
            /// not part of its count.
            /// </summary>
            public shortPoint[] offsetToVicinity;
            int[,] weightingTable = new int[480, 640];
            int[,] prevWTable = new int[480, 640];
            public int[,] diffWTable = new int[480, 640];
            int maxWeight;
            public Weighting()
            {
                for (int i = 0; i < WEIGHT_COLOR_NUM; i++)
                {
                    int c = (255 * i) / (WEIGHT_COLOR_NUM - 1);
                    c_weight[i] = Color.FromArgb(255, 255 - c, 255, 255 - c);
                }
                for (int i = 0; i < WEIGHT_COLOR_NUM; i++)
                {
                    int c = (255 * i) / (WEIGHT_COLOR_NUM - 1);
                    c_diff[WEIGHT_COLOR_NUM + i] = Color.FromArgb(255, 255 - c, 255 - c / 2, 255);
                    c_diff[WEIGHT_COLOR_NUM - i] = Color.FromArgb(255, 255, 255 - c / 2, 255 - c);
                }
                this.Clear();
            }
            public void Clear()
            {
                for (int y = 0; y < 480; y++)
                {
                    for (int x = 0; x < 640; x++)
                    {
                        weightingTable[y, x] = 0;
                        prevWTable[y, x] = 0;
                        diffWTable[y, x] = 0;
                    }
                }
                maxWeight = 0;
            }
            /// <summary>
            /// IsValid clears the flag of a timed-out pixel, so this call also changes pixelTable.
            /// The cost is 307200 checks per offset, about 24.6 million per call with the 80-offset
            /// table.
            /// </summary>
            public void Process(EbPixel[,] pixelTable,ulong t)
            {
                // 処理開始前に過去のテーブルを保持しておく。
                for (int y = 0; y < 480; y++)
                {
                    for (int x = 0; x < 640; x++)
                    {
                        prevWTable[y, x] = weightingTable[y, x];
                        weightingTable[y, x] = 0;
                    }
                } 
                maxWeight = 0;

                for (short y = 0; y < 480; y++)
                {
                    for (short x = 0; x < 640; x++)
                    {
                        int weight = 0;

                        for (int j = 0; j < offsetToVicinity.Length; j++)
                        {
                            // nx and ny may fall outside the frame; the && order makes
                            // IsInImageArea reject them before pixelTable is indexed.
                            short nx = (short)(x + offsetToVicinity[j].x);
                            short ny = (short)(y + offsetToVicinity[j].y);
                            shortPoint np = new shortPoint(nx, ny);

                            if( np.IsInImageArea() && pixelTable[ny,nx].IsValid(t))
                            {
                                weight++;
                            }
                        }
                        weightingTable[y, x] = weight;
                        maxWeight = Math.Max(maxWeight, weight);
                    }
                }

                // 処理完了後に差分テーブルを生成する。
                for (int y = 0; y < 480; y++)
                {
                    for (int x = 0; x < 640; x++)
                    {
                        diffWTable[y, x] = prevWTable[y, x] - weightingTable[y, x];
                    }
                }
            }
            /// <summary>
            /// Reads only the tables passed in, which shadow the fields, so thread_view can draw
            /// snapshots while Process rewrites the live tables. An unknown kind or a maxWeight of
            /// 0 gives an all-white image without reading the tables, which is how null tables are
            /// accepted.
            /// </summary>
            public Bitmap GenBitmap(int kind, int[,] weightingTable, int[,]diffWTable, int maxWeight)
            {
                Bitmap bmp_weight = new Bitmap(640, 480);
                Color c_invalid = Color.FromArgb(255, 255, 255, 255);

                if (maxWeight > 0 && kind == PV_WEIGHTING)
                {
                    for (int y = 0; y < 480; y++)
                    {
                        for (int x = 0; x < 640; x++)
                        {
                        // Example: weight 3 with maxWeight 4 gives 96 / 4 = 24. A weight equal to
                        // maxWeight gives 32, which the next line clamps to 31.
                        int c = weightingTable[y, x] * WEIGHT_COLOR_NUM / maxWeight;
                        c = Math.Min(c, WEIGHT_COLOR_NUM - 1);
                        bmp_weight.SetPixel(x, y, c_weight[c]);
                        }
                    }
                }
                else if (maxWeight > 0 && kind == PV_DIFFERENTIAL)
                {
                    for (int y = 0; y < 480; y++)
                    {
                        for (int x = 0; x < 640; x++)
                        {
                            // The scale is doubled here: diff 1 with maxWeight 4 gives 64 / 4 = 16
                            // and colour c_diff[48], and diff -1 gives c_diff[16].
                            int c = diffWTable[y, x] * WEIGHT_COLOR_NUM * 2 / maxWeight;
                            c = Math.Min(c, WEIGHT_COLOR_NUM - 1);
                            c = Math.Max(c, -(WEIGHT_COLOR_NUM - 1));
                            bmp_weight.SetPixel(x, y, c_diff[WEIGHT_COLOR_NUM + c]);
                        }
                    }
                }
                else
                {
                    for (int y = 0; y < 480; y++)
                    {
                        for (int x = 0; x < 640; x++)
                        {
                            bmp_weight.SetPixel(x, y, c_invalid);
                        }
                    }
                }
                return bmp_weight;
            }

            /// <summary>
            /// Copies both live tables into caller-owned arrays of at least 480 by 640 and returns
            /// the maxWeight from the same Process call, so all three describe one step.
            /// </summary>
            public int CopyTable(int[,] weightingTable, int[,]diffWTable)
            {
                    for (int y = 0; y < 480; y++)
                    {
                        for (int x = 0; x < 640; x++)
                        {
                        weightingTable[y, x] = this.weightingTable[y, x];
                        diffWTable[y, x] = this.diffWTable[y, x];
                        }
                    }
                return maxWeight;
            }
        }
    }
}
