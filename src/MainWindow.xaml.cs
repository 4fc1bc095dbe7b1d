/*
 * Sets up the main window, fills the view-range and polarity lists, and starts a background loop
 * for indexing a loaded recording. The file-open handler raises bRequestIndex. The loop then
 * passes rawData to generateIndex in fixed chunks, posts progress text through the Dispatcher, and
 * finally refreshes the view and re-enables analysis. bClosing, set when the window closes, ends
 * this loop and the other worker loops. Keyboard filters and microsecond formatting helpers are
 * also here.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;

namespace EBVibration
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Polled by each of the three worker loops, which leave their loops once it is true.
        /// </summary>
        bool bClosing = false;

        /// <summary>
        /// Raised by the file-open handler and cleared by thread_index when it is done;
        /// thread_analize does not start a run while it is set.
        /// </summary>
        bool bRequestIndex = false;
        string rawFilename;
        byte[] rawData;
        /// <summary>
        /// Number of bytes read into rawData; the array can be longer, so loops stop at this count.
        /// </summary>
        int rawDataLength = 0;


        EventBase ev = new EventBase(EventBase.DECODER_EVT30);
        Thread th_index;

        const int INDEX_STEP = 8388608;      // 8.4MB毎にインデックスを作成する。

        public MainWindow()
        {
            InitializeComponent();
            InitializeVibrationTab();

            cb_viewRange.Items.Clear();
            for (int i = 0; i < viewRangeStr.Length; i++)
            {
                cb_viewRange.Items.Add(viewRangeStr[i]);
            }
            cb_viewRange.SelectedIndex = 0;

            cb_polarity.Items.Clear();
            for (int i = 0; i < polarityStr.Length; i++)
            {
                cb_polarity.Items.Add(polarityStr[i]);
            }
            cb_polarity.SelectedIndex = 0;

            updateMainTimeBar();
            updateSubTimeBar();

            th_index = new Thread(new ThreadStart(thread_index));
            th_index.Priority = ThreadPriority.BelowNormal;
            th_index.Start();

            while (!th_index.IsAlive) ;
        }

        /// <summary>
        /// Runs the calling thread's dispatcher until a Background-priority callback is reached, so
        /// higher-priority queued work such as rendering runs first. The callback clears Continue,
        /// so the pushed frame ends at once.
        /// </summary>
        public void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherOperationCallback callback = new DispatcherOperationCallback((object obj) =>
            {
                ((DispatcherFrame)obj).Continue = false;
                return null;
            });
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, callback, frame);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        private void tb_inhibit_all_keys(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        private void tb_inhibit_non_num_keys(object sender, KeyEventArgs e)
        {
            // 数字キーとバックスペース以外は受け付けない。
            if ((e.Key < Key.D0 || e.Key > Key.D9) && (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) && e.Key != Key.Back)
            {
                e.Handled = true;
            }
            // Equality catches Shift held alone, and then even digit keys are rejected.
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift)
            {
                e.Handled = true;
            }
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            bClosing = true;
        }

        private void menu_about_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog dlg = new AboutDialog();
            dlg.Owner = System.Windows.Window.GetWindow(this);
            dlg.tb_build.Text = tb_build.Text;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Formats microseconds, padding lower parts to three digits once a higher part is shown.
        /// For example, 1002003 gives "1s 002ms 003us", 2500 gives "2ms 500us" and 7 gives "7us".
        /// 1000000 gives "1s 000us" because a zero millisecond part is left out.
        /// </summary>
        private string getTimeStr(ulong t)
        {
            string text = "";
            int sec = 0;
            int ms = 0;
            if (t >= 1000000)
            {
                sec = (int)(t / 1000000);
                text = sec.ToString() + "s ";
                t -= (ulong)sec * 1000000;
            }
            if (t >= 1000)
            {
                ms = (int)(t / 1000);
                if (sec > 0) text = text + string.Format("{0:D3}", ms) + "ms ";
                else text = text + ms.ToString() + "ms ";
                t -= (ulong)ms * 1000;
            }
            if (sec > 0 || ms > 0) text = text + string.Format("{0:D3}", t) + "us";
            else text = text + t.ToString() + "us";
            return text;
        }

        /// <summary>
        /// Same scheme for milliseconds, without spaces: 1250 gives "1s250ms" and 80 gives "80ms".
        /// </summary>
        private string getTimeStrMS(uint t)
        {
            string text = "";
            int sec = 0;
            if (t >= 1000)
            {
                sec = (int)(t / 1000);
                text = sec.ToString() + "s";
                t -= (uint)(sec * 1000);
            }
            if (sec > 0) text = text + string.Format("{0:D3}", t) + "ms";
            else text = text + t.ToString() + "ms";
            return text;
        }

        private void thread_index()
        {
            string progressStr;
            while (!bClosing)
            {
                if (bRequestIndex)
                {
                    if (rawDataLength > 0)
                    {
                        // Example: 20000000 bytes give calls at 0, 8388608 and 16777216, the last
                        // with 3222784 bytes, and progress figures of 0, 41 and 83 percent.
                        for (int pos = 0; pos < rawDataLength; pos += INDEX_STEP)
                        {
                            int length = Math.Min(INDEX_STEP, rawDataLength - pos);
                            ev.generateIndex(rawData, pos, length);
                            // 100L makes the product long; pos * 100 in int would pass the int
                            // range for offsets above about 21 MB.
                            long percent = pos * 100L / rawDataLength;
                            progressStr = "インデックスを作成しています " + percent.ToString() + "%";
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                tb_status.Text = progressStr;
                                updateInfo();
                            }));
                        }
                        progressStr = "インデックスを作成しています 100%";
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            tb_status.Text = progressStr;
                        }));
                        DoEvents();
                        Thread.Sleep(10);
                        // Posted last at the same priority, so it runs after the progress updates.
                        // It re-enables the start button that the file-open handler disabled.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            updateInfo();
                            updateView();
                            tb_status.Text = "";
                            btn_startAnalize.IsEnabled = true;
                        }));
                    }
                    // Cleared even when rawDataLength is 0, which lets thread_analize accept
                    // requests again.
                    bRequestIndex = false;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
