// Stand-in for ExcelDna.Integration (not served by NuGet): the side Excel would play. The Excel
// stand-in program (stubs/ExcelHost) hands in its application object, UI thread and pane area,
// and calls the registered functions by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ExcelDna.Integration.StandIn
{
    public static class HostBridge
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, RegisteredFunction> _functions =
            new Dictionary<string, RegisteredFunction>(StringComparer.OrdinalIgnoreCase);

        /// <summary>ExcelDnaUtil.Application 返回的对象</summary>
        public static object Application { get; set; }

        public static double ExcelVersion { get; set; }

        public static string XllPath { get; set; }

        /// <summary>宿主 UI 线程上下文（QueueAsMacro 投递目标）</summary>
        public static SynchronizationContext UiContext { get; set; }

        /// <summary>任务窗格停靠的宿主区域；为空时 CreateCustomTaskPane 返回 null</summary>
        public static Control TaskPaneContainer { get; set; }

        /// <summary>已注册函数，按注册顺序</summary>
        public static List<RegisteredFunction> Functions
        {
            get { lock (_lock) return _functions.Values.OrderBy(f => f.Order).ToList(); }
        }

        public static RegisteredFunction FindFunction(string name)
        {
            lock (_lock)
            {
                RegisteredFunction f;
                return name != null && _functions.TryGetValue(name, out f) ? f : null;
            }
        }

        internal static void Register(MethodInfo method, Delegate target, ExcelFunctionAttribute attr, List<object> argAttrs)
        {
            var name = attr != null && !string.IsNullOrEmpty(attr.Name) ? attr.Name : method.Name;
            var parameters = target != null ? target.GetType().GetMethod("Invoke").GetParameters() : method.GetParameters();
            var f = new RegisteredFunction
            {
                Name = name,
                Category = attr != null ? attr.Category : null,
                Description = attr != null ? attr.Description : null,
                ArgumentNames = parameters.Select((p, i) =>
                {
                    var a = argAttrs != null && i < argAttrs.Count ? argAttrs[i] as ExcelArgumentAttribute : null;
                    return a != null && !string.IsNullOrEmpty(a.Name) ? a.Name : p.Name;
                }).ToArray(),
                ParameterTypes = parameters.Select(p => p.ParameterType).ToArray(),
                Method = method,
                Target = target
            };
            lock (_lock)
            {
                // 同名再次注册覆盖旧的（SuppressOverwriteError）
                f.Order = _functions.Count == 0 ? 0 : _functions.Values.Max(x => x.Order) + 1;
                _functions[name] = f;
            }
        }
    }

    public sealed class RegisteredFunction
    {
        public string Name { get; internal set; }
        public string Category { get; internal set; }
        public string Description { get; internal set; }
        public string[] ArgumentNames { get; internal set; }
        public Type[] ParameterTypes { get; internal set; }
        public MethodInfo Method { get; internal set; }
        public Delegate Target { get; internal set; }
        internal int Order;

        /// <summary>
        /// 按参数类型转换后调用；缺省参数取空串/默认值，转换失败或函数抛异常得 #VALUE!。
        /// </summary>
        public object Invoke(object[] args)
        {
            var values = new object[ParameterTypes.Length];
            for (int i = 0; i < values.Length; i++)
            {
                var t = ParameterTypes[i];
                var a = args != null && i < args.Length ? args[i] : null;
                try
                {
                    if (a == null)
                        values[i] = t == typeof(string) ? "" : (t.IsValueType ? Activator.CreateInstance(t) : null);
                    else if (t == typeof(object) || t.IsInstanceOfType(a))
                        values[i] = a;
                    else
                        values[i] = Convert.ChangeType(a, t, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return ExcelError.ExcelErrorValue;
                }
            }
            try
            {
                return Target != null ? Target.DynamicInvoke(values) : Method.Invoke(null, values);
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }
    }
}
