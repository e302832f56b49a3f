// Part of the marketplace server stand-in (see MarketServer.cs): reads its data files, tab-separated,
// '#' lines are comments. Files are read on every request, so edits take effect at once.
//   users.tsv        用户名 \t 密码 \t [wechat = 扫码登录确认为此用户]
//   plugins.tsv      pluginId \t 名称 \t 版本 \t 作者 \t requiredLevel \t standard价 \t premium价 \t lifetime价 \t 试用(yes/no) \t 描述
//   permissions.tsv  用户名 \t pluginId \t level \t 开始日期 \t 结束日期(空=永久) \t capabilityFlags(逗号分隔)
//   function-data\<名称>.tsv   原样下发
//   plugins\<pluginId>\        插件文件夹（下载包与按钮 DLL 微包的来源）
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NorveDex.Stubs.MarketServer
{
    public sealed class MarketData
    {
        private readonly string _dir;

        public MarketData(string dataDir, string pluginsDir = null)
        {
            _dir = Path.GetFullPath(dataDir);
            PluginsDir = Path.GetFullPath(pluginsDir ?? Path.Combine(_dir, "plugins"));
        }

        public string PluginsDir { get; private set; }

        public sealed class User
        {
            public string Name, Password;
            public bool Wechat;
        }

        public sealed class Plugin
        {
            public string Id, Name, Version, Author, RequiredLevel, Description;
            public decimal Standard, Premium, Lifetime;
            public bool TrialAvailable;
        }

        public sealed class Permission
        {
            public string User, PluginId, Level, StartDate, EndDate;
            public string[] Flags;
        }

        public List<User> Users()
        {
            return Rows("users.tsv", 2).Select(r => new User
            {
                Name = r[0], Password = r[1], Wechat = Col(r, 2) == "wechat"
            }).ToList();
        }

        public List<Plugin> Plugins()
        {
            return Rows("plugins.tsv", 5).Select(r => new Plugin
            {
                Id = r[0], Name = r[1], Version = r[2], Author = r[3], RequiredLevel = r[4],
                Standard = Price(Col(r, 5)), Premium = Price(Col(r, 6)), Lifetime = Price(Col(r, 7)),
                TrialAvailable = Col(r, 8) != "no", Description = Col(r, 9)
            }).ToList();
        }

        public List<Permission> Permissions()
        {
            return Rows("permissions.tsv", 3).Select(r => new Permission
            {
                User = r[0], PluginId = r[1], Level = r[2], StartDate = Col(r, 3), EndDate = Col(r, 4),
                Flags = Col(r, 5).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray()
            }).ToList();
        }

        public string FunctionDataFile(string name)
        {
            return Path.Combine(_dir, "function-data", name + ".tsv");
        }

        private IEnumerable<string[]> Rows(string file, int minCols)
        {
            string path = Path.Combine(_dir, file);
            if (!File.Exists(path)) yield break;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] r = line.Split('\t').Select(s => s.Trim()).ToArray();
                if (r.Length >= minCols) yield return r;
            }
        }

        private static string Col(string[] r, int i)
        {
            return i < r.Length ? r[i] : string.Empty;
        }

        private static decimal Price(string s)
        {
            decimal d;
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }
    }
}
