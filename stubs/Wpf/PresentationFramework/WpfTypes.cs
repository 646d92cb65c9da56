// STAND-IN for WPF (PresentationFramework), which Mono does not have: see the note in
// ../PresentationCore/WpfTypes.cs. Types only, with no members, but for the one event that the
// program's App constructor subscribes to, so that the program's start runs in the tests.
using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Microsoft.Win32
{
    public class CommonDialog { }
    public class FileDialog : CommonDialog { }
    public class OpenFileDialog : FileDialog { }
    public class SaveFileDialog : FileDialog { }
}

namespace System.Windows
{
    /// <summary>
    /// Nothing in this stub raises this event, unlike WPF's Application, which raises it for an
    /// exception left unhandled on its dispatcher thread.
    /// </summary>
    public class Application : DispatcherObject
    {
        public event DispatcherUnhandledExceptionEventHandler DispatcherUnhandledException;
    }
    public class ExitEventArgs : EventArgs { }
    public class StartupEventArgs : EventArgs { }
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);
    public class FrameworkElement : UIElement { }
    public class FrameworkPropertyMetadata : UIPropertyMetadata { }
    [Flags] public enum FrameworkPropertyMetadataOptions { None = 0 }
    public static class MessageBox { }
    public enum MessageBoxResult { None = 0 }
    public class PropertyPath { }
    public enum ResourceDictionaryLocation { None, SourceAssembly, ExternalAssembly }
    public class Style { }
    public enum WindowState { Normal, Minimized, Maximized }
    public class Window : ContentControl { }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        /// <summary>
        /// The arguments are ignored here, unlike WPF, whose attribute keeps them as its two
        /// dictionary location properties.
        /// </summary>
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation) { }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement { }
    public class ContentControl : Control { }
    public class UserControl : ContentControl { }
    public class Border : FrameworkElement { }
    public class Image : FrameworkElement { }
    public class ItemsControl : Control { }
    public class ListBox : ItemsControl { }
    public class Panel : FrameworkElement { }
    public class Grid : Panel { }
    public class StackPanel : Panel { }
    public class ScrollViewer : ContentControl { }
    public class UIElementCollection { }
    public class Button : Primitives.ButtonBase { }
    public class RadioButton : Primitives.ToggleButton { }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl { }
    public class ToggleButton : ButtonBase { }
    public class Popup : FrameworkElement { }
    public enum PopupAnimation { None, Fade, Slide, Scroll }
}

namespace System.Windows.Data
{
    public class BindingBase { }
    public class Binding : BindingBase { }
    public class BindingExpressionBase { }
    public interface IValueConverter { }
    public interface IMultiValueConverter { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ValueConversionAttribute : Attribute
    {
        public ValueConversionAttribute(Type sourceType, Type targetType) { }
    }
}

namespace System.Windows.Input
{
    public static class KeyboardNavigation { }
    public enum KeyboardNavigationMode { Continue, Once, Cycle, None, Contained, Local }
}

namespace System.Windows.Interop
{
    public class WindowInteropHelper { }
}

namespace System.Windows.Media.Animation
{
    public class Storyboard : TimelineGroup { }
}
