using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Vanara.PInvoke;
using WinRT;

namespace InstaladorWindows
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        private Window m_window;
        private nint m_windowHandle;

        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            m_window = new MainWindow();
            // WinUI 3 windows expose their HWND only through this COM interface; the handle is
            // needed for the Win32 size and icon calls below.
            var windowNative = m_window.As<IWindowNative>();
            m_windowHandle = windowNative.WindowHandle;

            m_window.Title = "Instalador de Certificados";

            SetWindowSize(m_windowHandle, 700, 600);
            SetWindowIcon(m_windowHandle, "cropped-solmerex-favicon-32x32.ico");

            m_window.Activate();
        }

        public static void SetWindowSize(nint hwnd, int width, int height)
        {
            var dpi = User32.GetDpiForWindow(hwnd);
            // Win32 sizes are physical pixels; scaling from 96 DPI keeps the window the same
            // apparent size. At 144 DPI, 700x600 becomes 1050x900.
            float scalingFactor = (float)dpi / 96;
            width = (int)(width * scalingFactor);
            height = (int)(height * scalingFactor);

            // SWP_NOMOVE keeps the current position, so the zero coordinates are ignored.
            User32.SetWindowPos(hwnd, User32.SpecialWindowHandles.HWND_TOP,
                0, 0, width, height, User32.SetWindowPosFlags.SWP_NOMOVE);
        }

        public static void SetWindowIcon(nint hwnd, string iconName)
        {
            // The icon path is relative, so it resolves from the process working directory; if the
            // file is missing the handle is null and the window keeps its default icon.
            var normalIconHandle = User32.LoadImage(
                HINSTANCE.NULL, iconName, User32.LoadImageType.IMAGE_ICON,
                16, 16,
                User32.LoadImageOptions.LR_DEFAULTCOLOR | User32.LoadImageOptions.LR_LOADFROMFILE);

            User32.SendMessage(hwnd, User32.WindowMessage.WM_SETICON, IntPtr.Zero, normalIconHandle);
        }

        public nint WindowHandle { get { return m_windowHandle; } }

        /// <summary>
        /// The GUID must stay exactly as shown, since it identifies the native IWindowNative
        /// interface.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("EECDBF0E-BAE9-4CB6-A68E-9598E1CB57BB")]
        internal interface IWindowNative
        {
            nint WindowHandle { get; }
        }
    }
}
