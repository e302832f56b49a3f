/*
 * Lists the named startup stages, from preparation through to completion.
 */
namespace NorveDex.Platform
{
    /// <summary>
    /// 引导阶段枚举。仅作为日志/诊断用的标签，方便排查"卡在哪一步"。
    /// </summary>
    public enum BootstrapperStage
    {
        Prepare,
        Initialize,
        Load,
        Ready,
        Complete
    }
}
