/*
 * Registers Excel user-defined functions with Excel-DNA in two ways. RegisterAll turns metadata
 * and delegate pairs into function and argument attributes. RegisterFromAssembly scans an
 * assembly's public static methods for attributes whose type full name matches Excel-DNA's and
 * copies their public fields by reflection. Both build parallel lists, where index i means the
 * same function in every list, and then make one batch registration call. Each returns the number
 * registered, or 0 on null input or when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;
using NorveDex.Platform.Contracts;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 封装 ExcelIntegration.RegisterDelegates，供插件加载阶段注册 UDF
    /// </summary>
    internal static class UdfRegistrar
    {
        /// <summary>
        /// Collects every name accepted by RegisterAll across calls. Names are compared
        /// case-insensitively, so repeats are stored once.
        /// </summary>
        private static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Attributes are matched by this full name string rather than by typeof. That way an
        /// attribute whose type has this name is recognised even when it is not the same Type
        /// object as the one referenced here.
        /// </summary>
        private const string ExcelFunctionFullName = "ExcelDna.Integration.ExcelFunctionAttribute";
        private const string ExcelArgumentFullName = "ExcelDna.Integration.ExcelArgumentAttribute";

        public static int RegisterAll(IEnumerable<KeyValuePair<UdfMetadata, Delegate>> udfs)
        {
            if (udfs == null) return 0;
            var delegates = new List<Delegate>();
            var funcAttrs = new List<object>();
            var argAttrsLists = new List<List<object>>();
            var registeredNames = new List<string>();

            foreach (var kv in udfs)
            {
                var meta = kv.Key;
                var dele = kv.Value;
                // Entries with null metadata, a null delegate or a blank name are skipped without
                // logging and are not counted.
                if (meta == null || dele == null || string.IsNullOrWhiteSpace(meta.Name)) continue;

                // A positive ArgCount wins, otherwise the length of ArgNames is used. For example,
                // ArgCount 3 with names {"x","y"} gives x, y and arg3, while ArgCount 0 with the
                // same names gives 2 arguments.
                var argCount = meta.ArgCount > 0 ? meta.ArgCount : (meta.ArgNames != null ? meta.ArgNames.Length : 0);
                // An empty category falls back to a fixed default. SuppressOverwriteError stops
                // Excel-DNA reporting an error when the name is already registered.
                var funcAttr = new ExcelFunctionAttribute
                {
                    Name = meta.Name,
                    Description = string.IsNullOrEmpty(meta.Description) ? "" : meta.Description,
                    Category = string.IsNullOrEmpty(meta.Category) ? "公共函数库" : meta.Category,
                    IsVolatile = meta.IsVolatile,
                    SuppressOverwriteError = true
                };
                var argAttrs = new List<object>(argCount);
                for (var i = 0; i < argCount; i++)
                {
                    // Missing names become "arg" plus the 1-based position, and missing
                    // descriptions become empty.
                    var name = meta.ArgNames != null && i < meta.ArgNames.Length ? meta.ArgNames[i] : "arg" + (i + 1);
                    var desc = meta.ArgDescriptions != null && i < meta.ArgDescriptions.Length ? meta.ArgDescriptions[i] : "";
                    argAttrs.Add(new ExcelArgumentAttribute
                    {
                        Name = name,
                        Description = desc
                    });
                }

                // All four lists grow together. This keeps their indexes aligned, as the batch
                // call pairs them by position.
                delegates.Add(dele);
                funcAttrs.Add(funcAttr);
                argAttrsLists.Add(argAttrs);
                registeredNames.Add(meta.Name);
                // The name is recorded as the entry is collected, before the registration call
                // below runs.
                Registered.Add(meta.Name);
            }

            if (delegates.Count == 0)
            {
                Log.Information("[UdfRegistrar] 本次无可注册的 UDF");
                return 0;
            }

            // There is no catch here, so a failure in this call propagates to the caller after
            // names were already recorded.
            ExcelIntegration.RegisterDelegates(delegates, funcAttrs, argAttrsLists);
            Log.Information("[UdfRegistrar] 已注册 {Count} 个 UDF: {Names}", delegates.Count, string.Join(", ", registeredNames));
            return delegates.Count;
        }

        /// <summary>
        /// 静态方法清单注册：插件在程序集里直接声明 [ExcelFunction] 方法，
        /// 本方法抓取并 RegisterMethods。
        /// 
        /// 设计取舍：
        /// - 目标方法必须是公共静态且有返回值。
        /// - 声明 [ExcelFunction] 属性的元数据直接用反射读出，无需插件强依赖 ExcelDna.Integration。
        /// - 插件函数的布尔选项按声明值原样传递。
        /// </summary>
        public static int RegisterFromAssembly(Assembly assembly, string pluginId)
        {
            if (assembly == null) return 0;
            var methods = new List<MethodInfo>();
            var funcAttrs = new List<object>();
            var argAttrLists = new List<List<object>>();
            var registeredNames = new List<string>();
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that failed to load appear as nulls in Types. The rest are still scanned.
                types = ex.Types.Where(t => t != null).ToArray();
                Log.Warning(ex, "[UdfRegistrar] 程序集 {Name} 部分类型加载失败，已跳过", assembly.GetName().Name);
            }

            foreach (var type in types)
            {
                MethodInfo[] methodList;
                // A type whose methods cannot be enumerated is skipped.
                try { methodList = type.GetMethods(BindingFlags.Public | BindingFlags.Static); }
                catch { continue; }

                foreach (var m in methodList)
                {
                    // With inherit false, only attributes declared directly on the method are
                    // seen.
                    var funcAttrObj = FindAttribute(m.GetCustomAttributes(inherit: false), ExcelFunctionFullName);
                    if (funcAttrObj == null) continue;

                    var returnType = m.ReturnType;
                    // Void methods are skipped even when they carry the attribute.
                    if (returnType == typeof(void)) continue;

                    // Each field is read by name. An absent field or a value of another type
                    // becomes null or false, so a missing IsThreadSafe registers as false.
                    // SuppressOverwriteError is forced on whatever the plugin declared.
                    var funcAttr = new ExcelFunctionAttribute
                    {
                        Name = GetField<string>(funcAttrObj, "Name"),
                        Description = GetField<string>(funcAttrObj, "Description"),
                        Category = GetField<string>(funcAttrObj, "Category"),
                        HelpTopic = GetField<string>(funcAttrObj, "HelpTopic"),
                        IsVolatile = GetField<bool>(funcAttrObj, "IsVolatile"),
                        IsHidden = GetField<bool>(funcAttrObj, "IsHidden"),
                        IsMacroType = GetField<bool>(funcAttrObj, "IsMacroType"),
                        IsThreadSafe = GetField<bool>(funcAttrObj, "IsThreadSafe"),
                        IsExceptionSafe = GetField<bool>(funcAttrObj, "IsExceptionSafe"),
                        SuppressOverwriteError = true
                    };

                    var parameters = m.GetParameters();
                    var argAttrs = new List<object>(parameters.Length);
                    foreach (var p in parameters)
                    {
                        // The result is null for a parameter without the attribute. GetField then
                        // returns defaults, and the name falls back below.
                        var argAttrObj = FindAttribute(p.GetCustomAttributes(inherit: false), ExcelArgumentFullName);
                        var argAttr = new ExcelArgumentAttribute
                        {
                            Name = GetField<string>(argAttrObj, "Name"),
                            Description = GetField<string>(argAttrObj, "Description"),
                            AllowReference = GetField<bool>(argAttrObj, "AllowReference")
                        };
                        // Naming order is the attribute's Name, then the parameter's own name,
                        // then "arg".
                        if (string.IsNullOrEmpty(argAttr.Name)) argAttr.Name = string.IsNullOrEmpty(p.Name) ? "arg" : p.Name;
                        argAttrs.Add(argAttr);
                    }

                    methods.Add(m);
                    funcAttrs.Add(funcAttr);
                    argAttrLists.Add(argAttrs);
                    // The log shows the method name when the attribute gives no name.
                    registeredNames.Add(string.IsNullOrEmpty(funcAttr.Name) ? m.Name : funcAttr.Name);
                }
            }

            if (methods.Count == 0)
            {
                Log.Information("[UdfRegistrar] 程序集 {Name} 未找到带 [ExcelFunction] 的公共静态方法（类型数={Types}）",
                    assembly.GetName().Name, types.Length);
                return 0;
            }

            ExcelIntegration.RegisterMethods(methods, funcAttrs, argAttrLists);
            Log.Information("[UdfRegistrar] 插件 {PluginId} 已注册 {Count} 个 UDF（静态反射）: {Names}",
                pluginId, methods.Count, string.Join(", ", registeredNames));
            return methods.Count;
        }

        /// <summary>
        /// Returns the first attribute whose runtime type full name equals the given name exactly
        /// and case-sensitively. A subclass with a different name does not match.
        /// </summary>
        private static object FindAttribute(object[] attributes, string typeFullName)
        {
            if (attributes == null) return null;
            foreach (var a in attributes)
            {
                if (a == null) continue;
                if (string.Equals(a.GetType().FullName, typeFullName, StringComparison.Ordinal)) return a;
            }
            return null;
        }

        /// <summary>
        /// Only fields are read, not properties. A null object, a missing field or any reflection
        /// error yields default(T).
        /// </summary>
        private static T GetField<T>(object obj, string fieldName)
        {
            if (obj == null) return default(T);
            try
            {
                var fi = obj.GetType().GetField(fieldName);
                if (fi == null) return default(T);
                var v = fi.GetValue(obj);
                // There is no conversion, so a boxed int read as bool gives false.
                return v is T ? (T)v : default(T);
            }
            catch { return default(T); }
        }
    }
}
