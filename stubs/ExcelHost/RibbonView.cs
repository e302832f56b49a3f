// Stand-in for Excel: shows the ribbon XML from GetCustomUI (tabs, groups, buttons, split buttons,
// menus) and calls the callbacks it names on the ribbon object, as Excel does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration.CustomUI;

namespace ExcelHost
{
    public sealed class RibbonView : IRibbonUI
    {
        private readonly TabControl _tabs;
        private readonly object _ribbon;
        private readonly XElement _root;
        private readonly Action<string> _report;
        // 当前显示的可点击控件：id 与 tag 都可查到
        private readonly Dictionary<string, Action> _clickables = new Dictionary<string, Action>(StringComparer.Ordinal);

        public RibbonView(TabControl tabs, object ribbon, string xml, Action<string> report)
        {
            _tabs = tabs;
            _ribbon = ribbon;
            _report = report;
            _root = XDocument.Parse(xml).Root;
        }

        /// <summary>调 customUI 的 onLoad，再画出功能区</summary>
        public void Load()
        {
            var onLoad = Attr(_root, "onLoad");
            if (onLoad != null) Call(onLoad, this);
            Render();
        }

        /// <summary>宿主重读各回调（可在任意线程调用）</summary>
        public void Invalidate()
        {
            if (_tabs.IsDisposed) return;
            if (_tabs.InvokeRequired) _tabs.BeginInvoke(new Action(Render));
            else Render();
        }

        /// <summary>按 id 或 tag 点击当前可见的控件；找不到返回 false</summary>
        public bool Click(string idOrTag)
        {
            Action a;
            if (!_clickables.TryGetValue(idOrTag, out a)) return false;
            a();
            return true;
        }

        /// <summary>当前可见控件的 id/tag → 标签</summary>
        public List<string> VisibleLabels { get; } = new List<string>();

        public void Render()
        {
            var selected = _tabs.SelectedIndex;
            _clickables.Clear();
            VisibleLabels.Clear();
            _tabs.SuspendLayout();
            _tabs.TabPages.Clear();
            foreach (var tab in _root.Descendants().Where(e => e.Name.LocalName == "tab"))
            {
                if (!IsVisible(tab)) continue;
                // A tab that names a built-in tab through idMso and has neither label nor id still
                // gets a new page with a blank title here, whereas Excel adds its groups to that
                // built-in tab.
                var page = new TabPage(Label(tab));
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                foreach (var group in tab.Elements().Where(e => e.Name.LocalName == "group"))
                {
                    if (!IsVisible(group)) continue;
                    var box = new GroupBox { Text = Label(group) };
                    var items = new FlowLayoutPanel { Location = new System.Drawing.Point(3, 16), AutoSize = true, WrapContents = false };
                    AddItems(group, items);
                    box.Controls.Add(items);
                    var size = items.GetPreferredSize(System.Drawing.Size.Empty);
                    items.Size = size;
                    box.Size = new System.Drawing.Size(size.Width + 8, size.Height + 22);
                    flow.Controls.Add(box);
                }
                page.Controls.Add(flow);
                _tabs.TabPages.Add(page);
            }
            if (selected >= 0 && selected < _tabs.TabPages.Count) _tabs.SelectedIndex = selected;
            _tabs.ResumeLayout();
        }

        private void AddItems(XElement parent, Control target)
        {
            foreach (var el in parent.Elements())
            {
                if (!IsVisible(el)) continue;
                switch (el.Name.LocalName)
                {
                    case "box":
                    case "buttonGroup":
                        AddItems(el, target);
                        break;
                    case "splitButton":
                    {
                        var primary = el.Elements().FirstOrDefault(e => e.Name.LocalName != "menu");
                        var menu = el.Elements().FirstOrDefault(e => e.Name.LocalName == "menu");
                        var b = NewButton(primary ?? el);
                        var drop = new Button { Text = "▾", Width = 20, Height = b.Height };
                        var strip = new ContextMenuStrip();
                        if (menu != null) AddMenuItems(menu, strip.Items);
                        drop.Click += (s, e) => strip.Show(drop, 0, drop.Height);
                        target.Controls.Add(b);
                        target.Controls.Add(drop);
                        break;
                    }
                    case "menu":
                    // For a dynamicMenu this stub lists only its static child elements and never
                    // calls getContent, which Excel calls to get the menu's content.
                    case "dynamicMenu":
                    {
                        var b = new Button { Text = Label(el) + " ▾", AutoSize = true, Enabled = IsEnabled(el) };
                        var strip = new ContextMenuStrip();
                        AddMenuItems(el, strip.Items);
                        b.Click += (s, e) => strip.Show(b, 0, b.Height);
                        target.Controls.Add(b);
                        break;
                    }
                    case "separator":
                        break;
                    default:
                        if (Attr(el, "onAction") != null || el.Name.LocalName == "button")
                            target.Controls.Add(NewButton(el));
                        break;
                }
            }
        }

        private void AddMenuItems(XElement menu, ToolStripItemCollection items)
        {
            foreach (var el in menu.Elements())
            {
                if (!IsVisible(el)) continue;
                if (el.Name.LocalName == "menuSeparator") { items.Add(new ToolStripSeparator()); continue; }
                var item = new ToolStripMenuItem(Label(el)) { Enabled = IsEnabled(el) };
                if (el.Name.LocalName == "menu" || el.Name.LocalName == "splitButton")
                    AddMenuItems(el, item.DropDownItems);
                else
                    item.Click += (s, e) => Action(el)();
                Register(el);
                items.Add(item);
            }
        }

        private Button NewButton(XElement el)
        {
            var b = new Button { Text = Label(el), AutoSize = true, MinimumSize = new System.Drawing.Size(60, 48), Enabled = IsEnabled(el) };
            var tip = Attr(el, "screentip");
            if (tip != null) new ToolTip().SetToolTip(b, tip);
            var action = Action(el);
            b.Click += (s, e) => action();
            Register(el);
            return b;
        }

        private void Register(XElement el)
        {
            var action = Action(el);
            var id = Attr(el, "id");
            var tag = Attr(el, "tag");
            if (id != null) _clickables[id] = action;
            if (tag != null && !_clickables.ContainsKey(tag)) _clickables[tag] = action;
            VisibleLabels.Add((tag ?? id) + "=" + Label(el));
        }

        private Action Action(XElement el)
        {
            var name = Attr(el, "onAction");
            var control = new RibbonControl(Attr(el, "id"), Attr(el, "tag"));
            return () =>
            {
                if (name == null || !IsEnabled(el)) return;
                try { Call(name, control); }
                catch (Exception ex) { _report("回调 " + name + " 失败：" + ex.Message); }
            };
        }

        /// <summary>
        /// getLabel is matched only to a public method taking two arguments, the control and the
        /// current label, and the second is read back as a ref value; Excel also accepts a callback
        /// that takes just the control and returns the label, which here throws
        /// MissingMethodException, is reported and leaves the static label in place.
        /// </summary>
        private string Label(XElement el)
        {
            var label = Attr(el, "label") ?? Attr(el, "id") ?? "";
            var getLabel = Attr(el, "getLabel");
            if (getLabel != null)
            {
                var args = new object[] { new RibbonControl(Attr(el, "id"), Attr(el, "tag")), label };
                if (TryCall(getLabel, args)) label = args[1] as string ?? label;
            }
            return label;
        }

        /// <summary>
        /// getVisible is matched the same two-argument way as getLabel, so a callback that only
        /// returns the bool is reported as missing here.
        /// </summary>
        private bool IsVisible(XElement el)
        {
            var visible = !string.Equals(Attr(el, "visible"), "false", StringComparison.OrdinalIgnoreCase);
            var getVisible = Attr(el, "getVisible");
            if (getVisible != null)
            {
                var args = new object[] { new RibbonControl(Attr(el, "id"), Attr(el, "tag")), visible };
                if (TryCall(getVisible, args)) visible = (bool)args[1];
            }
            return visible;
        }

        /// <summary>
        /// Only the static enabled attribute is read; a getEnabled callback is never called here,
        /// unlike Excel, which asks it for the control's state.
        /// </summary>
        private static bool IsEnabled(XElement el)
        {
            return !string.Equals(Attr(el, "enabled"), "false", StringComparison.OrdinalIgnoreCase);
        }

        private bool TryCall(string name, object[] args)
        {
            try
            {
                Call(name, args);
                return true;
            }
            catch (Exception ex)
            {
                _report("回调 " + name + " 失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>按名称调用 ribbon 对象上的公共实例方法（ref 参数写回 args）</summary>
        private void Call(string name, params object[] args)
        {
            var m = _ribbon.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
            if (m == null) throw new MissingMethodException(_ribbon.GetType().Name, name);
            try { m.Invoke(_ribbon, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }

        private static string Attr(XElement el, string name)
        {
            var a = el.Attribute(name);
            return a != null ? a.Value : null;
        }

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag)
            {
                Id = id;
                Tag = tag;
            }

            public string Id { get; private set; }
            public string Tag { get; private set; }
        }
    }
}
