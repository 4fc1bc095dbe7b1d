/*
 * Loads a RAW recording and drives the event-image view. The open handler reads the '%' header
 * lines, whose format tags choose the decoder constant passed to resetDecoder, then reads the rest
 * into rawData and raises bRequestIndex. sl_viewPosition and cb_viewRange pick a window on the
 * main time bar, and setSubTimeBarRange resets the two zoom sliders to that window. The zoom
 * sliders then set viewFrom and viewTo. Each change redraws the time bars and calls updateView,
 * which passes viewFrom and viewTo to decodeUntilTime and paints ev.image into the view.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;

namespace EBVibration
{
    public partial class MainWindow : System.Windows.Window
    {
        public const int TIMEBAR_WIDTH = 640;
        public const int TIMEBAR_HEIGHT = 20;
        public const int SUB_TIMEBAR_WIDTH = 640;

        string[] viewRangeStr = new string[] { "100us", "200us", "500us", "1ms", "2ms", "5ms", "10ms", "20ms", "50ms", "100ms", "200ms", "500ms", "1s" };
        /// <summary>
        /// Window lengths in microseconds, index-matched to viewRangeStr; 1000 is 1 ms and 1000000
        /// is 1 s.
        /// </summary>
        ulong[] viewRangeTime = new ulong[] { 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000, 100000, 200000, 500000, 1000000 };

        /// <summary>
        /// Order matches EbPixel.POL_BOTH, POL_POS_ONLY and POL_NEG_ONLY, since the index is passed
        /// on as the polarity.
        /// </summary>
        string[] polarityStr = new string[] { "pos/neg", "posのみ", "negのみ" };

        Bitmap bmp_mainTimeBar = new Bitmap(TIMEBAR_WIDTH, TIMEBAR_HEIGHT);
        Bitmap bmp_subTimeBar = new Bitmap(SUB_TIMEBAR_WIDTH, TIMEBAR_HEIGHT);

        Bitmap bmp_view = new Bitmap(640, 480);

        /// <summary>
        /// The zoom window in microseconds; updateView does nothing unless viewFrom is below
        /// viewTo.
        /// </summary>
        ulong viewFrom;
        ulong viewTo;

        /// <summary>
        /// Refreshes the text boxes and the main slider bounds from the recording's begin and end
        /// times. It is called during indexing and after a file is loaded.
        /// </summary>
        private void updateInfo()
        {
            tb_beginTime.Text = getTimeStr(ev.beginTime);
            tb_lastTime.Text = getTimeStr(ev.lastTime);
            tb_sliderBeginTime.Text = tb_beginTime.Text;
            tb_sliderLastTime.Text = tb_lastTime.Text;
            tb_numPosEvents.Text = string.Format("{0:#,0}", ev.numPosEvent);
            tb_numNegEvents.Text = string.Format("{0:#,0}", ev.numNegEvent);
            sl_viewPosition.Minimum = ev.beginTime;
            // The slider stops one view range before the end, so that from + range stays within
            // the recording. A shorter recording keeps the maximum at the minimum.
            sl_viewPosition.Maximum = Math.Max(sl_viewPosition.Minimum, (double)ev.lastTime - viewRangeTime[cb_viewRange.SelectedIndex]);
            updateMainTimeBar();
            updateSubTimeBar();
        }

        /// <summary>
        /// Shows the wait cursor and pumps the dispatcher so the cursor appears before the read;
        /// updateView sets it back to null when it runs through.
        /// </summary>
        private void menu_open_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();

            ofd.FileName = "";
            ofd.Title = "RAWファイルを指定してください";
            ofd.Filter = "RAW (*.raw)|*.raw";
            ofd.RestoreDirectory = true;
            ofd.CheckFileExists = true;
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.Cursor = System.Windows.Input.Cursors.Wait;
                DoEvents();
                Thread.Sleep(100);
                rawFilename = ofd.FileName;

                // 指定されたRAWデータファイルを読み込む
                try
                {
                    using FileStream fs = new FileStream(rawFilename, FileMode.Open, FileAccess.Read);
                    // The header reader leaves the stream just past the header, so the read below
                    // starts at the first data byte.
                    if (!fsReadHeader(fs)) return;
                    FileInfo fi = new FileInfo(rawFilename);
                    byte[] data = new byte[fi.Length];
                    // The buffer is sized for the whole file but the read starts after the header,
                    // so rawDataLength holds the count Read returns and not data.Length.
                    rawDataLength = fs.Read(data, 0, (int)fi.Length);
                    rawData = data;
                    // Keeps the part after the last backslash; a path without one is shown whole.
                    tb_fileName.Text = rawFilename.Substring(rawFilename.LastIndexOf("\\") + 1);
                    tb_fileSize.Text = string.Format("{0:#,0}", rawDataLength);
                    fs.Close();
                }
                catch (Exception ex)
                {
                    // A read failure is shown and leaves the previous data and file name.
                    this.Cursor = null;
                    MessageBox.Show(ex.Message);
                    return;
                }
           }
            else return;

            // The start button stays off until thread_index finishes. clearIndex runs on this
            // thread before bRequestIndex is raised, so it is done before generateIndex is called.
            btn_startAnalize.IsEnabled = false;
            ev.clearIndex();
            updateInfo();
            updateView();
            bRequestIndex = true;
        }

        /// <summary>
        /// Returns one header line, starting with '%' and without its '\n', or an empty string at
        /// end of file or when the next byte is not '%'. In that case the byte is pushed back by
        /// stepping Position back one. Each byte becomes one char, and a '\r' before the '\n' stays
        /// in the text.
        /// </summary>
        private string fsGetString(FileStream fs)
        {
            string text = "";
            int w;
            if ((w = fs.ReadByte()) == -1) return text;
            char c = (char)w;
            if (c != '%')
            {
                fs.Position--;
                return text;
            }

            text = text + "%";
            while ((w = fs.ReadByte()) != -1)
            {
                c = (char)w;
                if (c == '\n') return text;
                text = text + c.ToString();
            }
            return text;
        }

        /// <summary>
        /// Reads lines until one is empty or contains "end", and the format tests still run on that
        /// last line. A line with "evt 2.0" ends the loop at once. Matching is case-sensitive, and
        /// a line with several tags takes the first in test order.
        /// </summary>
        private bool fsReadHeader(FileStream fs)
        {
            bool sw = true;

            while (sw)
            {
                string text = fsGetString(fs);
                if (text.Length == 0) sw = false;
                else if (text.Contains("end")) sw = false;
                if (text.Contains("evt 3.0"))
                {
                    ev.resetDecoder(EventBase.DECODER_EVT30);
                    tb_format.Text = "EVT 3.0";
                }
                else if (text.Contains("evt 2.1"))
                {
                    ev.resetDecoder(EventBase.DECODER_EVT21);
                    tb_format.Text = "EVT 2.1";
                }
                else if (text.Contains("evt 2.0"))
                {
                    ev.resetDecoder(EventBase.DECODER_EVT20);
                    tb_format.Text = "EVT 2.0";
                    sw = false;
                }
                else if (text.Contains("camera_integrator_name"))
                {
                    // Takes the text after the last space; a line without a space is taken whole.
                    string name = text.Substring(text.LastIndexOf(" ") + 1);
                    tb_cameraName.Text = name;
                }
            }
            return true;
        }

        /// <summary>
        /// The marker width is 638 * window / span, at least 1, and its left edge is 638 * (slider
        /// - begin) / span + 1. With a 10 s span, a 1 s window gives 63 pixels, and a 1 ms window
        /// rounds to 0 and is widened to 1.
        /// </summary>
        private void updateMainTimeBar()
        {
            ulong beginTime = ev.beginTime;
            ulong range = ev.lastTime - beginTime;

            Color cWhite = Color.FromArgb(255, 255, 255, 255);
            Color cBlack = Color.FromArgb(255, 0, 0, 0);
            Color cNavy = Color.FromArgb(255, 0, 0, 128);


            for (int y = 0; y < TIMEBAR_HEIGHT; y++)
            {
                for (int x = 0; x < TIMEBAR_WIDTH; x++)
                {
                    bmp_mainTimeBar.SetPixel(x, y, cWhite);
                }
            }

            for (int y = 0; y < TIMEBAR_HEIGHT; y++)
            {
                bmp_mainTimeBar.SetPixel(0, y, cBlack);
                bmp_mainTimeBar.SetPixel(TIMEBAR_WIDTH - 1, y, cBlack);
            }
            for (int x = 0; x < TIMEBAR_WIDTH; x++)
            {
                bmp_mainTimeBar.SetPixel(x, 0, cBlack);
                bmp_mainTimeBar.SetPixel(x, TIMEBAR_HEIGHT - 1, cBlack);
            }
            // With no span, only the white fill and frame are drawn.
            if (range > 0)
            {
                ulong zoomRange = viewRangeTime[cb_viewRange.SelectedIndex];
                int markerWidth = (int)((TIMEBAR_WIDTH - 2) * zoomRange / range);
                if (markerWidth == 0) markerWidth = 1;
                int markerPosition = (int)((TIMEBAR_WIDTH - 2) * (sl_viewPosition.Value - beginTime) / range) + 1;
                for (int y = 1; y < TIMEBAR_HEIGHT - 1; y++)
                {
                    for (int x = 0; x < (markerWidth); x++)
                    {
                        // Clipped so a marker near the end does not write past the bitmap.
                        if (markerPosition + x >= 0 && markerPosition + x < TIMEBAR_WIDTH)
                            bmp_mainTimeBar.SetPixel(markerPosition + x, y, cNavy);
                    }
                }
            }

            var data = bmp_mainTimeBar.LockBits(
                new Rectangle(0, 0, bmp_mainTimeBar.Width, bmp_mainTimeBar.Height),
                ImageLockMode.ReadOnly,
                bmp_mainTimeBar.PixelFormat);
            try
            {
                BitmapSource bs = BitmapSource.Create(
                    data.Width,
                    data.Height,
                    bmp_mainTimeBar.HorizontalResolution,
                    bmp_mainTimeBar.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    data.Scan0,
                    data.Stride * data.Height,
                    data.Stride);
                img_mainTimeBar.Source = bs;
            }
            finally
            {
                bmp_mainTimeBar.UnlockBits(data);
            }
       }

        /// <summary>
        /// Moving the main slider resets the zoom sliders to the whole new window.
        /// </summary>
        private void sl_viewPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            updateMainTimeBar();
            ulong newFrom = (ulong)sl_viewPosition.Value;
            ulong range = viewRangeTime[cb_viewRange.SelectedIndex];
            setSubTimeBarRange(newFrom, newFrom + range);

            updateSubTimeBar();
            updateView();
        }

        /// <summary>
        /// Step sizes equal the window, so one click on the slider track moves by a full window.
        /// The cursors are cleared because graph 1's TR_DISPLAYED axis follows the window.
        /// </summary>
        private void cb_viewRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ulong newFrom = (ulong)sl_viewPosition.Value;
            ulong range = viewRangeTime[cb_viewRange.SelectedIndex];
            sl_viewPosition.Maximum = Math.Max(sl_viewPosition.Minimum, (double)ev.lastTime - range);
            sl_viewPosition.LargeChange = range;
            sl_viewPosition.SmallChange = range;
            updateMainTimeBar();

            setSubTimeBarRange(newFrom, newFrom + range);

            updateSubTimeBar();
            updateView();
            clearCursor();
        }
        private void img_mainTimeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point downPos = e.GetPosition(img_view);
                ulong newValue;
                ulong range = viewRangeTime[cb_viewRange.SelectedIndex];
                sl_viewPosition.Maximum = Math.Max(sl_viewPosition.Minimum, (double)ev.lastTime - range);

                // Centres the view range on the clicked time. A click before range/2 gives a value
                // below Minimum, which is clamped to it before the cast to ulong.
                newValue = (ulong)Math.Max(sl_viewPosition.Minimum, downPos.X  * (ev.lastTime - ev.beginTime) / 640 + sl_viewPosition.Minimum - range / 2);
                if (newValue < 0) return;
                if (newValue < sl_viewPosition.Minimum) newValue = (ulong)sl_viewPosition.Minimum;
                if (newValue > sl_viewPosition.Maximum) newValue = (ulong)sl_viewPosition.Maximum;
                // When the value changes, sl_viewPosition_ValueChanged redraws the bars and the
                // view.
                sl_viewPosition.Value = newValue;
            }
        }

        /// <summary>
        /// The bar spans the bounds of sl_zoomMin, set by setSubTimeBarRange, and the marker covers
        /// zoomMin to zoomMax. A zero span returns before drawing, so the previous image stays.
        /// </summary>
        private void updateSubTimeBar()
        {
            ulong beginTime = (ulong)sl_zoomMin.Minimum;
            ulong range = (ulong)sl_zoomMin.Maximum - beginTime;
            if (range <= 0) return;
            Color cWhite = Color.FromArgb(255, 255, 255, 255);
            Color cBlack = Color.FromArgb(255, 0, 0, 0);
            Color cNavy = Color.FromArgb(255, 0, 0, 128);


            for (int y = 0; y < TIMEBAR_HEIGHT; y++)
            {
                for (int x = 0; x < SUB_TIMEBAR_WIDTH; x++)
                {
                    bmp_subTimeBar.SetPixel(x, y, cWhite);
                }
            }
            for (int y = 0; y < TIMEBAR_HEIGHT; y++)
            {
                bmp_subTimeBar.SetPixel(0, y, cBlack);
                bmp_subTimeBar.SetPixel(SUB_TIMEBAR_WIDTH - 1, y, cBlack);
            }
            for (int x = 0; x < SUB_TIMEBAR_WIDTH; x++)
            {
                bmp_subTimeBar.SetPixel(x, 0, cBlack);
                bmp_subTimeBar.SetPixel(x, TIMEBAR_HEIGHT - 1, cBlack);
            }

            if (range > 0)
            {
                ulong zoomRange = (ulong)(sl_zoomMax.Value - sl_zoomMin.Value);
                int markerWidth = (int)((SUB_TIMEBAR_WIDTH - 2) * zoomRange / range);
                if (markerWidth == 0) markerWidth = 1;
                int markerPosition = (int)((SUB_TIMEBAR_WIDTH - 2) * (sl_zoomMin.Value - beginTime) / range) + 1;
                for (int y = 1; y < TIMEBAR_HEIGHT - 1; y++)
                {
                    for (int x = 0; x < markerWidth; x++)
                    {
                        // Only the right edge is tested; the marker starts at zoomMin, which the
                        // slider keeps at or above its Minimum, so markerPosition is at least 1.
                        if (markerPosition + x < SUB_TIMEBAR_WIDTH)
                            bmp_subTimeBar.SetPixel(markerPosition + x, y, cNavy);
                    }
                }
            }

            var data = bmp_subTimeBar.LockBits(
                new Rectangle(0, 0, bmp_subTimeBar.Width, bmp_subTimeBar.Height),
                ImageLockMode.ReadOnly,
                bmp_subTimeBar.PixelFormat);
            try
            {
                BitmapSource bs = BitmapSource.Create(
                    data.Width,
                    data.Height,
                    bmp_subTimeBar.HorizontalResolution,
                    bmp_subTimeBar.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    data.Scan0,
                    data.Stride * data.Height,
                    data.Stride);
                img_subTimeBar.Source = bs;
            }
            finally
            {
                bmp_subTimeBar.UnlockBits(data);
            }
        }

        /// <summary>
        /// An empty range is ignored. Otherwise both zoom sliders get the same bounds and are set
        /// to the full range, so any earlier zoom is dropped. LargeChange is a twentieth of the
        /// range, for example 50 us for a 1 ms window.
        /// </summary>
        private void setSubTimeBarRange(ulong from, ulong to)
        {
            ulong range = to - from;
            if (range == 0) return;

            tb_zoomBeginTime.Text = getTimeStr(from);
            tb_zoomLastTime.Text = getTimeStr(to);

            sl_zoomMin.Minimum = from;
            sl_zoomMax.Minimum = from;
            sl_zoomMin.Maximum = to;
            sl_zoomMax.Maximum = to;
            // Setting the values raises the zoom handlers; viewFrom and viewTo are then read back
            // from the sliders so they match the final values.
            sl_zoomMin.Value = from;
            sl_zoomMax.Value = to;
            sl_zoomMax.LargeChange = range / 20;
            sl_zoomMin.LargeChange = range / 20;

            viewFrom = (ulong)sl_zoomMin.Value;
            viewTo = (ulong)sl_zoomMax.Value;
            // The null checks let this run before those named elements are assigned.
            if (tb_viewBeginTime != null) tb_viewBeginTime.Text = getTimeStr(viewFrom);
            if (tb_viewLastTime != null) tb_viewLastTime.Text = getTimeStr(viewTo);
            if (tb_viewDistanceTime != null) tb_viewDistanceTime.Text = getTimeStr(viewTo - viewFrom);

            updateSubTimeBar();
            updateView();
        }

        /// <summary>
        /// Pulls zoomMin back to zoomMax when it passes it; the assignment raises this handler once
        /// more with the clamped value.
        /// </summary>
        private void sl_zoomMin_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sl_zoomMin.Value > sl_zoomMax.Value) sl_zoomMin.Value = sl_zoomMax.Value;
            viewFrom = (ulong)sl_zoomMin.Value;
            viewTo = (ulong)sl_zoomMax.Value;
            if (tb_viewBeginTime != null) tb_viewBeginTime.Text = getTimeStr(viewFrom);
            if (tb_viewDistanceTime != null) tb_viewDistanceTime.Text = getTimeStr(viewTo - viewFrom);
            updateSubTimeBar();
            updateView();
        }

        /// <summary>
        /// Same rule for the upper slider, raised to zoomMin when it falls below it.
        /// </summary>
        private void sl_zoomMax_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sl_zoomMax.Value < sl_zoomMin.Value) sl_zoomMax.Value = sl_zoomMin.Value;
            viewFrom = (ulong)sl_zoomMin.Value;
            viewTo = (ulong)sl_zoomMax.Value;
            if (tb_viewLastTime != null) tb_viewLastTime.Text = getTimeStr(viewTo);
            if (tb_viewDistanceTime != null) tb_viewDistanceTime.Text = getTimeStr(viewTo - viewFrom);
            updateSubTimeBar();
            updateView();
        }

        /// <summary>
        /// Colours each pixel from its ev.image byte: 0xff white, any other value with bit 1 set
        /// yellow, 1 the dark colour and 0 blue. bmp_view is reused, so any other value leaves the
        /// pixel as the previous call drew it.
        /// </summary>
        private void updateImage()
        {
            Color cWhite = Color.FromArgb(255, 255, 255, 255);
            Color cYellow = Color.FromArgb(255, 255, 255, 0);
            Color cDarkOffEvent = Color.FromArgb(255, 30, 37, 52);
            Color cBlue = Color.FromArgb(255, 64, 126, 200);

            for (int y = 0; y < 480; y++)
            {
                for (int x = 0; x < 640; x++)
                {
                    byte c = ev.image[y, x];

                    if (c == 0xff) bmp_view.SetPixel(x, y, cWhite);
                    else if ((c & 0x02) != 0) bmp_view.SetPixel(x, y, cYellow);
                    else if (c == 0x01) bmp_view.SetPixel(x, y, cDarkOffEvent);
                    else if (c == 0x00) bmp_view.SetPixel(x, y, cBlue);
                }
            }
            var data = bmp_view.LockBits(
                new Rectangle(0, 0, bmp_view.Width, bmp_view.Height),
                ImageLockMode.ReadOnly,
                bmp_view.PixelFormat);
            try
            {
                BitmapSource bs = BitmapSource.Create(
                    data.Width,
                    data.Height,
                    bmp_view.HorizontalResolution,
                    bmp_view.VerticalResolution,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    data.Scan0,
                    data.Stride * data.Height,
                    data.Stride);
                img_view.Source = bs;
            }
            finally
            {
                bmp_view.UnlockBits(data);
            }
        }

        /// <summary>
        /// Returns at once for an empty or inverted window or a viewFrom above 0x7fffffff.
        /// Otherwise it decodes the window with the polarity from the combo box, shows the event
        /// counts, repaints the image and graph 1, and resets the window cursor to its default,
        /// ending the wait cursor set when a file is opened.
        /// </summary>
        private void updateView()
        {
            if (viewFrom >= viewTo || viewFrom > 0x7fffffff) return;
            int polarity = cb_polarity.SelectedIndex;
            ev.clearImage();
            ev.decodeUntilTime(rawData, viewFrom, viewTo, polarity);
            if (tb_viewPosEvents != null) tb_viewPosEvents.Text = string.Format("{0:#,0}", ev.numPosEvent);
            if (tb_viewNegEvents != null) tb_viewNegEvents.Text = string.Format("{0:#,0}", ev.numNegEvent);
            updateImage();
            updateVibrationGraph(vInfo);
            this.Cursor = null;
        }
    }
}
