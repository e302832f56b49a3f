/*
 * Contract for a renderer that themes one control kind: CanHandle filters a control, and Apply
 * paints it with the given context.
 */
using System.Windows.Forms;

namespace NorveDex.Ui.Framework.Ui.Theme.Render
{
    /// <summary>
    /// 单类控件的主题渲染器，按 Kind 登记到 ThemeRendererRegistry。
    /// </summary>
    public interface IThemeRenderer
    {
        ControlKind Kind { get; }
        bool CanHandle(Control c);
        void Apply(Control c, ThemeRenderContext ctx);
    }
}
