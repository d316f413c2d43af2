// Stand-in for the host's WELNEVEL.Framework.Rawe.Core library: the plug-in contracts that the
// host composes through MEF.
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media.Imaging;

namespace WELNEVEL.Framework.Rawe.Core
{
    public enum MenuControlType
    {
        Button
    }

    /// <summary>Where a control goes in the host's ribbon: Path is "Tab" or "Tab/GroupName",
    /// Index the position there (-1: at the end).</summary>
    public class MenuControlRegistration
    {
        public string Path { get; set; }
        public int Index { get; set; }
        public MenuControlType MenuType { get; set; }
    }

    /// <summary>A ribbon control that a plug-in defines; every subclass is exported to the host.</summary>
    [InheritedExport]
    public abstract class MenuControl
    {
        FrameworkElement control;

        protected abstract MenuControlRegistration GetRegistration();

        protected abstract FrameworkElement GetRegistrationControl();

        public MenuControlRegistration Registration
        {
            get { return GetRegistration(); }
        }

        /// <summary>The control, built on first use.</summary>
        public FrameworkElement Control
        {
            get { return control ?? (control = GetRegistrationControl()); }
        }
    }

    /// <summary>A window that the host docks in its panes; every implementer is exported to the host.</summary>
    [InheritedExport]
    public interface IPluginWindow
    {
        string Title { get; }
        BitmapSource Icon { get; }
        string Description { get; }
        bool CanUserClose { get; }
        bool CanFloat { get; }
        bool IsWindowVisible { get; set; }
    }

    public interface IControlManager
    {
        /// <summary>Shows the window (show true) or toggles it (show false).</summary>
        void ChangeWindowVisibility(IPluginWindow window, bool show);
    }

    public interface IMainWindow
    {
        bool IsBusy { get; set; }
    }

    /// <summary>Settings of a plug-in, one instance for the whole program.</summary>
    public abstract class APluginProperties<T> where T : new()
    {
        static readonly T instance = new T();

        public static T Instance
        {
            get { return instance; }
        }
    }

    /// <summary>The start class of a plug-in: the host calls Start once it has composed the
    /// parts and built its ribbon.</summary>
    public interface IPlugin
    {
        void Start();
    }

    /// <summary>The vessel's position from the host: HasFix is false when the fix is lost.</summary>
    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(bool hasFix, double latitude, double longitude)
        {
            HasFix = hasFix;
            Latitude = latitude;
            Longitude = longitude;
        }

        public bool HasFix { get; private set; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
    }

    /// <summary>The host's messaging between plug-ins.</summary>
    public interface IMessagingService
    {
        /// <summary>Sends an event, with its arguments, to the other plug-ins.</summary>
        void SendEvent(string eventName, params object[] args);

        /// <summary>Raised for each position of the vessel, and when the fix is lost.</summary>
        event EventHandler<PositionEventArgs> PositionReceived;
    }
}
