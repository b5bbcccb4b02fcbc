using System;
using System.Windows;
using System.Windows.Media.Animation;
using ObteZo.Framework;

namespace ObteZo.CommonControls
{
    /// <summary>
    /// Start-up window showing the branding image with the progress text and the version that
    /// MessageDispatcher.Instance carries. Setting FadeOut fades it out and closes it.
    /// </summary>
    public partial class SplashScreen : Window
    {
        private bool m_FadeOut;

        public SplashScreen()
        {
            InitializeComponent();
            // Without the branding image the window keeps its plain background.
            BrandingImage.Source = UI.RetrieveImageSource(UI.kSplashScreenImage, null);
        }

        public bool FadeOut
        {
            get { return m_FadeOut; }
            set
            {
                m_FadeOut = value;
                if (value)
                {
                    var animation = new DoubleAnimation(0.0, new Duration(TimeSpan.FromSeconds(1)));
                    animation.Completed += (xiSender, xiEventArgs) => Close();
                    BeginAnimation(OpacityProperty, animation);
                }
            }
        }
    }
}
