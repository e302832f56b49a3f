namespace NorveDex.Platform.Infrastructure
{
    /// <summary>
    /// 命令图标名 → Ribbon image 名（由宿主 LoadImage 按资源名加载）。
    /// </summary>
    public sealed class IconCatalog
    {
        /// <summary>
        /// An empty name gives the fallback; any other name is used as is.
        /// </summary>
        public string Resolve(string icon, string fallback)
        {
            return string.IsNullOrWhiteSpace(icon) ? fallback : icon.Trim();
        }
    }
}
