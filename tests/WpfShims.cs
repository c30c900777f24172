// Test helper: the few WPF names that the linked model and service files mention, so they
// compile on plain net10.0 where WPF does not exist. Nothing here is drawn or run.
namespace System.Windows
{
    internal static class WpfShim { }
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
