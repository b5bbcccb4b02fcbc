using System;
using System.Windows.Media;
using ObteZo.Framework;

namespace ObteZo.ModuleAbout.ViewModels
{
    /// <summary>
    /// Product facts shown by AboutView: name, version, copyright and build date from
    /// ApplicationVersion, the branding image and the vendor's support link.
    /// </summary>
    public class AboutViewModel
    {
        public AboutViewModel()
        {
            ProductName = ApplicationVersion.kProductName;
            Version = ApplicationVersion.kVersion;
            Copyright = (ApplicationVersion.kCopyrightDate + " " + ApplicationVersion.kCompanyName).Trim();
            BuildDate = ApplicationVersion.BuildDate;
            AboutImage = UI.RetrieveImageSource(UI.kAboutImage, null);

            // An empty link (no Branding\vendor.xml) leaves SupportUri null, so the link does not navigate.
            SupportUrl = UI.GetSupportURL();
            Uri uri;
            SupportUri = Uri.TryCreate(SupportUrl, UriKind.Absolute, out uri) ? uri : null;
        }

        public string ProductName { get; private set; }

        public string Version { get; private set; }

        public string Copyright { get; private set; }

        public DateTime BuildDate { get; private set; }

        public ImageSource AboutImage { get; private set; }

        public string SupportUrl { get; private set; }

        public Uri SupportUri { get; private set; }
    }
}
