// Stand-in for the Eto platform that Rhino supplies (Eto.Forms 2.13.0 has no platform that runs here): every
// handler interface is answered by one HandlerProxy; windows are kept in a list, nothing is drawn. UI work that other
// threads post (Application.Invoke/AsyncInvoke) is queued for the host's loop thread when it has one (RunPosted).
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Eto;
using Eto.Forms;

namespace Eto.Headless
{
    public class HeadlessPlatform : Platform
    {
        static readonly object setupLock = new object();

        /// <summary>Windows shown (Form.Show, Dialog.ShowModal) and not yet closed.</summary>
        public static readonly List<Window> OpenWindows = new List<Window>();

        /// <summary>Each MessageBox shown, as "Caption: Text".</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>The answer MessageBox.Show gives; null: the affirmative one (OK, or Yes).</summary>
        public static DialogResult? MessageBoxAnswer;

        /// <summary>Answers a file dialog's ShowDialog, where a test can act as the user (e.g. set FileName); unset: Cancel.</summary>
        public static Func<CommonDialog, DialogResult> DialogAnswer;

        /// <summary>Raised when a window is shown (after its load events), where a test can act as the user.</summary>
        public static event Action<Window> WindowShown;

        /// <summary>The thread whose loop runs the posted UI work (the host's): Invoke/AsyncInvoke from other threads are
        /// queued for its RunPosted, as a platform marshals them to its UI thread (Invoke waits until it ran). Unset (tests):
        /// posted work runs at once on the calling thread.</summary>
        public static Thread LoopThread;

        static readonly Queue<Action> posted = new Queue<Action>();

        public override string ID => "Headless";

        public override bool IsDesktop => true;

        public HeadlessPlatform()
        {
            foreach (var type in typeof(Platform).Assembly.GetTypes())
            {
                if (type.IsInterface && type.IsNested && type.Name.EndsWith("Handler"))
                {
                    // typed as Func<IHandler>: Platform.Find<T>() casts the factory to Func<T>
                    var factory = typeof(HeadlessPlatform).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static);
                    Add(type, (Func<object>)factory.MakeGenericMethod(type).Invoke(null, null));
                }
            }
        }

        static Func<T> Factory<T>() => () => (T)new HandlerProxy(typeof(T)).GetTransparentProxy();

        /// <summary>Sets the platform and creates Application.Instance (no loop runs); safe to call again.</summary>
        public static void Setup()
        {
            lock (setupLock)
            {
                if (Application.Instance != null)
                    return;
                var app = new Application(new HeadlessPlatform());
                app.UIThreadCheckMode = UIThreadCheckMode.None;
            }
        }

        /// <summary>The widget's callback (e.g. Drawable.ICallback), to raise its events as the platform would.</summary>
        public static T Callback<T>(Widget widget) where T : class
        {
            return ((ICallbackSource)widget).Callback as T;
        }

        /// <summary>Application.Invoke (wait) or AsyncInvoke: runs the action at once on the loop thread (or with none), else queues it.</summary>
        internal static void Post(Action action, bool wait)
        {
            if (LoopThread == null || LoopThread == Thread.CurrentThread)
            {
                action();
                return;
            }
            Exception error = null;
            var done = wait ? new ManualResetEventSlim() : null;
            lock (posted)
                posted.Enqueue(() =>
                {
                    try { action(); }
                    catch (Exception ex) when (wait) { error = ex; }
                    finally { done?.Set(); }
                });
            done?.Wait();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw(); // Invoke's caller gets the exception, as a platform passes it
        }

        /// <summary>Runs the UI work queued for the loop thread, and what it queues meanwhile; returns whether any ran.</summary>
        public static bool RunPosted()
        {
            for (bool ran = false; ; ran = true)
            {
                Action next;
                lock (posted)
                {
                    if (posted.Count == 0)
                        return ran;
                    next = posted.Dequeue();
                }
                next();
            }
        }

        internal static void RaiseShown(Window window)
        {
            if (!OpenWindows.Contains(window))
                OpenWindows.Add(window);
            Callback<Window.ICallback>(window).OnLoadComplete(window, EventArgs.Empty);
            Callback<Control.ICallback>(window).OnShown(window, EventArgs.Empty);
            WindowShown?.Invoke(window);
        }

        internal static void RaiseClose(Window window)
        {
            var args = new System.ComponentModel.CancelEventArgs();
            Callback<Window.ICallback>(window).OnClosing(window, args);
            if (args.Cancel)
                return;
            OpenWindows.Remove(window);
            Callback<Window.ICallback>(window).OnClosed(window, EventArgs.Empty);
        }
    }
}
