// STAND-IN for WPF (PresentationCore), which Mono does not have. The program is a WPF program that
// runs on Windows; under Mono its non-UI code runs in the tests, and the Entity Framework looks over
// every type of the program's assembly, views included. These are the WPF types the program's types
// derive from or hold, with no members: enough for the types to load, nothing for a UI to run.
using System;
using System.Windows.Threading;

namespace System.Windows
{
    public struct Duration { }
    public interface IInputElement { }
    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class UIElement : DependencyObject, IInputElement { }
    public class UIPropertyMetadata : PropertyMetadata { }
    public enum Visibility { Visible, Hidden, Collapsed }
}

namespace System.Windows.Input
{
    public static class CommandManager { }
    public static class Keyboard { }
}

namespace System.Windows.Interop
{
    public class HwndSource { }
    public delegate IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled);
    public enum RenderMode { Default, SoftwareOnly }
}

namespace System.Windows.Media
{
    public class ImageSource : Freezable { protected override Freezable CreateInstanceCore() { return null; } }
    public static class RenderOptions { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource { }
    public enum BitmapCacheOption { Default, OnDemand, OnLoad, None }
    [Flags] public enum BitmapCreateOptions { None = 0 }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : Freezable { protected override Freezable CreateInstanceCore() { return null; } }
    public class TimelineGroup : Timeline { }
    public class TimelineCollection { }
    public class DoubleAnimation : Timeline { }
    public interface IEasingFunction { }
    public class EasingFunctionBase : Freezable, IEasingFunction { protected override Freezable CreateInstanceCore() { return null; } }
    public class QuadraticEase : EasingFunctionBase { }
    public enum EasingMode { EaseIn, EaseOut, EaseInOut }
}
