// Stand-in for the handlers of an Eto platform (any Eto `IHandler` interface, as Rhino's platform supplies them):
// one RealProxy answers them all. Properties keep their values, setting a property raises the widget's
// matching `On<Name>Changed` callback as a platform does, a grid keeps its selected rows (SelectRow, UnselectAll;
// cleared when its DataStore is replaced), Invoke/AsyncInvoke go to HeadlessPlatform.Post,
// other methods return defaults; nothing is drawn.
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    class HandlerProxy : RealProxy, IRemotingTypeInfo
    {
        static readonly HashSet<string> trueByDefault = new HashSet<string>
        {
            "Enabled", "Visible", "Resizable", "Maximizable", "Minimizable", "Closeable", "ShowInTaskbar", "TabStop", "ShowHeader"
        };

        readonly Type type;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public HandlerProxy(Type type) : base(type)
        {
            this.type = type;
        }

        public string TypeName { get => type.AssemblyQualifiedName; set { } }

        public bool CanCastTo(Type fromType, object o) => fromType.IsAssignableFrom(type);

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var args = call.Args;
            try
            {
                var result = Call((MethodInfo)call.MethodBase, args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex, call);
            }
        }

        object Call(MethodInfo method, object[] args)
        {
            var name = method.Name;
            var widget = values.TryGetValue("Widget", out var w) ? w as Widget : null;
            if (method.DeclaringType == typeof(object))
                return name == "Equals" ? ReferenceEquals(GetTransparentProxy(), args[0])
                    : name == "GetHashCode" ? RuntimeHelpers.GetHashCode(this) : (object)type.FullName;
            if (name.StartsWith("set_") && args.Length == 1)
            {
                Set(name.Substring(4), args[0], method.GetParameters()[0].ParameterType, widget);
                return null;
            }
            if (name.StartsWith("get_") && args.Length == 0)
                return Get(name.Substring(4), method.ReturnType);

            if ((name == "Invoke" || name == "AsyncInvoke") && args.Length == 1 && args[0] is Action action)
                HeadlessPlatform.Post(action, name == "Invoke");
            else if (name == "Show" && widget is Form form)
                HeadlessPlatform.RaiseShown(form);
            else if ((name == "ShowModal" || name == "ShowModalAsync") && widget is Dialog dialog)
            {
                // The dialog is shown and, if it is still open after its shown handlers, closed at
                // once, so ShowModal returns without waiting; on a real Eto platform ShowModal
                // blocks until the user closes the dialog.
                HeadlessPlatform.RaiseShown(dialog);
                if (HeadlessPlatform.OpenWindows.Contains(dialog))
                    HeadlessPlatform.RaiseClose(dialog);
            }
            else if (name == "InsertTab" && (int)Get("SelectedIndex", typeof(int)) < 0)
                values["SelectedIndex"] = 0; // a tab control shows its first page once it has one
            else if (name == "SelectRow" || name == "UnselectAll")
            {
                // a grid keeps its selected rows: SelectRow adds one (replaces the selection without multiple selection)
                var rows = (IEnumerable<int>)Get("SelectedRows", typeof(IEnumerable<int>));
                values["SelectedRows"] = name == "UnselectAll" ? new List<int>()
                    : ((bool)Get("AllowMultipleSelection", typeof(bool)) ? rows : new int[0]).Union(new[] { (int)args[0] }).ToList();
            }
            else if (name == "Close" && widget is Window window)
                HeadlessPlatform.RaiseClose(window);
            else if (name == "ShowDialog" && type == typeof(MessageBox.IHandler))
            {
                HeadlessPlatform.Messages.Add(Get("Caption", typeof(string)) + ": " + Get("Text", typeof(string)));
                var buttons = (MessageBoxButtons)Get("Buttons", typeof(MessageBoxButtons));
                // The message box waits for no click: it returns MessageBoxAnswer, or Yes for
                // Yes/No buttons and Ok otherwise, where a platform returns the button the user
                // pressed.
                return HeadlessPlatform.MessageBoxAnswer
                    ?? (buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.Ok);
            }
            else if (name == "ShowDialog" && widget is CommonDialog common)
                return HeadlessPlatform.DialogAnswer?.Invoke(common) ?? DialogResult.Cancel;
            else if (name == "MeasureString" && args[args.Length - 1] is string text)
                return new SizeF(7f * text.Length, 14f); // a rough size: no font is rendered
            return Default(method.ReturnType, name);
        }

        object Get(string name, Type valueType)
        {
            // Width and Height are read from the stored Size alone. No layout runs here, so a
            // control keeps its default empty size until code sets one, unlike a platform, where
            // the measured layout gives the size.
            if (name == "Width" || name == "Height")
            {
                var size = (Size)Get("Size", typeof(Size));
                return name == "Width" ? size.Width : size.Height;
            }
            if (name == "SelectedItems" && values.TryGetValue("DataStore", out var store) && store is IEnumerable<object> rows)
                return ((IEnumerable<int>)Get("SelectedRows", typeof(IEnumerable<int>))).Select(i => rows.ElementAt(i)).ToList(); // a grid's selected rows
            if (values.TryGetValue(name, out var value))
                return value;
            value = Default(valueType, name);
            if (value != null && !valueType.IsValueType && !(value is string))
                values[name] = value; // collections and fonts made here are kept
            return value;
        }

        void Set(string name, object value, Type valueType, Widget widget)
        {
            if (name == "Width" || name == "Height")
            {
                var size = (Size)Get("Size", typeof(Size));
                value = name == "Width" ? new Size((int)value, size.Height) : new Size(size.Width, (int)value);
                name = "Size";
                valueType = typeof(Size);
            }
            var old = values.TryGetValue(name, out var o) ? o
                : valueType.IsValueType || valueType == typeof(string) ? Default(valueType, name) : null;
            values[name] = value;
            if (name == "DataStore")
                values.Remove("SelectedRows"); // new items: a grid's selection is cleared
            if (name == "DataStore" && value is INotifyCollectionChanged items)
                items.CollectionChanged += (s, e) => // a selection past the changed list's end is dropped
                {
                    if ((int)Get("SelectedIndex", typeof(int)) >= ((IEnumerable<object>)s).Count())
                        Set("SelectedIndex", -1, typeof(int), values.TryGetValue("Widget", out var w) ? w as Widget : null);
                };
            if (widget == null || Equals(old, value))
                return;
            var callback = ((ICallbackSource)widget).Callback;
            var changed = callback?.GetType().GetMethods().FirstOrDefault(m => m.Name == "On" + name + "Changed"
                && m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType == typeof(EventArgs));
            try
            {
                changed?.Invoke(callback, new object[] { widget, EventArgs.Empty });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        static object Default(Type valueType, string name)
        {
            if (valueType == typeof(void))
                return null;
            if (valueType == typeof(bool) && trueByDefault.Contains(name))
                return true;
            if (name == "SelectedIndex")
                return -1; // nothing selected
            if (valueType == typeof(Keys))
                return name == "CommonModifier" ? Keys.Control : name == "AlternateModifier" ? Keys.Alt : Keys.None;
            if (valueType == typeof(string))
                return "";
            if (valueType == typeof(Font))
                return new Font(SystemFont.Default);
            if (valueType == typeof(FontFamily))
                return new FontFamily(FontFamilies.SansFamilyName);
            if (valueType == typeof(Task))
                return Task.FromResult(0);
            if (valueType.IsValueType)
                return Activator.CreateInstance(valueType);
            if (valueType.IsArray)
                return Array.CreateInstance(valueType.GetElementType(), 0);
            if (valueType.IsGenericType && valueType.GetGenericArguments().Length == 1)
            {
                var list = typeof(List<>).MakeGenericType(valueType.GetGenericArguments());
                if (valueType.IsAssignableFrom(list))
                    return Activator.CreateInstance(list);
            }
            return null;
        }
    }
}
