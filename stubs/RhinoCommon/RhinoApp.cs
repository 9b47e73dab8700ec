// Stand-in for RhinoCommon (Rhino.RhinoApp, Rhino.UnitSystem): there is no UI thread, so work asked of
// it runs at once; WriteLine goes to the console; the host raises Idle through RaiseIdle().
namespace Rhino
{
    public enum UnitSystem
    {
        None,
        Millimeters,
        Centimeters,
        Meters,
        Kilometers,
        Inches,
        Feet,
        Yards,
        Miles
    }

    public static class RhinoApp
    {
        public static event EventHandler Idle;

        // For the host: raises Idle once.
        public static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method is Action action)
            {
                action();
            }
            else
            {
                method.DynamicInvoke(args);
            }
        }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static IntPtr MainWindowHandle()
        {
            return IntPtr.Zero;
        }
    }
}

namespace Rhino.UI
{
    // Rhino.UI is imported by the plug-in but none of its types are used; this keeps the namespace present.
    internal static class NamespaceMarker
    {
    }
}
