// Test helper: the few WPF names that the linked model, service and view-model files mention, so they
// compile on plain net10.0 where WPF does not exist. Nothing here is drawn or run.
namespace System.Windows
{
    public enum MessageBoxButton { OK }

    public enum MessageBoxImage { Information }

    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage image) { }
    }
}

namespace Microsoft.Win32
{
    public class OpenFileDialog
    {
        public string Title { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public bool Multiselect { get; set; }
        public string FileName { get; set; } = string.Empty;
        public bool? ShowDialog() => false;
    }
}

namespace System.Windows.Controls
{
    internal static class WpfShim { }
}

namespace System.Windows.Media
{
    public class Brush { }

    public struct Color { }

    public static class Brushes
    {
        public static Brush DimGray { get; } = new();
    }
}

namespace CyteVel.Views
{
    internal static class WpfShim { }
}
