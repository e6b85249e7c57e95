/*
 * Polls the screen every half second, copying the pixels under the captureArea element. When a
 * copy differs from the previous one, it runs a QR-only decode and writes the result into
 * resultTextBox. The timer thread hands each tick to the dispatcher, so capture, comparison and
 * decoding run on the UI thread, and lastCapturedImage and lastDecodedText are changed only there.
 * Changes to the box's text decide whether the copy and open buttons are visible. The rest handles
 * the window itself: dragging, a bottom-right resize grip, maximizing, closing and keeping it
 * topmost.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls; // TextBox で必要
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Timers;
using ZXing;
using ZXing.Common;
using Size = System.Drawing.Size;
using Point = System.Windows.Point;
namespace TransparentCaptureApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 API の SetWindowPos を利用してウィンドウを最前面に持ってくる
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);
        /// <summary>
        /// Passing HWND_TOPMOST as the insert-after handle moves the window into the topmost band;
        /// the flags keep its current position and size and make sure it is shown.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the handler has to
        /// marshal its work to the dispatcher.
        /// </summary>
        private Timer captureTimer;
        /// <summary>
        /// Starts empty, so a clear is pushed to the UI only after some text has been shown.
        /// </summary>
        private string lastDecodedText = "";
        /// <summary>
        /// A private copy of the last frame that is compared against the next one; it is replaced
        /// on each change and disposed when the window closes.
        /// </summary>
        private Bitmap lastCapturedImage;

        // ウィンドウのリサイズ操作用
        private bool isResizing = false;
        /// <summary>
        /// Mouse position relative to the window at the previous move event, so each move adds only
        /// the change since the last one.
        /// </summary>
        private Point lastMousePos;

        public MainWindow()
        {
            InitializeComponent();

            InitializeCaptureTimer();

            // ロード時に確実に前面へ表示させる
            this.Loaded += (s, e) => ForceForeground();

            // TextBox の TextChanged イベントにハンドラを追加（URL判定用）
            resultTextBox.TextChanged += ResultTextBox_TextChanged;
            OpenUrlButton.Visibility = Visibility.Collapsed;
            CopyTextButton.Visibility = Visibility.Collapsed;
        }

        // Win32 を用いた確実な前面表示
        private void ForceForeground()
        {
            // Loaded fires after the native window exists; before that the helper's Handle would
            // be zero.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        }

        private void InitializeCaptureTimer()
        {
            captureTimer = new Timer();
            // Interval is in milliseconds.
            captureTimer.Interval = 500; // 0.5秒ごとに更新
            captureTimer.Elapsed += OnCaptureTimerElapsed;
            captureTimer.Start();
        }

        private void OnCaptureTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Invoke runs the work on the UI thread and blocks the timer thread until it returns,
            // so reading captureArea happens on the thread that owns it.
            Dispatcher.Invoke(() =>
            {
                // A tick queued before Window_Closing stopped the timer would use the disposed
                // bitmap and the closed window, so it is skipped.
                if (!captureTimer.Enabled) return;
                CaptureAndProcessScreen();
            });
        }

        private void CaptureAndProcessScreen()
        {
            // The fresh capture is disposed at the end of each tick, whatever the comparison
            // finds.
            using (Bitmap captured = CaptureFrameArea())
            {
                // 直前のキャプチャと異なるかどうか確認
                if (IsImageDifferent(captured, lastCapturedImage))
                {
                    lastCapturedImage?.Dispose();
                    // The copy is needed because captured is disposed when the using block ends.
                    lastCapturedImage = new Bitmap(captured);

                    string decodedText = DecodeQRCode(captured);
                    // Reading the same code again leaves the box alone; for example, the same URL
                    // seen on two changed frames updates the UI only once.
                    if (!string.IsNullOrEmpty(decodedText) && decodedText != lastDecodedText)
                    {
                        lastDecodedText = decodedText;
                        UpdateUI(decodedText);
                    }
                    else if (string.IsNullOrEmpty(decodedText) && !string.IsNullOrEmpty(lastDecodedText))
                    {
                        // QR コードが検出されなくなった場合はクリア
                        lastDecodedText = "";
                        // Clears once when the code disappears; further frames without a code
                        // match neither branch while lastDecodedText is empty.
                        UpdateUI("");
                    }
                }
            }
        }

        private bool IsImageDifferent(Bitmap current, Bitmap previous)
        {
            // On the first tick there is no previous frame, so it always counts as changed.
            if (previous == null) return true;

            // バイト列比較
            using (MemoryStream msCurrent = new MemoryStream())
            using (MemoryStream msPrevious = new MemoryStream())
            {
                // Compares the PNG encodings rather than the raw pixels.
                current.Save(msCurrent, ImageFormat.Png);
                previous.Save(msPrevious, ImageFormat.Png);

                byte[] bytesCurrent = msCurrent.ToArray();
                byte[] bytesPrevious = msPrevious.ToArray();

                // Encodings of different lengths are treated as different without sampling.
                if (bytesCurrent.Length != bytesPrevious.Length) return true;

                // Checks about 1000 evenly spaced bytes. For example, a 250,000-byte PNG gives
                // step 250, so indices 0, 250, 500 and so on are compared. Arrays under 1000 bytes
                // get step 1 and are compared in full.
                int step = Math.Max(1, bytesCurrent.Length / 1000);
                for (int i = 0; i < bytesCurrent.Length; i += step)
                {
                    if (bytesCurrent[i] != bytesPrevious[i]) return true;
                }
                return false;
            }
        }

        public Bitmap CaptureFrameArea()
        {
            // PointToScreen returns physical pixels, while ActualWidth and ActualHeight are in
            // device-independent units, so the size is scaled by the display's DPI to cover the
            // whole red frame at any display scale.
            Point point = captureArea.PointToScreen(new Point(0, 0));
            // For example, a 200x150 unit frame at 150% scale gives a 300x225 pixel capture.
            DpiScale dpi = VisualTreeHelper.GetDpi(captureArea);
            int width = (int)(captureArea.ActualWidth * dpi.DpiScaleX);
            int height = (int)(captureArea.ActualHeight * dpi.DpiScaleY);

            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // The screen origin is truncated to whole pixels, and the region is drawn at the
                // top-left of the bitmap.
                g.CopyFromScreen((int)point.X, (int)point.Y, 0, 0, new Size(width, height));
            }
            return bitmap;
        }

        private string DecodeQRCode(Bitmap image)
        {
            try
            {
                // Restricting the reader to QR_CODE skips other symbologies; TryHarder spends more
                // time searching each frame.
                ZXing.Windows.Compatibility.BarcodeReader reader = new ZXing.Windows.Compatibility.BarcodeReader
                {
                    Options = new DecodingOptions
                    {
                        PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
                        TryHarder = true
                    }
                };

                LuminanceSource source = new ZXing.Windows.Compatibility.BitmapLuminanceSource(image);
                var result = reader.Decode(source);
                // Decode returns null when no code is found, and that is mapped to empty, which
                // the caller treats as "no code".
                return result?.Text ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Any decoding exception also yields empty, so a failed frame is treated the same
                // as a frame without a code.
                Console.WriteLine("QRコード解析中にエラーが発生しました: " + ex.Message);
                return string.Empty;
            }
        }

        private void UpdateUI(string text)
        {
            // When called from a tick this is already on the UI thread, so Invoke runs the
            // assignment straight away.
            Dispatcher.Invoke(() => { resultTextBox.Text = text; });
        }

        // ウィンドウ閉鎖時のクリーンアップ
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stopping sets Enabled to false, which is the flag each queued tick checks.
            captureTimer?.Stop();
            // A tick already queued on the dispatcher sees the stopped timer and does nothing.
            lastCapturedImage?.Dispose();
        }

        // タイトルバーのドラッグ移動
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is down, hence the check.
                DragMove();
            }
        }

        // ウィンドウのリサイズ（右下グリップ）
        private void ResizeRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isResizing = true;
            lastMousePos = e.GetPosition(this);
            // Capturing the mouse on the grip keeps move and release events arriving even when the
            // pointer leaves the grip or the window.
            ResizeRect.CaptureMouse();
            // The handlers are attached for each drag and removed on release, so ordinary mouse
            // moves are not tracked.
            MouseMove += Window_MouseMove;
            MouseLeftButtonUp += Window_MouseLeftButtonUp;
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (isResizing)
            {
                Point currentPos = e.GetPosition(this);
                double deltaX = currentPos.X - lastMousePos.X;
                double deltaY = currentPos.Y - lastMousePos.Y;

                double newWidth = Width + deltaX;
                double newHeight = Height + deltaY;
                // Each axis has a 100-unit minimum. A move that would shrink below it is ignored
                // on that axis, but lastMousePos still advances.
                if (newWidth > 100) Width = newWidth;
                if (newHeight > 100) Height = newHeight;

                lastMousePos = currentPos;
            }
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            isResizing = false;
            ResizeRect.ReleaseMouseCapture();
            MouseMove -= Window_MouseMove;
            MouseLeftButtonUp -= Window_MouseLeftButtonUp;
        }

        // 閉じるボタンのクリック
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        private bool IsUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // Accepts only absolute http or https URIs; for example, "example.com" without a
            // scheme or a "mailto:" link returns false.
            return Uri.TryCreate(text, UriKind.Absolute, out Uri uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
        
        /// <summary>
        /// Runs on every text change, including the clears made by UpdateUI.
        /// </summary>
        private void ResultTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // テキストが空ならコピーボタンを非表示
            if (string.IsNullOrWhiteSpace(resultTextBox.Text))
            {
                CopyTextButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                CopyTextButton.Visibility = Visibility.Visible;
            }

            // URL 判定
            if (IsUrl(resultTextBox.Text))
            {
                OpenUrlButton.Visibility = Visibility.Visible;
            }
            else
            {
                OpenUrlButton.Visibility = Visibility.Collapsed;
            }
        }
        
        
        private void OpenUrlButton_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed here, while the TextChanged check tests the untrimmed text.
            string url = resultTextBox.Text.Trim();
            if (IsUrl(url))
            {
                try
                {
                    // UseShellExecute hands the URL to the shell, which opens it with the default
                    // handler.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ブラウザの起動に失敗しました: " + ex.Message);
                }
            }
        }

        private void CopyTextButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(resultTextBox.Text))
            {
                Clipboard.SetText(resultTextBox.Text);
            }
        }
        
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
                MaximizeButton.Content = "❐"; // 最大化状態のアイコン
            }
            else
            {
                WindowState = WindowState.Normal;
                MaximizeButton.Content = "□"; // 通常状態のアイコン
            }
        }
        
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            // Keeps the icon in sync when the state changes by means other than this button.
            if (this.WindowState == WindowState.Normal)
                MaximizeButton.Content = "□"; // 戻ったら元のアイコンに変更
            else if (this.WindowState == WindowState.Maximized)
                MaximizeButton.Content = "❐"; // 最大化時のアイコン
        }


    }
}
