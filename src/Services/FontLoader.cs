/*
 * Loads the MiSans Regular and Bold TrueType files embedded in the executing assembly into one
 * shared PrivateFontCollection and exposes the resulting families for controls to use.
 * LoadEmbeddedMiSans creates the collection and then calls TryLoadFont for each resource.
 * TryLoadFont reads the manifest stream into bytes, copies them into unmanaged memory and adds
 * them to the collection. Every failure is logged and becomes a null family, so callers fall back
 * to a system font instead of seeing an exception.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DXApplication1.Services
{
    public static class FontLoader
    {
        /// <summary>
        /// Every TryLoadFont call adds to this one collection, so it must exist before the first
        /// call; that is why LoadEmbeddedMiSans assigns it first.
        /// </summary>
        private static PrivateFontCollection? _pfc;
        private static FontFamily? _miSansRegular;
        private static FontFamily? _miSansBold;

        /// <summary>MiSans Regular 字体族（加载之后可用，否则为 null）。</summary>
        public static FontFamily? MiSansRegular => _miSansRegular;

        /// <summary>MiSans Bold 字体族（加载之后可用，否则为 null）。</summary>
        public static FontFamily? MiSansBold => _miSansBold;

        public static void LoadEmbeddedMiSans()
        {
            try
            {
                _pfc = new PrivateFontCollection();
                // Only the Regular result decides the log level below, so a Bold that loads on its
                // own still produces the fallback warning.
                _miSansRegular = TryLoadFont("DXApplication1.Resources.MiSans-Regular.ttf");
                _miSansBold = TryLoadFont("DXApplication1.Resources.MiSans-Bold.ttf");

                if (_miSansRegular != null)
                    InstallerLogger.Info("FontLoader", $"MiSans 内嵌字体已加载 (Regular{(_miSansBold != null ? " + Bold" : "")}), 字体族可用 (控件经 FontLoader.MiSansRegular 取用)");
                else
                    InstallerLogger.Warn("FontLoader", "MiSans-Regular.ttf 内嵌资源未找到, 回退系统默认字体");
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn("FontLoader", $"MiSans 字体加载失败 (回退系统默认字体): {ex.GetType().Name} — {ex.Message}");
            }
        }

        private static FontFamily? TryLoadFont(string resourceName)
        {
            try
            {
                using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                // A null stream means no resource with this exact name is in the assembly
                // manifest.
                if (stream is null)
                {
                    InstallerLogger.Warn("FontLoader", $"内嵌资源未找到: {resourceName}");
                    return null;
                }

                byte[] data;
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    data = ms.ToArray();
                }

                // AddMemoryFont takes an unmanaged pointer, so the managed bytes are copied into
                // CoTaskMem first. GDI+ reads that buffer whenever the family renders, so it is
                // freed only when the add fails and otherwise lives as long as the process.
                var ptr = Marshal.AllocCoTaskMem(data.Length);
                try
                {
                    Marshal.Copy(data, 0, ptr, data.Length);
                    _pfc!.AddMemoryFont(ptr, data.Length);
                }
                catch
                {
                    Marshal.FreeCoTaskMem(ptr);
                    throw;
                }

                // Returns the family at the end of the collection's list, or null if the
                // collection is still empty.
                return _pfc!.Families.Length > 0 ? _pfc.Families[^1] : null;
            }
            catch (Exception ex)
            {
                InstallerLogger.Warn("FontLoader", $"加载嵌入字体 {resourceName} 失败: {ex.GetType().Name} — {ex.Message}");
                return null;
            }
        }
    }
}
