// Stand-in for ExcelDna.Integration (not served by NuGet). Excel's side is done plainly
// for the Excel stand-in program (stubs/ExcelHost), which sets the values in HostBridge.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExcelDna.Integration.StandIn;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public delegate void ExcelAction();

    public delegate object ExcelFunc();

    public enum ExcelError
    {
        ExcelErrorValue = 15,
        ExcelErrorNA = 42
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name;
        public string Description;
        public string Category;
        public string HelpTopic;
        public bool IsVolatile;
        public bool IsHidden;
        public bool IsMacroType;
        public bool IsThreadSafe;
        public bool IsExceptionSafe;
        public bool SuppressOverwriteError;
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name;
        public string Description;
        public bool AllowReference;
    }

    public static class ExcelDnaUtil
    {
        /// <summary>宿主交给的 Application 对象</summary>
        public static object Application
        {
            get { return HostBridge.Application; }
        }

        /// <summary>只读，同 ExcelDna</summary>
        public static double ExcelVersion
        {
            get { return HostBridge.ExcelVersion; }
        }

        public static string XllPath
        {
            get { return HostBridge.XllPath; }
        }

        /// <summary>宿主没有函数向导，始终 false</summary>
        public static bool IsInFunctionWizard()
        {
            return false;
        }
    }

    public static class ExcelAsyncUtil
    {
        /// <summary>投递到宿主 UI 线程；宿主未设置上下文时就地执行</summary>
        public static void QueueAsMacro(ExcelAction action)
        {
            // Excel-DNA always queues the action to run later on Excel's main thread. Here, a
            // missing context runs it synchronously inside this call.
            var ctx = HostBridge.UiContext;
            if (ctx == null) action();
            else ctx.Post(_ => action(), null);
        }

        /// <summary>直接运行函数并返回结果</summary>
        public static object Run(string callerFunctionName, object callerParameters, ExcelFunc function)
        {
            // The caller name and parameters are ignored and the function runs synchronously.
            // Excel-DNA runs it in the background, keys the call by those two arguments and
            // returns #N/A until the result is ready.
            return function();
        }
    }

    public static class ExcelIntegration
    {
        public static void RegisterDelegates(List<Delegate> delegates, List<object> methodAttributes, List<List<object>> argumentAttributes)
        {
            for (int i = 0; i < delegates.Count; i++)
            {
                var d = delegates[i];
                HostBridge.Register(d.Method, d, methodAttributes[i] as ExcelFunctionAttribute, argumentAttributes[i]);
            }
        }

        public static void RegisterMethods(List<MethodInfo> methods, List<object> methodAttributes, List<List<object>> argumentAttributes)
        {
            for (int i = 0; i < methods.Count; i++)
                HostBridge.Register(methods[i], null, methodAttributes[i] as ExcelFunctionAttribute, argumentAttributes[i]);
        }
    }

    /// <summary>COM 加载项基类：各回调默认什么都不做</summary>
    public class ExcelComAddIn
    {
        public virtual void OnConnection(object Application, Extensibility.ext_ConnectMode ConnectMode, object AddInInst, ref Array custom) { }
        public virtual void OnDisconnection(Extensibility.ext_DisconnectMode RemoveMode, ref Array custom) { }
        public virtual void OnAddInsUpdate(ref Array custom) { }
        public virtual void OnStartupComplete(ref Array custom) { }
        public virtual void OnBeginShutdown(ref Array custom) { }
    }
}

namespace ExcelDna.Integration.Extensibility
{
    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1
    }

    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown = 0
    }
}
