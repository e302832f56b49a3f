// Stand-in for ExcelDna.Integration (not served by NuGet): ribbon and custom task panes. The
// Excel stand-in program implements IRibbonUI/IRibbonControl and gives the pane area in HostBridge.
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration.StandIn;

namespace ExcelDna.Integration.CustomUI
{
    public class ExcelRibbon
    {
        /// <summary>
        /// Always null here. Excel-DNA's base implementation instead returns the ribbon markup
        /// found in the add-in's .dna file.
        /// </summary>
        public virtual string GetCustomUI(string RibbonID)
        {
            return null;
        }

        public virtual object LoadImage(string imageId)
        {
            return null;
        }
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    public interface IRibbonUI
    {
        /// <summary>让宿主重新读取各回调</summary>
        void Invalidate();
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionRight = 2
    }

    public enum MsoCTPDockPositionRestrict
    {
        msoCTPDockPositionRestrictNoHorizontal = 2
    }

    public delegate void CustomTaskPaneEvents_VisibleStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);

    public interface CustomTaskPane
    {
        bool Visible { get; set; }
        object ContentControl { get; }
        int Width { get; set; }
        MsoCTPDockPosition DockPosition { get; set; }
        MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }
        event CustomTaskPaneEvents_VisibleStateChangeEventHandler VisibleStateChange;
        void Delete();
    }

    public static class CustomTaskPaneFactory
    {
        /// <summary>
        /// 新建控件实例，放进宿主区域里的停靠面板（标题栏 + 控件）；宿主未给区域时返回 null。
        /// </summary>
        public static CustomTaskPane CreateCustomTaskPane(Type userControlType, string title)
        {
            var container = HostBridge.TaskPaneContainer;
            if (container == null) return null;
            var control = (Control)Activator.CreateInstance(userControlType);
            return new DockedTaskPane(container, control, title);
        }
    }

    internal sealed class DockedTaskPane : CustomTaskPane
    {
        private readonly Control _container;
        private readonly Panel _panel;
        private readonly Control _control;

        public DockedTaskPane(Control container, Control control, string title)
        {
            _container = container;
            _control = control;
            _panel = new Panel { Dock = DockStyle.Right, Width = 300, Visible = false };
            var caption = new Panel { Dock = DockStyle.Top, Height = 24 };
            var close = new Button { Text = "×", Dock = DockStyle.Right, Width = 28, FlatStyle = FlatStyle.Flat };
            close.Click += (s, e) => Visible = false;
            caption.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            caption.Controls.Add(close);
            control.Dock = DockStyle.Fill;
            _panel.Controls.Add(control);
            _panel.Controls.Add(caption);
            container.Controls.Add(_panel);
        }

        public bool Visible
        {
            get { return _panel.Visible; }
            set
            {
                if (_panel.Visible == value) return;
                _panel.Visible = value;
                var h = VisibleStateChange;
                if (h != null) h(this);
            }
        }

        public object ContentControl
        {
            get { return _control; }
        }

        public int Width
        {
            get { return _panel.Width; }
            set { _panel.Width = value; }
        }

        /// <summary>
        /// Stored but never applied: the panel always docks right. Setting these on an Office task
        /// pane moves the pane or limits where it can dock.
        /// </summary>
        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;

        public MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }

        public event CustomTaskPaneEvents_VisibleStateChangeEventHandler VisibleStateChange;

        public void Delete()
        {
            _container.Controls.Remove(_panel);
            _panel.Dispose();
        }
    }
}
