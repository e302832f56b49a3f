/*
 * A sample plugin that registers one two-argument UDF, a ribbon group with a "hello" button, and
 * the built-in management buttons, then handles command ids. RegisterRibbon stores the host so
 * that ExecuteCommand can open management windows later; until it has run, those commands return
 * null through the null-conditional calls.
 */
using System;
using System.IO;
using NorveDex.HostAbstraction.Management;
using NorveDex.Platform.Contracts;

namespace NorveDex.Samples
{
    /// <summary>
    /// 示例插件（测试数据）：一个 UDF、一个示例分组 + 内置「管理」分组、命令 hello 与两个管理命令。
    /// </summary>
    public class SamplePlugin : PluginBase
    {
        private IHostProxy _host;

        public override string PluginId => "sample";
        public override string Name => "示例插件";
        public override string Version => "1.0.0";

        public override void RegisterFunctions(IHostProxy host)
        {
            // Parameter names and descriptions line up by position, and the delegate routes calls
            // to the static Add.
            host.RegisterUdf(UdfMetadata.Create("SAMPLE.ADD", "两数相加", "示例", new[] { "a", "b" }, new[] { "加数", "加数" }),
                new Func<double, double, double>(Add));
        }

        public static double Add(double a, double b) => a + b;

        public override void RegisterRibbon(IHostProxy host)
        {
            _host = host;
            // The third argument, "hello", is the command id that ExecuteCommand matches when
            // OnPluginCommand fires.
            var hello = new RibbonButton("Sample_Hello", "问候", "hello", "function") { OnAction = "OnPluginCommand", Size = "large" };
            var group = new PluginRibbonRegistry.PluginRibbonGroup
            {
                PluginId = PluginId,
                GroupLabel = "示例",
                TabLabel = Name,
                Buttons = new[] { hello }
            };
            ManagementButtons.Register(host, PluginId, Name, new[] { group });
        }

        public override string ExecuteCommand(string commandId)
        {
            switch (commandId)
            {
                case "hello":
                    return "你好（" + CurrentLevel + "）";
                case ManagementButtons.LoadControlCommandId:
                    return _host?.OpenDllLoadControl(PluginId);
                case ManagementButtons.RibbonEditCommandId:
                    // The ribbon editor is given the commands.json in the plugin's config
                    // directory.
                    return _host?.OpenRibbonEdit(PluginId, Path.Combine(Context.ConfigDir, "commands.json"));
                default:
                    // Unknown ids return a message rather than throwing.
                    return "未知命令：" + commandId;
            }
        }
    }
}
