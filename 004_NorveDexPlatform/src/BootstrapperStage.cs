namespace NorveDex.Platform
{
    /// <summary>
    /// 引导阶段枚举。
    /// </summary>
    public enum BootstrapperStage
    {
        /// <summary>
        /// Underlying values run from Detect = 0 to Theme = 5, in declaration order.
        /// </summary>
        Detect,
        Verify,
        Scan,
        Load,
        Ribbon,
        Theme
    }
}
