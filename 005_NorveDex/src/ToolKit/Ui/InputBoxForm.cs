/*
 * A modal single-line text prompt built on the hosted base form. Ask shows it topmost and returns
 * the text on OK, or null on any other result.
 */
using System.Windows.Forms;
using NorveDex.Ui.Framework;

namespace NorveDex.ToolKit.Ui
{
    /// <summary>通用输入框。</summary>
    public partial class InputBoxForm : HostedFormBase
    {
        /// <summary>
        /// 弹出模态输入框；点击「确定」时返回输入的文本，否则返回 null。
        /// </summary>
        /// <param name="owner">所有者窗口。</param>
        /// <param name="title">窗口标题。</param>
        /// <param name="prompt">提示文字。</param>
        /// <param name="defaultValue">默认值。</param>
        /// <returns>输入的文本；取消时为 null。</returns>
        public static string Ask(IWin32Window owner, string title, string prompt, string defaultValue)
        {
            // The text is read before the using block disposes the form. Closing with the window's
            // close button gives Cancel and so returns null.
            using (var f = new InputBoxForm(title, prompt, defaultValue))
            {
                f.TopMost = true;
                return f.ShowDialog(owner) == DialogResult.OK ? f._text.Text : null;
            }
        }
        /// <summary>内部构造：设置标题、提示文字与默认值。</summary>
        private InputBoxForm(string title, string prompt, string defaultValue)
        {
            InitializeComponent();
            ApplyThemeNow();
            Text = title;
            _prompt.Text = prompt;
            // A null default becomes an empty box. SelectAll makes typing replace the default
            // instead of appending to it.
            _text.Text = defaultValue ?? "";
            _text.SelectAll();
        }
    }
}
