/*
 * These tests check how GlobalTheme maps ThemeSettings colours onto standard WinForms controls,
 * with and without the force flag, and how ThemeRendererRegistry picks a renderer by control type.
 * Forms derived from HostedFormBase theme themselves from GlobalTheme.Current when shown and when
 * a control is added. Other tests call ApplyTo directly with a preset. The font test checks that
 * scaling starts from a stored base size, so repeated applies do not compound.
 */
using System.Drawing;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Theme;
using NorveDex.Ui.Framework;
using NorveDex.Ui.Framework.Ui.Theme;
using NorveDex.Ui.Framework.Ui.Theme.Render;
using Xunit;

namespace NorveDex.Ui.Tests
{
    public class ThemeTests
    {
        /// <summary>
        /// Exposes a grid, a button and a tree as fields so the assertions can read each control's
        /// colours after Show.
        /// </summary>
        private sealed class SampleForm : HostedFormBase
        {
            public readonly DataGridView Grid = new DataGridView();
            public readonly Button Button = new Button();
            public readonly TreeView Tree = new TreeView();

            public SampleForm()
            {
                Controls.Add(Grid);
                Controls.Add(Button);
                Controls.Add(Tree);
            }
        }

        [Fact]
        public void HostedFormShowsWithTheCurrentDarkTheme()
        {
            var dark = ThemeSettings.CreatePreset("dark");
            GlobalTheme.SetCurrent(dark);
            using (var f = new SampleForm())
            {
                f.Show();
                TestUi.Pump();
                // The expected mapping is: form and grid background take WindowBack, column
                // headers BrandPrimary, alternating rows RowAlternate, button text TextPrimary,
                // and the tree ControlBack with BorderLine for its lines.
                Assert.Equal(dark.WindowBack, f.BackColor.ToArgb());
                Assert.Equal(dark.WindowBack, f.Grid.BackgroundColor.ToArgb());
                Assert.Equal(dark.BrandPrimary, f.Grid.ColumnHeadersDefaultCellStyle.BackColor.ToArgb());
                Assert.Equal(dark.RowAlternate, f.Grid.AlternatingRowsDefaultCellStyle.BackColor.ToArgb());
                Assert.Equal(dark.TextPrimary, f.Button.ForeColor.ToArgb());
                Assert.Equal(dark.ControlBack, f.Tree.BackColor.ToArgb());
                Assert.Equal(dark.BorderLine, f.Tree.LineColor.ToArgb());
                f.Close();
            }
        }

        [Fact]
        public void ApplyToWithDefaultThemeRecoloursOnlyButtonsUnlessForced()
        {
            // After SetCurrent(null), Current is still a usable settings object, read here as s.
            GlobalTheme.SetCurrent(null);
            var s = GlobalTheme.Current;
            var root = new Panel();
            var btn = new Button();
            var label = new Label();
            root.Controls.Add(btn);
            root.Controls.Add(label);
            Color labelFore = label.ForeColor;

            // Without force, this theme recolours only the button; the label keeps the ForeColor
            // it had before.
            GlobalTheme.ApplyTo(root);
            Assert.Equal(s.ButtonBack, btn.BackColor.ToArgb());
            Assert.Equal(labelFore, label.ForeColor);

            // With force set to true, the label is recoloured as well and takes TextPrimary.
            GlobalTheme.ApplyTo(root, true);
            Assert.Equal(s.TextPrimary, label.ForeColor.ToArgb());
        }

        [Fact]
        public void ButtonsGetTheFlatThemedLookOnlyWhenForced()
        {
            var dark = ThemeSettings.CreatePreset("dark");
            var root = new Panel();
            var btn = new Button();
            root.Controls.Add(btn);

            // Without force, a button keeps FlatStyle.Standard even under the dark preset; forcing
            // switches it to Flat and sets ButtonBack.
            GlobalTheme.ApplyTo(root, dark);
            Assert.Equal(FlatStyle.Standard, btn.FlatStyle);

            GlobalTheme.ApplyTo(root, dark, true);
            Assert.Equal(FlatStyle.Flat, btn.FlatStyle);
            Assert.Equal(dark.ButtonBack, btn.BackColor.ToArgb());
        }

        [Fact]
        public void RegistryPicksTheRendererOfTheDerivedControl()
        {
            // Get resolves the most derived control type: CheckedListBox gets its own renderer
            // although it derives from ListBox, and LinkLabel maps to
            // DirectPaintScheduler.Instance.
            ThemeRendererRegistry.EnsureBuiltIn();
            Assert.Same(StandardRenderers.CheckedListBox, ThemeRendererRegistry.Get(new CheckedListBox()));
            Assert.Same(StandardRenderers.ListBoxRenderer, ThemeRendererRegistry.Get(new ListBox()));
            Assert.Same(StandardRenderers.StatusStrip, ThemeRendererRegistry.Get(new StatusStrip()));
            Assert.Same(StandardRenderers.TabPage, ThemeRendererRegistry.Get(new TabPage()));
            Assert.Same(DirectPaintScheduler.Instance, ThemeRendererRegistry.Get(new LinkLabel()));

            // A registration for ControlKind.Unknown is ignored, so TryGet still returns null
            // afterwards.
            ThemeRendererRegistry.Register(ControlKind.Unknown, StandardRenderers.Button);
            Assert.Null(ThemeRendererRegistry.TryGet(ControlKind.Unknown));
        }

        [Fact]
        public void ListControlsSwitchToOwnerDrawButKeepAnExistingDrawMode()
        {
            var root = new Panel();
            var list = new ListBox();
            var checkedList = new CheckedListBox();
            var combo = new ComboBox();
            // This combo already has an owner-draw mode, and theming must leave that mode alone.
            var ownCombo = new ComboBox { DrawMode = DrawMode.OwnerDrawVariable };
            root.Controls.AddRange(new Control[] { list, checkedList, combo, ownCombo });

            var green = ThemeSettings.CreatePreset("green-eye");
            GlobalTheme.ApplyTo(root, green);

            // A plain ListBox and a plain ComboBox are switched to OwnerDrawFixed, while the
            // CheckedListBox only takes ControlBack.
            Assert.Equal(DrawMode.OwnerDrawFixed, list.DrawMode);
            Assert.Equal(green.ControlBack, checkedList.BackColor.ToArgb());
            Assert.Equal(DrawMode.OwnerDrawFixed, combo.DrawMode);
            Assert.Equal(DrawMode.OwnerDrawVariable, ownCombo.DrawMode);
        }

        private sealed class SelfPaintedPanel : Panel
        {
            /// <summary>
            /// UserPaint together with an OnPaint that clears to white makes this panel paint
            /// itself, which theming must respect.
            /// </summary>
            public SelfPaintedPanel() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true); }
            protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(Color.White); }
        }

        [Fact]
        public void StockContainersTakeTheThemedBackgroundAndSelfPaintedOnesKeepTheirs()
        {
            var dark = ThemeSettings.CreatePreset("dark");
            var root = new Panel();
            var panel = new Panel();
            var group = new GroupBox();
            var split = new SplitContainer();
            var own = new SelfPaintedPanel { BackColor = Color.Transparent };
            root.Controls.AddRange(new Control[] { panel, group, split, own });

            GlobalTheme.ApplyTo(root, dark);

            // Stock Panel, GroupBox and SplitContainer take ControlBack; the self-painted panel
            // keeps its Transparent background.
            Assert.Equal(dark.ControlBack, panel.BackColor.ToArgb());
            Assert.Equal(dark.ControlBack, group.BackColor.ToArgb());
            Assert.Equal(dark.ControlBack, split.BackColor.ToArgb());
            Assert.Equal(Color.Transparent, own.BackColor);
        }

        [Fact]
        public void AControlAddedToAThemedFormIsThemedItself()
        {
            var dark = ThemeSettings.CreatePreset("dark");
            GlobalTheme.SetCurrent(dark);
            using (var f = new SampleForm())
            {
                var box = new TextBox();
                // The form is never shown, so the new TextBox is themed by the act of adding it,
                // not by a later pass at Show.
                f.Controls.Add(box);
                Assert.Equal(dark.ControlBack, box.BackColor.ToArgb());
            }
            // The global theme is reset so later tests do not start from the dark preset.
            GlobalTheme.SetCurrent(null);
        }

        [Fact]
        public void FontScaleDoesNotCompoundAndReturnsToTheBaseSize()
        {
            var root = new Panel();
            var label = new Label { Font = new Font(FontFamily.GenericSansSerif, 9f) };
            root.Controls.Add(label);
            var big = ThemeSettings.CreatePreset("dark");
            // With "xlarge", a 9-point label becomes 12 points.
            big.FontSizeLevel = "xlarge";

            GlobalTheme.ApplyTo(root, big);
            // Applying the same theme twice must still give 12 and not 16, so the scale is taken
            // from the stored base size, not from the current font size.
            GlobalTheme.ApplyTo(root, big);
            Assert.Equal(12f, label.Font.Size, 2);

            // A preset at its default level brings the label back to its base 9 points.
            GlobalTheme.ApplyTo(root, ThemeSettings.CreatePreset("dark"));
            Assert.Equal(9f, label.Font.Size, 2);
        }
    }
}
