using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WinAmpControl;
using System.Windows.Controls.Primitives;

namespace WinAmpControlWPFBar
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The constructor looks up the player window once, at field initialisation.
        /// </summary>
        public WinAmp wa = new WinAmp();

        public MainWindow()
        {
            InitializeComponent();
            // The bar spans the full width of the primary screen.
            Window.Width = SystemParameters.PrimaryScreenWidth;

            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // Title and position are polled once per second.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
            
            // The sliders range 0-63, which matches the range of GetEQ.
            eq1Slider.Value = wa.GetEQ(0);
            eq2Slider.Value = wa.GetEQ(1);
            eq3Slider.Value = wa.GetEQ(2);
            eq4Slider.Value = wa.GetEQ(3);
            eq5Slider.Value = wa.GetEQ(4);
            eq6Slider.Value = wa.GetEQ(5);
            eq7Slider.Value = wa.GetEQ(6);
            eq8Slider.Value = wa.GetEQ(7);
            eq9Slider.Value = wa.GetEQ(8);
            eq10Slider.Value = wa.GetEQ(9);
            balanceSlider.Value = wa.Balance;
            
        }
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            trackName.Content = wa.SongTitle;
            // The position is in seconds, and the slider's maximum follows the track's length. While
            // the user holds the slider, its thumb or track button has the mouse captured and the
            // position is left alone, so the release seeks to the user's spot.
            trackSlider.Maximum = wa.TrackLength;
            if (!trackSlider.IsMouseCaptureWithin) trackSlider.Value = wa.TrackPosition;
           
        }


        private void trackSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Seeking happens on the button's release, so it runs once rather than on every move. It
            // is PreviewMouseUp, since the slider's thumb and track buttons handle MouseUp.
            // The cast truncates to whole seconds.
            wa.SeekToPosition((int)trackSlider.Value);
        }

        private void volSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The scroll bar's range of 0-255 matches the range the Volume setter accepts.
            wa.Volume = (int)volSlider.Value;
        }

        private void ResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
            // After a drag the bar is pinned back to the left edge, so it stays flush with the
            // full-width layout.
            Window.Left = 0;
        }

        private void exitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            wa.PrevTrack();
        }

        private void stopButton_Click(object sender, RoutedEventArgs e)
        {
            wa.Stop();
        }

        private void playButton_Click(object sender, RoutedEventArgs e)
        {
            wa.Play();
        }

        private void pauseButton_Click(object sender, RoutedEventArgs e)
        {
            wa.Pause();
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            wa.NextTrack();
        }

        private void eqSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // All ten sliders share this handler: eq1Slider is band 0, up to eq10Slider at band 9.
            Slider slider = (Slider)sender;
            wa.SetEQ(int.Parse(slider.Name.Replace("eq", "").Replace("Slider", "")) - 1, (int)slider.Value);
        }

        private void balanceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's range of -127 to 127 matches the Balance setter.
            wa.Balance = (int)balanceSlider.Value;
    
        }

        private void onTopCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Checked and Unchecked both come here.
            Topmost = onTopCheckBox.IsChecked == true;
        }
    }
}
