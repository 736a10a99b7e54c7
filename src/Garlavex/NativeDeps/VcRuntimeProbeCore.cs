/*
 * Reads a PE file's import directory and reports which imported Visual C++ runtime modules cannot
 * be found in the system directory. MissingCrtOf takes the import names from ReadPeImportNames and
 * keeps those accepted by IsVcCrtModule. It then asks ProbeModuleExists about each one, which
 * tells apart present, proven absent and undecidable. Results come back through out flags instead
 * of exceptions: peValid for PE structure, missingConfirmed for probes that could not decide, and
 * readFailure for an exception caught while parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Garlavex.NativeDeps {
    /// <summary>
    /// 纯解析核心(零副作用): PE 导入表 + C 运行时缺失判据。
    /// </summary>
    internal static class VcRuntimeProbeCore
    {
        // VC 运行时模块前缀: vcruntimeNNN / msvcpNNN / concrtNNN / vccorlibNNN / msvcrNNN / ucrtbased
        private static readonly string[] VcCrtPrefixes =
            { "vcruntime", "msvcp", "concrt", "vccorlib", "msvcr", "ucrtbased" };

        /// <summary>
        /// 本机缺失的 C 运行时模块清单。
        /// peValid=false 表示 PE 解析未通过，清单不可信；
        /// missingConfirmed=false 表示有模块探测不了(目录读不出)，清单可能不全；
        /// readFailure 带回解析时的异常，不静默吞掉。
        /// </summary>
        public static List<string> MissingCrtOf(string pePath, out bool peValid, out bool missingConfirmed, out Exception readFailure)
        {
            string sys;
            // If the system folder cannot be resolved, sys stays null and every runtime probe
            // returns null. This lowers missingConfirmed instead of listing every module as
            // missing.
            try { sys = Environment.GetFolderPath(Environment.SpecialFolder.System); } catch { sys = null; }
            return MissingCrtOf(pePath, sys, out peValid, out missingConfirmed, out readFailure);
        }

        public static List<string> MissingCrtOf(string pePath, string systemDir, out bool peValid, out bool missingConfirmed, out Exception readFailure)
        {
            var missing = new List<string>();
            // missingConfirmed starts true and is only ever lowered. With peValid false the list
            // is empty and the flag stays true, so callers must check peValid first.
            missingConfirmed = true;
            var imports = ReadPeImportNames(pePath, out peValid, out readFailure);
            if (peValid) {
                foreach (var dll in imports)
                    if (IsVcCrtModule(dll)) {
                        var exists = ProbeModuleExists(systemDir, dll);
                        // GetValueOrDefault turns null into false, so only a proven presence skips
                        // this branch. HasValue then separates proven missing from undecidable. A
                        // module imported by two descriptors is added twice.
                        if (!exists.GetValueOrDefault()) {
                            if (exists.HasValue) missing.Add(dll.ToLowerInvariant());
                            else missingConfirmed = false; // 探测不了 ≠ 缺
                        }
                    }
            }
            return missing;
        }

        /// <summary>
        /// system32 模块存不存在。
        /// true=已证存在 | false=已证确缺(目录读成功且确实没有) | null=探测不了。
        /// </summary>
        public static bool? ProbeModuleExists(string systemDir, string moduleName)
        {
            if (string.IsNullOrWhiteSpace(systemDir)) return null;
            var p = Path.Combine(systemDir, moduleName);
            // A positive File.Exists is trusted right away; only a negative answer is
            // double-checked by listing the directory.
            if (File.Exists(p)) return true;
            try {
                // File.Exists 可能因重定向/拒权误报不存在，再枚举目录确认一次
                foreach (var x in Directory.GetFileSystemEntries(systemDir))
                    if (string.Equals(Path.GetFileName(x), moduleName, StringComparison.OrdinalIgnoreCase)) return true;
                return false; // 目录读得出、 没有 == 确定真缺
            }
            catch {
                return null; // 目录读不出 → 察不到 ≠ 缺
            }
        }

        /// <summary>不抛: 解析异常经 readFailure 带回；结构不是 PE 时 peValid==false。</summary>
        public static List<string> ReadPeImportNames(string pePath, out bool peValid, out Exception readFailure)
        {
            peValid = false;
            readFailure = null;
            var names = new List<string>();
            try {
                var b = File.ReadAllBytes(pePath);
                if (b.Length < 64 || b[0] != 'M' || b[1] != 'Z') return names;   // 过短或非 MZ
                // e_lfanew, the file offset of the PE signature, sits at offset 60 of the DOS
                // header.
                var e_lfanew = BitConverter.ToInt32(b, 60);
                // Requires room for the 4-byte signature plus the 20-byte COFF header before any
                // field is read from them.
                if (e_lfanew < 0 || e_lfanew + 24 > b.Length) return names;
                if (b[e_lfanew]!='P' || b[e_lfanew+1]!='E' || b[e_lfanew+2]!=0) return names;
                var optHdr = e_lfanew + 24;
                var magic = BitConverter.ToUInt16(b, optHdr);
                // Any magic other than 0x20B is read with the PE32 layout.
                int rvaOff = optHdr + (magic == 0x20B ? 112 : 96); // 数据目录起点: PE32+ 为 112, PE32 为 96
                if (rvaOff + 16 > b.Length) return names;
                // Data directory entries are 8 bytes each, and the import directory is the second
                // entry, so its RVA is at +8; the check above guarantees those 16 bytes exist.
                var importDirRva = BitConverter.ToInt32(b, rvaOff + 8);
                // NumberOfSections is at COFF offset 2 and SizeOfOptionalHeader at COFF offset 16,
                // hence e_lfanew+6 and e_lfanew+20.
                var nSections = BitConverter.ToUInt16(b, e_lfanew + 6);
                var optHeaderSize = BitConverter.ToUInt16(b, e_lfanew + 20);
                // From here on the file counts as a valid PE. Later problems in sections or
                // descriptors only shorten the name list and leave peValid true.
                peValid = true;
                if (importDirRva == 0) return names;
                // 节表 section header table locate (40 bytes each)
                var sectHdr = optHdr + optHeaderSize;
                var sections = new List<int[]>();
                for (int i = 0; i < nSections; i++) {
                    var off = sectHdr + i * 40;
                    if (off + 40 > b.Length) break;
                    int vs = BitConverter.ToInt32(b, off + 8), va = BitConverter.ToInt32(b, off + 12);
                    int raw = BitConverter.ToInt32(b, off + 16), rp = BitConverter.ToInt32(b, off + 20);
                    // Each entry holds VirtualAddress, the larger of virtual and raw size, and
                    // PointerToRawData, in the order RvaToOffset expects.
                    sections.Add(new[] { va, Math.Max(vs, raw), rp });
                }
                // 导入描述表 IMAGE_IMPORT_DESCRIPTOR 20 bytes each; 名字 RVA → file offset
                int idx = 0;
                while (true) {
                    // The start of the descriptor table is mapped on each pass, and the index is
                    // then applied as a byte offset of idx*20.
                    var descOff = RvaToOffset(sections, importDirRva);
                    if (descOff < 0) break;
                    descOff += idx * 20;
                    if (descOff + 20 > b.Length) break;
                    // The Name field is at offset 12 of each 20-byte descriptor.
                    var nameRva = BitConverter.ToInt32(b, descOff + 12);
                    if (nameRva == 0) break;                                  // 结尾的全 0 描述项
                    var nameOff = RvaToOffset(sections, nameRva);
                    if (nameOff < 0 || nameOff >= b.Length) break;
                    int z = nameOff;
                    while (z < b.Length && b[z] != 0 && (z - nameOff) < 128) z++;
                    // An empty name is skipped, but idx still advances to the next descriptor.
                    if (z > nameOff) names.Add(Encoding.ASCII.GetString(b, nameOff, z - nameOff));
                    idx++;
                }
            } catch (Exception ex) {
                readFailure = ex; // 解析异常交给调用方, 不静默吞掉
                return names;
            }
            return names;
        }

        public static bool IsVcCrtModule(string moduleName) {
            var l = moduleName.ToLowerInvariant();
            // Prefixes are compared ordinally against the lowercased name, so the case of the
            // import name does not matter.
            foreach (var p in VcCrtPrefixes) if (l.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        private static int RvaToOffset(List<int[]> sections, int rva) {
            foreach (var s in sections)
                if (rva >= s[0] && rva < s[0] + s[1]) return s[2] + (rva - s[0]);
            return -1;
        }
    }
}
