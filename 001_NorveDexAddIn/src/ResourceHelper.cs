/*
 * Loads embedded manifest resources of the executing assembly as text, an icon or a bitmap,
 * matching by the end of the resource name. Each method scans the names in manifest order and uses
 * the first suffix match. A miss is logged and returns an empty string for text and null for
 * images.
 */
using Serilog;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 嵌入资源读取辅助类
    /// </summary>
    internal static class ResourceHelper
    {
        /// <summary>读取嵌入资源的字符串内容（CustomUI14.xml 等文本文件）</summary>
        /// <param name="resourceName">资源名称，如 "NorveDex.AddIn.CustomUI14.xml"</param>
        internal static string GetResourceText(string resourceName)
        {
            Log.Information("GetResourceText: {ResourceName}", resourceName);

            // Suffix match over the manifest names, first hit wins. "CustomUI14.xml" finds
            // "NorveDex.AddIn.CustomUI14.xml".
            var assembly = Assembly.GetExecutingAssembly();

            // 按名称后缀匹配
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // EndsWith is a case-sensitive suffix test, so "CustomUI14.xml" finds
                // "NorveDex.AddIn.CustomUI14.xml", and a short name such as "a.png" also matches
                // "NorveDex.AddIn.data.png".
                if (name.EndsWith(resourceName))
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    using (var reader = new StreamReader(stream))
                    {
                        // The whole stream is read, and both the reader and the stream are
                        // disposed before the text is returned.
                        string result = reader.ReadToEnd();
                        Log.Information("GetResourceText 成功, 长度={Length}", result.Length);
                        return result;
                    }
                }
            }

            Log.Warning("GetResourceText → 未找到资源: {ResourceName}", resourceName);
            return string.Empty;
        }

        /// <summary>读取嵌入的 ICO 资源</summary>
        internal static Icon GetResourceIcon(string resourceName)
        {
            Log.Information("GetResourceIcon: {ResourceName}", resourceName);

            var assembly = Assembly.GetExecutingAssembly();

            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name.EndsWith(resourceName))
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    {
                        return new Icon(stream);
                    }
                }
            }

            Log.Warning("GetResourceIcon → 未找到资源: {ResourceName}", resourceName);
            return null;
        }

        /// <summary>读取嵌入的图像资源（PNG/JPG 等）</summary>
        internal static Bitmap GetResourceBitmap(string resourceName)
        {
            Log.Information("GetResourceBitmap: {ResourceName}", resourceName);

            var assembly = Assembly.GetExecutingAssembly();
            var names = assembly.GetManifestResourceNames();
            // The decode path is chosen from the requested name, not the matched manifest name,
            // and is lowercased: "Logo.ICO" takes the ".ico" branch.
            var ext = System.IO.Path.GetExtension(resourceName).ToLower();

            foreach (string name in names)
            {
                if (name.EndsWith(resourceName))
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    {
                        Bitmap bitmap;
                        switch (ext)
                        {
                            case ".ico":
                                // The icon is converted and then disposed, so only the new bitmap
                                // is returned to the caller.
                                using (var icon = new Icon(stream)) bitmap = icon.ToBitmap();
                                break;
                            case ".png":
                            case ".jpg":
                            case ".bmp":
                            default:
                                // PNG, JPG, BMP and any unrecognized extension all take this
                                // branch, each loaded as a Bitmap and then given its default
                                // transparent color.
                                bitmap = new Bitmap(stream);
                                bitmap.MakeTransparent();
                                break;
                        }

                        Log.Information("GetResourceBitmap 成功, Size={Size}", bitmap.Size);
                        return bitmap;
                    }
                }
            }

            Log.Warning("GetResourceBitmap → 未找到资源: {ResourceName}", resourceName);
            return null;
        }
    }
}
