namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// UDF 元数据（名称、描述、分类、参数名）
    /// </summary>
    [System.Serializable]
    public class UdfMetadata
    {
        /// <summary>
        /// 函数名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 功能描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 分类名称
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// 参数名称数组
        /// </summary>
        public string[] ArgNames { get; set; }

        /// <summary>
        /// 参数描述数组（与 ArgNames 同序，Excel4 注册时可用于工具提示）
        /// </summary>
        public string[] ArgDescriptions { get; set; }

        /// <summary>
        /// 参数总数（含可选参数）
        /// </summary>
        public int ArgCount { get; set; }

        /// <summary>
        /// 是否为易失性（Excel4 RegisterAsVolatile 的 isVolatile 参数）
        /// true 表示该函数每次重新计算就被调用（类似 NOW()/RAND()）
        /// </summary>
        public bool IsVolatile { get; set; }

        /// <summary>
        /// ArgCount is derived from argNames, and null argNames gives 0. Use this factory to keep
        /// the two in step.
        /// </summary>
        public static UdfMetadata Create(
                string name,
        string description,
        string category,
        string[] argNames,
        string[] argDescriptions,
        bool isVolatile = false)
        {
            // The caller's arrays are stored as given, not copied. ArgDescriptions is not checked
            // against the length of ArgNames.
            return new UdfMetadata
            {
                Name = name,
                Description = description,
                Category = category,
                ArgNames = argNames,
                ArgDescriptions = argDescriptions,
                ArgCount = argNames?.Length ?? 0,
                IsVolatile = isVolatile
            };
        }
    }
}
