/*
 * Names the control categories the theme system tells apart; each value is a key for a renderer.
 */
namespace NorveDex.Ui.Framework.Ui.Theme.Render
{
    /// <summary>
    /// 控件种类：ControlKindFactory.KindOf 的结果，也是渲染器注册表的键。
    /// Unknown 为兜底值，不可注册。
    /// </summary>
    public enum ControlKind
    {
        /// <summary>
        /// The explicit zero makes default(ControlKind) equal Unknown. The other members number on
        /// from one in declaration order, so inserting a member shifts the values of those after
        /// it.
        /// </summary>
        Unknown = 0,
        Form,
        CheckedListBox,
        ComboBox,
        ListBox,
        DataGridView,
        PropertyGrid,
        ListView,
        ContextMenuStrip,
        MenuStrip,
        StatusStrip,
        ToolStrip,
        MonthCalendar,
        ProgressBar,
        TabPage,
        TabControl,
        DomainUpDown,
        NumericUpDown,
        DateTimePicker,
        CheckBox,
        RadioButton,
        Button,
        RichTextBox,
        MaskedTextBox,
        TextBox,
        LinkLabel,
        Label,
        PictureBox,
        GroupBox,
        SplitterPanel,
        SplitContainer,
        Panel,
        TreeView
    }
}
