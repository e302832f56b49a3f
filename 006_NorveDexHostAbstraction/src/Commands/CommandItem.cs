/*
 * A mutable record for one command entry, with optional nested child entries and an optional
 * ribbon-override record. It implements ICommandItem, and the interface's read-only Children view
 * is the same array as the settable Children property.
 */
using System.Collections.Generic;
using System.ComponentModel;
using NorveDex.Platform.Contracts.Commands;

namespace NorveDex.HostAbstraction.Commands
{
    /// <summary>命令条目（CommandRegistry.json 中的一项）。</summary>
    public sealed class CommandItem : ICommandItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Icon { get; set; }
        public string Type { get; set; }
        public string VbaSource { get; set; }
        public string Status { get; set; }
        public string Notes { get; set; }
        public bool Ribbon { get; set; }
        public bool AiExposed { get; set; }
        public string AiDescription { get; set; }
        public string AiParams { get; set; }
        public string[] VbaModules { get; set; }
        public string[] Depends { get; set; }
        /// <summary>
        /// Children holds further CommandItem instances of the same shape, so an entry can form a
        /// tree of any depth, and it may be null.
        /// </summary>
        public CommandItem[] Children { get; set; }
        public bool Enabled { get; set; }
        public string Assembly { get; set; }
        public string AssemblyExcel { get; set; }
        public string AssemblyWps { get; set; }
        public string Capability { get; set; }
        public CommandRibbonOverride RibbonOverride { get; set; }

        /// <summary>
        /// OriginalId stays a normal public property, but it is hidden from property grids and from
        /// IntelliSense listings.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string OriginalId { get; set; }

        /// <summary>
        /// Arrays implement IReadOnlyList, so the getter hands back the Children array itself with
        /// no copy: a null array stays null, and later edits to the array show through the
        /// interface.
        /// </summary>
        IReadOnlyList<ICommandItem> ICommandItem.Children
        {
            get { return Children; }
        }
    }

    /// <summary>命令在功能区上的覆盖设置（分组、标题、大小、菜单等）。</summary>
    public sealed class CommandRibbonOverride
    {
        public string Group { get; set; }
        public string Label { get; set; }
        public string Size { get; set; }
        public bool Split { get; set; }
        /// <summary>
        /// Order, Visible and Enabled are nullable so that an absent value is kept apart from 0 or
        /// false.
        /// </summary>
        public int? Order { get; set; }
        public string[] Menu { get; set; }
        public string Icon { get; set; }
        public string Tooltip { get; set; }
        public bool? Visible { get; set; }
        public bool? Enabled { get; set; }
    }
}
