/*
 * Collects static WPF helpers: visual-tree searches, a dispatcher pump, Win32 calls that edit a
 * window's style bits and system menu, and loaders for branding files placed beside the executing
 * assembly. The style helpers take the window's native handle, read the current style word, change
 * bits and write it back while holding a lock on the window. The branding helpers build paths from
 * the assembly directory and read vendor.xml through ReadVendorXML. On a missing file or any error
 * they fall back to a default or empty value.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using System.Runtime.InteropServices;
using System.Timers;

using Environment = System.Environment;

namespace ObteZo.Framework
{
    public static class UI
    {
        #region Constants

        /// <summary>
        /// Paths are relative to the directory of the executing assembly and are combined with it
        /// in RetrieveImageSource, IsPrivateBrand and GetSupportURL.
        /// </summary>
        public static readonly String kLogoIcon = "Branding\\logo.ico";
        public static readonly String kSplashScreenImage = @"Branding\splashscreen.bmp";
        public static readonly string kAboutImage = @"Branding\about.bmp";

        public static readonly string kVendorInfo = "Branding\\vendor.xml";
        #endregion

        #region Constants (non-public)

        /// <summary>
        /// Indexes for GetWindowLong and SetWindowLong that select the normal and the extended
        /// style word.
        /// </summary>
        private const Int32 GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        public const int WS_MAXIMIZEBOX = 0x10000;
        public const int WS_MINIMIZEBOX = 0x20000;
        public const int WS_BORDER = 0x800000;
        public const int WS_CAPTION = 0xC00000;
        public const int WS_DLGFRAME = 0x400000;
        public const int WS_SYSMENU = 0x00080000;
        public const int WS_THICKFRAME = 0x00040000;
        /// <summary>
        /// System-menu command id of Close, used with EnableMenuItem; MF_BYCOMMAND is zero, so
        /// passing only the other MF_ flags still addresses the item by this id.
        /// </summary>
        public const int SC_CLOSE = 0xF060;

        public const int MF_BYCOMMAND = 0x00000000;
        public const int MF_ENABLED = 0x00000000;
        public const int MF_DISABLED = 0x00000002;
        public const int MF_GRAYED = 0x00000001;

        public const int WS_EX_DLGMODALFRAME = 0x00000001;
        #endregion

        #region Methods

        /// <summary>
        /// Bound to the 32-bit GetWindowLong and SetWindowLong entry points, so style words are
        /// handled as Int32 values.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "GetWindowLong")]
        private static extern Int32 GetWindowLongPtr(IntPtr hWnd, Int32 nIndex);

        [DllImport("User32.dll", EntryPoint = "SetWindowLong")]
        private static extern Int32 SetWindowLongPtr(IntPtr hWnd, Int32 nIndex, Int32 dwNewLong);

        /// <summary>
        /// Returns the menu handle as Int32, which callers wrap in IntPtr; with bRevert 0 it gives
        /// the window's current system menu for editing.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "GetSystemMenu")]
        private static extern Int32 GetSystemMenu(IntPtr hWnd, Int32 bRevert);

        [DllImport("User32.dll", EntryPoint = "EnableMenuItem")]
        private static extern Int32 EnableMenuItem(IntPtr hMenu, UInt32 uIDEnableItem, UInt32 uEnable);

        /// <summary>
        /// Pre-order depth-first search: each child is tested, then its whole subtree is searched
        /// before the next sibling, so the first match in that order wins. xiObject itself is never
        /// tested, and null comes back when no descendant is a T.
        /// </summary>
        public static T FindVisualChild<T>(System.Windows.DependencyObject xiObject) where T : DependencyObject
        {
            for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(xiObject); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(xiObject, i);
                if (child != null && child is T)
                {
                    return (T)child;
                }

                T childItem = FindVisualChild<T>(child);
                if (childItem != null) return childItem;
            }
            return null;
        }

        public static T FindVisualParent<T>(DependencyObject xiObject) where T : DependencyObject
        {
            // Starts at the parent, so xiObject is never returned even when it is a T; the walk
            // stops at the root, where GetParent gives null.
            DependencyObject parentObject = VisualTreeHelper.GetParent(xiObject);

            for (DependencyObject iterator = parentObject; iterator != null; iterator = VisualTreeHelper.GetParent(iterator))
            {
                var result = iterator as T;
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the timer's non-public onIntervalElapsed field by reflection to get the handlers
        /// attached to Elapsed; the result is null when the field is absent or holds no handler.
        /// </summary>
        public static ElapsedEventHandler GetTimerDelegate(Timer xiTimer)
        {
            ElapsedEventHandler eventHandler = null;

            FieldInfo fieldInfo = xiTimer.GetType().GetField(
                "onIntervalElapsed",
                BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.IgnoreCase | BindingFlags.Instance |
                BindingFlags.FlattenHierarchy);

            if (fieldInfo != null)
            {
                eventHandler = fieldInfo.GetValue(xiTimer) as ElapsedEventHandler;
            }

            return eventHandler;
        }

        public static void AllowUIToUpdate()
        {
            // Pushes a nested message loop that runs until the queued Render-priority callback
            // clears Continue. Pending work at higher priority, such as data binding, and Render
            // work queued earlier run first. Must be called on a thread that has a dispatcher.
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Render,
                new Action(delegate
                {
                    frame.Continue = false;
                }));
            Dispatcher.PushFrame(frame);
        }

        public static void DisableMaximize(Window xiWindow)
        {
            // Each style helper needs a created native handle; before the window's source is
            // initialized, Handle is zero. The lock keeps these read-modify-write steps from
            // interleaving with each other for the same window.
            lock (xiWindow)
            {
                IntPtr handle = new WindowInteropHelper(xiWindow).Handle;
                Int32 style = GetWindowLongPtr(handle, (Int32)GWL_STYLE);
                // Clears only the maximize bit; for example, a style with 0x30000 set becomes
                // 0x20000, so minimize is left intact.
                SetWindowLongPtr(handle, (Int32)GWL_STYLE, style & ~WS_MAXIMIZEBOX);
            }
        }

        public static void EnableMaximize(Window xiWindow)
        {
            lock (xiWindow)
            {
                IntPtr handle = new WindowInteropHelper(xiWindow).Handle;
                Int32 style = GetWindowLongPtr(handle, (Int32)GWL_STYLE);
                SetWindowLongPtr(handle, (Int32)GWL_STYLE, style | WS_MAXIMIZEBOX);
            }
        }

        public static void DisableMinimize(Window xiWindow)
        {
            lock (xiWindow)
            {
                IntPtr handle = new WindowInteropHelper(xiWindow).Handle;
                Int32 style = GetWindowLongPtr(handle, (Int32)GWL_STYLE);
                SetWindowLongPtr(handle, (Int32)GWL_STYLE, style & ~WS_MINIMIZEBOX);
            }
        }

        public static void EnableMinimize(Window xiWindow)
        {
            lock (xiWindow)
            {
                IntPtr handle = new WindowInteropHelper(xiWindow).Handle;
                Int32 style = GetWindowLongPtr(handle, (Int32)GWL_STYLE);
                SetWindowLongPtr(handle, (Int32)GWL_STYLE, style | WS_MINIMIZEBOX);
            }
        }

        public static void EnableCloseButton(Window xiWindow)
        {
            lock (xiWindow)
            {
                IntPtr handle = new WindowInteropHelper(xiWindow).Handle;
                IntPtr hMenu = new IntPtr(GetSystemMenu(handle, 0));
                // MF_ENABLED is zero, so this clears the disabled and grayed flags on the Close
                // item.
                EnableMenuItem(hMenu, (UInt32)SC_CLOSE, (UInt32)MF_ENABLED);
            }
        }

        public static void DisableCloseButton(Window xiWindow)
        {
            lock (xiWindow)
            {
                IntPtr handle = new WindowInteropHelper(xiWindow).Handle;
                IntPtr hMenu = new IntPtr(GetSystemMenu(handle, 0));
                // Disabled plus grayed, 0x3, greys out Close in the system menu.
                EnableMenuItem(hMenu, (UInt32)SC_CLOSE, (UInt32)MF_DISABLED | (UInt32)MF_GRAYED);
            }
        }

        public static void ModifyStyles(Window xiWindow, Int32 xiAddStyles, Int32 xiRemoveStyles)
        {
            lock (xiWindow)
            {
                IntPtr handle = new WindowInteropHelper(xiWindow).Handle;
                Int32 style = GetWindowLongPtr(handle, (Int32)GWL_STYLE);
                // Added bits are ORed in first and removed bits are cleared afterwards, so a bit
                // given in both arguments ends up cleared. For example, style 0x30000 with add
                // 0x400000 and remove 0x10000 gives 0x430000, then 0x420000.
                SetWindowLongPtr(handle, (Int32)GWL_STYLE, (style | xiAddStyles) & ~xiRemoveStyles);
            }
        }

        public static void ModifyExtendedStyles(Window xiWindow, Int32 xiAddStyles, Int32 xiRemoveStyles)
        {
            lock(xiWindow)
            {
                IntPtr handle = new WindowInteropHelper(xiWindow).Handle;
                // Same steps as ModifyStyles, applied to the extended style word, such as
                // WS_EX_DLGMODALFRAME.
                Int32 style = GetWindowLongPtr(handle, (Int32)GWL_EXSTYLE);
                SetWindowLongPtr(handle, (Int32)GWL_EXSTYLE, (style | xiAddStyles) & ~xiRemoveStyles);
            }
        }

        public static ImageSource RetrieveImageSource(String xiRelativeImagePath, ImageSource xiImageSource)
        {
            // The caller's image is the fallback, returned when the file does not exist or any
            // step throws.
            ImageSource image = xiImageSource;
            try
            {
                string full_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string image_path = Path.Combine(full_path, xiRelativeImagePath);

                if (File.Exists(image_path))
                {
                    image = new BitmapImage(new Uri(image_path, UriKind.Absolute));
                }
            }
            catch
            {
                image = xiImageSource;
            }
            return image;
        }

        public static bool IsPrivateBrand()
        {
            bool privateBrand = false;
            try
            {
                string full_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string file_path = Path.Combine(full_path, kVendorInfo);

                if (File.Exists(file_path))
                {
                    string privateBrandValue = ReadVendorXML(file_path, @"privateBrand");
                    if (!string.IsNullOrEmpty(privateBrandValue))
                    {
                        // bool.Parse accepts true or false in any letter case; any other text
                        // throws, and the catch turns that into false.
                        privateBrand = bool.Parse(privateBrandValue);
                    }
                    else
                    {
                        privateBrand = false;
                    }
                }
            }
            catch
            {
                privateBrand = false;
            }
            return privateBrand;
        }

        public static string GetSupportURL()
        {
            string supportURL = string.Empty;
            try
            {
                string full_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string file_path = Path.Combine(full_path, kVendorInfo);

                if (File.Exists(file_path))
                {
                    // Stays empty when vendor.xml is missing, has no webpage element, or cannot be
                    // read.
                    supportURL = ReadVendorXML(file_path, @"webpage");
                }
            }
            catch { }
            return supportURL;
        }
        private static string ReadVendorXML(string fileName, string nodeName)
        {
            string output = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities that the file references are not
                // fetched.
                doc.XmlResolver = null;
                doc.Load(fileName);
                // Finds the first nodeName element directly under a vendorInformation element at
                // any depth. nodeName is joined into the XPath text as is, so it must be a plain
                // element name. Any load or parse error leaves the result empty.
                XmlNode outputNode = doc.SelectSingleNode(@"//vendorInformation/" + nodeName);
                if (outputNode != null)
                {
                    output = outputNode.InnerText;
                }
            }
            catch { }
            return output;
        }
        #endregion
    }
}
