/*
 * Runs a caller-supplied sequence of named, staged actions in order and isolates each one. A step
 * that throws is reported to an optional callback, and the run moves on to the next step. Both
 * overloads without a callback forward to the three-argument Run with null, so failures there are
 * dropped silently.
 */
using System;
using System.Collections.Generic;

namespace NorveDex.Platform
{
    /// <summary>
    /// 单个启动步骤：名称 + 阶段标签 + 真正要做的事。
    /// </summary>
    public sealed class BootstrapperStep
    {
        public string Name { get; }
        public BootstrapperStage Stage { get; }
        public Action Action { get; }

        public BootstrapperStep(string name, BootstrapperStage stage, Action action)
        {
            // Only the action is checked; a null name is accepted and stored as is.
            if (action == null) throw new ArgumentNullException(nameof(action));
            Name = name;
            Stage = stage;
            Action = action;
        }
    }

    /// <summary>
    /// 启动编排器。
    ///
    /// 编排器本身与具体业务无关（只接受步骤列表）。
    /// Run 按顺序逐步执行，单步失败会走 onStepFailure 回调（默认吞掉），
    /// 绝不向上抛出。
    /// </summary>
    public static class Bootstrapper
    {
        /// <summary>
        /// 按顺序执行步骤。单步异常被吞掉，不影响后续步骤。
        /// </summary>
        public static void Run(params BootstrapperStep[] steps)
        {
            Run(steps, null);
        }

        public static void Run(IEnumerable<BootstrapperStep> steps)
        {
            Run(steps, null);
        }

        /// <summary>
        /// 按顺序执行步骤。单步异常通过 onStepFailure 通报，不中断流程。
        /// </summary>
        public static void Run(IEnumerable<BootstrapperStep> steps, Action<BootstrapperStep, Exception> onStepFailure)
        {
            // A null sequence is a no-op.
            if (steps == null) return;

            foreach (var step in steps)
            {
                // Null entries in the sequence are skipped rather than failing the run.
                if (step == null || step.Action == null) continue;

                try
                {
                    step.Action();
                }
                catch (Exception ex)
                {
                    if (onStepFailure != null)
                    {
                        try { onStepFailure(step, ex); } catch { /* 失败回调自身也不能抛出 */ }
                    }
                }
            }
        }
    }
}
