/*
 * Decides whether a driver package's .sys and .cat files are signed by the pinned test
 * certificate, by a known production or WHCP signer, or by neither. Signer thumbprints come from
 * local certificate reads, and kernel-mode policy trust comes from WinVerifyTrust. For test-signed
 * packages, AssertTestChannelGates runs the checks in a fixed order and throws on the first
 * failure: manifest pins, Core sidecar hash, signer pins, live testsigning state, and approved
 * machine name. Approved test certificates can be imported into two LocalMachine stores, and each
 * imported thumbprint is appended to an HKLM multi-string value that uninstall reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DXApplication1.Services;

// ───────────────────────────────────────────────────────────────────────
//  [驱动模式(测试证书通道) 闸门] TestCertGate
//
//  职责: 判驱动包的签名渠道(测试证书 / 生产 EV / 判不了), 对测试证书包做安装预检
//  (manifest · Core 边车 · 签名 pin · testsigning 实效 · 批准测试机),
//  并把测试证书导入本机信任库、登记指纹供卸载清理。
// ───────────────────────────────────────────────────────────────────────
internal static class TestCertGate
{
    /// <summary>
    /// Module tag passed with every InstallerLogger message written here.
    /// </summary>
    private const string LogModule = nameof(TestCertGate);

    /// <summary>测试证书指纹。文件签名字节与此不符的, 一律拒装(gate②)。</summary>
    internal const string TestSignerThumbprint = "F5A7A9214375CE669C0E9AD65EB69C88FCA91801";

    /// <summary>安装时登记「本安装器导入过的测试证书指纹」的子键名 ——
    /// 卸载只摘**这里登记过**的证书, 绝不通配指纹(误伤其它工具链的测试证书)。</summary>
    internal const string TestCertRecordSubKey = "TestCertImports";

    /// <summary>测试证书导入的信任库: TrustedPublisher = 证书链信任;
    /// TrustedPeople = 供 WinVerifyTrust 做证书账户映射。</summary>
    internal static readonly string[] TestCertAllowedStores = { "TrustedPublisher", "TrustedPeople" };

    /// <summary>DRIVER_ACTION_VERIFY。</summary>
    private static readonly Guid DriverActionVerify = new Guid("F750E6C3-38EE-11D1-85E5-00C04FC295EE");

    /// <summary>
    /// WinVerifyTrust returns zero on success and an HRESULT-style code otherwise;
    /// VerifyKernelModePolicy only compares that return against zero.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

    // ── 签名判源(gate②: fail-closed) ──────────────────────────────
    internal enum SignerChannel
    {
        /// <summary>读不出 / 不属于已知签名者。一律按「不一致」处置。</summary>
        Unknown = 0,
        /// <summary>生产出货EV证书</summary>
        Production = 1,
        /// <summary>测试证书</summary>
        Test = 2,
    }

    /// <summary>
    /// The default arm covers Unknown and also any numeric value outside the three declared
    /// members.
    /// </summary>
    internal static string Describe(SignerChannel channel) => channel switch
    {
        SignerChannel.Production => "生产 EV 证书",
        SignerChannel.Test => "测试证书 (DevSign)",
        _ => "判不了 (未签名/读不出/未知证书)",
    };

    /// <summary>读指纹: .cat 走 <see cref="System.Security.Cryptography.Pkcs.SignedCms"/>
    /// 取**首个 SignerInfo** 的证书(没有时才退到证书集合首张);
    /// 其余按已签名 PE 读签名者证书. 纯读证书、不验链、不联网 — 验链另走
    /// <see cref="VerifyKernelModePolicy"/>.</summary>
    internal static bool TryGetSignerThumbprint(string path, out string thumbprint, out string error)
    {
        // The out values start empty, so a caller reading them after a false return never sees
        // stale data.
        thumbprint = "";
        error = "";
        try
        {
            if (!File.Exists(path)) { error = $"文件不存在: {path}"; return false; }

            System.Security.Cryptography.X509Certificates.X509Certificate2? cert = null;
            // The extension test is case-insensitive, so ".CAT" also takes the PKCS#7 path; any
            // other extension is treated as an Authenticode-signed PE.
            if (string.Equals(Path.GetExtension(path), ".cat", StringComparison.OrdinalIgnoreCase))
            {
                var cms = new System.Security.Cryptography.Pkcs.SignedCms();
                // Decode throws on bytes that are not CMS, and the outer catch turns that into a
                // false return with the exception text.
                cms.Decode(File.ReadAllBytes(path));
                if (cms.SignerInfos.Count == 0) { error = $"CAT 里没有签名者: {path}"; return false; }
                // 取 SignerInfos[0] 的证书(非 Certificates 集合首张). 取不到才兜底取集合首张.
                cert = cms.SignerInfos[0].Certificate;
                // Falls back to the first embedded certificate only when the first SignerInfo
                // carries no certificate; if both are missing, cert stays null and the next check
                // rejects it.
                if (cert is null && cms.Certificates.Count > 0) cert = cms.Certificates[0];
            }
            else
            {
                // CreateFromSignedFile throws when the file has no Authenticode signature; that
                // lands in the catch below.
                cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
            }
            if (cert is null) { error = $"取不到签名者证书: {path}"; return false; }

            // Strips spaces and upper-cases the thumbprint so later ordinal comparisons match the
            // upper-case constants; for example "f5 a7 …" becomes "F5A7…".
            thumbprint = (cert.Thumbprint ?? "").Replace(" ", "").ToUpperInvariant();
            // A SHA-1 thumbprint is 40 hex characters; any other length is rejected rather than
            // compared.
            if (thumbprint.Length != 40) { error = $"签名者指纹形态非法: {thumbprint}"; return false; }
            return true;
        }
        catch (Exception ex)
        {
            // Every failure is reported through the return value and error text; no exception
            // leaves this method.
            error = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>判一组 <c>&lt;产品&gt;.sys</c> + <c>&lt;产品&gt;.cat</c> 的签名渠道:
    /// 两者同签测试证书 = Test; 合法出货签名配对 = Production; 其余 = Unknown。</summary>
    internal static SignerChannel ClassifyPackage(string sysPath, string catPath, out string detail)
    {
        // Both files are read before any decision, so the detail string can report each side's
        // thumbprint or read error.
        var sysOk = TryGetSignerThumbprint(sysPath, out var sysTp, out var sysErr);
        var catOk = TryGetSignerThumbprint(catPath, out var catTp, out var catErr);
        // If either side is unreadable, the result is Unknown; unreadable signatures never fall
        // through to the production check.
        if (!sysOk || !catOk)
        {
            detail = $"sys 签名={(sysOk ? sysTp : $"读不出({sysErr})")}; cat 签名={(catOk ? catTp : $"读不出({catErr})")}";
            return SignerChannel.Unknown;
        }
        // Test requires both thumbprints to equal each other and the pinned constant; a
        // test-signed .sys paired with a differently signed .cat is not Test.
        if (string.Equals(sysTp, catTp, StringComparison.Ordinal)
            && string.Equals(sysTp, TestSignerThumbprint, StringComparison.Ordinal))
        {
            detail = $"sys/cat 同签测试证书 {sysTp}";
            return SignerChannel.Test;
        }
        // signerDetail is assigned by this call on every path, so it is also available for the
        // Unknown message below.
        if (IsProductionSignerPair(sysTp, catTp, out var signerDetail))
        {
            detail = $"sys/cat 为合法出货签名配对: {signerDetail}";
            return SignerChannel.Production;
        }
        // 既非测试证书同签, 又非合法出货配对 -> fail-closed.
        detail = $"sys/cat 签名配对不合法 (fail-closed): {signerDetail}";
        return SignerChannel.Unknown;
    }

    /// <summary>出货态配对: sys/cat 指纹一致且属生产 EV 或微软 WHCP 签名者;
    /// 或为「生产 EV / 微软 WHCP」之间的已知配对。其余 fail-closed。</summary>
    internal static bool IsProductionSignerPair(string sysThumb, string catThumb, out string detail)
    {
        // Ordinal comparison relies on both thumbprints already being normalised to upper case
        // without spaces.
        bool same = string.Equals(sysThumb, catThumb, StringComparison.Ordinal);
        bool prodSys = DriverManager.IsKnownProductionSigner(sysThumb);
        bool prodCat = DriverManager.IsKnownProductionSigner(catThumb);
        bool whcpSys = DriverManager.IsMicrosoftWhcpSigner(sysThumb);
        bool whcpCat = DriverManager.IsMicrosoftWhcpSigner(catThumb);
        // Mixed pairs are accepted only when at least one side is a WHCP signer. A production .sys
        // paired with a different production .cat passes only through the same-thumbprint rule
        // below.
        bool whcpPair = (prodSys && whcpCat) || (whcpSys && prodCat) || (whcpSys && whcpCat);
        // Example: sys and cat share a production thumbprint, so same and prodSys are true and ok
        // is true. For two different production thumbprints, same is false and whcpPair is false,
        // so ok is false.
        bool ok = (same && (prodSys || whcpSys)) || whcpPair;
        detail = $"sys 签名者={sysThumb}; cat 签名者={catThumb}; 一致={same}; 生产EV={prodSys}; 微软WHCP={whcpSys}/{whcpCat}";
        return ok;
    }

    // ── 内核策略链验签 ──
    //
    //  用 WinVerifyTrust(DRIVER_ACTION_VERIFY) 验 CAT, 分两遍:
    //   ① dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL(0x1000): 只用本机已有的信任材料, 不触网;
    //   ② ① 未通过时 dwProvFlags = 0: 默认取链, 再判一次.
    //  两遍都不过才判未通过. 实现见 InvokeDriverPolicyVerify.
    internal static bool VerifyKernelModePolicy(string catPath, out string detail)
    {
        // A missing or blank path is rejected before any native call, so WinVerifyTrust is never
        // handed an empty path.
        if (string.IsNullOrWhiteSpace(catPath) || !File.Exists(catPath))
        {
            detail = $"CAT 不存在, 无法做内核策略链验证: {catPath ?? "<null>"}";
            return false;
        }
        // The cache-only pass runs first; the second pass runs only if this one returns non-zero.
        int hrCacheOnly = InvokeDriverPolicyVerify(catPath, cacheOnlyUrlRetrieval: true);
        if (hrCacheOnly == 0) { detail = $"通过 (DRIVER_ACTION_VERIFY, 仅本机缓存取链): {catPath}"; return true; }

        // Runs only after the cache-only pass failed; its detail text keeps the first pass's code
        // for diagnosis.
        int hrRetrieval = InvokeDriverPolicyVerify(catPath, cacheOnlyUrlRetrieval: false);
        if (hrRetrieval == 0) { detail = $"通过 (DRIVER_ACTION_VERIFY, 默认取链; 首次仅缓存取链返回 0x{hrCacheOnly:X8}): {catPath}"; return true; }

        // Both codes are formatted as 8-digit hex and paired with a text label, so the log shows
        // why each pass failed.
        detail = $"未通过 (DRIVER_ACTION_VERIFY): {catPath} — 仅缓存取链=0x{hrCacheOnly:X8} ({DescribeWinTrustStatus(hrCacheOnly)}); 默认取链=0x{hrRetrieval:X8} ({DescribeWinTrustStatus(hrRetrieval)})";
        return false;
    }

    /// <summary>
    /// Builds WINTRUST_FILE_INFO and WINTRUST_DATA in unmanaged memory for a single WinVerifyTrust
    /// call and returns its raw status. Both buffers are released in finally on every path.
    /// </summary>
    private static int InvokeDriverPolicyVerify(string path, bool cacheOnlyUrlRetrieval)
    {
        IntPtr pPath = IntPtr.Zero, pFile = IntPtr.Zero;
        try
        {
            // The path buffer is referenced by pointer from fileInfo, so it must stay allocated
            // until WinVerifyTrust returns; the finally block frees it only afterwards.
            pPath = Marshal.StringToHGlobalUni(path);     // WCHAR*, 传给 WTD_CHOICE_FILE 的 pFile
            var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = pPath };
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because pFile is freshly allocated memory with no previous
            // structure to clean up.
            Marshal.StructureToPtr(fileInfo, pFile, false);

            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,            // WTD_UI_NONE
                fdwRevocationChecks = 0,   // WTD_REVOKE_NONE
                dwUnionChoice = 1,         // WTD_CHOICE_FILE
                pFile = pFile,
                dwStateAction = 0,         // WTD_STATEACTION_IGNORE (一次性验证, 不建持久态)
                // WTD_CACHE_ONLY_URL_RETRIEVAL: 只用本地信任材料求值(不发起网络取链)
                dwProvFlags = cacheOnlyUrlRetrieval ? 0x1000u : 0u,
            };
            // A null window handle together with WTD_UI_NONE keeps the check non-interactive.
            return WinVerifyTrust(IntPtr.Zero, DriverActionVerify, ref data);
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"内核策略链验证调用失败 (按验不了处理): {path} — {ex.GetType().Name}: {ex.Message}");
            // Mapping call failures to E_FAIL makes them fail verification, and
            // DescribeWinTrustStatus has a label for exactly this code.
            return unchecked((int)0x80004005); // E_FAIL: 调不了 -> 按「验不了」的 fail-closed
        }
        finally
        {
            // pFile is freed before pPath, and each is freed only if it was allocated, so a
            // failure partway through allocation leaks nothing.
            if (pFile != IntPtr.Zero) Marshal.FreeHGlobal(pFile);
            if (pPath != IntPtr.Zero) Marshal.FreeHGlobal(pPath);
        }
    }

    /// <summary>
    /// The status is cast to uint so the hex case labels, which exceed int range, can match; for
    /// example -2147467259 becomes 0x80004005.
    /// </summary>
    private static string DescribeWinTrustStatus(int status) => unchecked((uint)status) switch
    {
        0x80004005 => "验签 API 调用失败 (E_FAIL)",
        0x80092013 => "吊销服务器不可达 (CRYPT_E_REVOCATION_OFFLINE)",
        0x80096010 => "签名摘要不符 (TRUST_E_BAD_DIGEST)",
        0x800B0001 => "本机没有该验签策略提供者 (TRUST_E_PROVIDER_UNKNOWN)",
        0x800B0003 => "验签对象形态不认识 (TRUST_E_SUBJECT_FORM_UNKNOWN)",
        0x800B0004 => "签名者不受该策略信任 (TRUST_E_SUBJECT_NOT_TRUSTED): 不是微软 WHCP 副签",
        0x800B0100 => "文件没有签名 (TRUST_E_NOSIGNATURE)",
        0x800B0101 => "签名证书已过期 (CERT_E_EXPIRED)",
        0x800B0107 => "签发链不完整 (CERT_E_ISSUERCHAINING)",
        0x800B0109 => "证书链根不受本机信任 (CERT_E_UNTRUSTEDROOT)",
        0x800B010A => "证书链构建失败 (CERT_E_CHAINING)",
        0x800B010C => "证书已被吊销 (CERT_E_REVOKED)",
        0x800B0110 => "证书用途不符 (CERT_E_WRONG_USAGE)",
        0x800B0111 => "证书被本机显式拒绝 (TRUST_E_EXPLICIT_DISTRUST)",
        _ => "未归类的验签失败",
    };

    // ── 导入测试证书到本机信任库 ──
    internal static bool ImportTestCertToAllowedStores(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        // Becomes true only if at least one store actually received the certificate during this
        // call.
        bool anyNew = false;
        foreach (var storeName in TestCertAllowedStores)
        {
            try
            {
                using var store = new System.Security.Cryptography.X509Certificates.X509Store(storeName, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                // A thumbprint match in a store skips that store, so repeated installs do not add
                // duplicates or mark the certificate as new.
                if (store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0)
                    continue; // 已在该库 -> 不算新导入
                store.Add(cert);
                anyNew = true;
                InstallerLogger.Info(LogModule, $"测试证书已导入本机信任库 {storeName}: {cert.Subject}");
            }
            catch (Exception ex)
            {
                // A failure on one store is only logged; the loop still tries the remaining store.
                InstallerLogger.Warn(LogModule, $"测试证书导入 {storeName} 失败: {ex.GetType().Name} — {ex.Message}");
            }
        }
        // The thumbprint is recorded after the loop whatever happened per store, including when
        // the certificate was already present everywhere.
        RecordImportedThumbprint(cert.Thumbprint);
        return anyNew;
    }

    // ── 记录「本安装器导入过的测试证书指纹」(供卸载只摘证书) ──
    // HKLM 注册表值 Thumbprints(字符串数组, REG_MULTI_SZ); 卸载摘证书只认这个值。
    internal static void RecordImportedThumbprint(string thumbprint)
    {
        // A blank thumbprint writes nothing, so the registry list never gains empty entries.
        if (string.IsNullOrWhiteSpace(thumbprint)) return;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(CmdTokens.SoftwareProductKey + @"\" + TestCertRecordSubKey);
            // CreateSubKey opens an existing key or creates it; a null key ends the method without
            // writing.
            if (key is null) return;
            var list = new List<string>();
            // A missing value, or a value that is not a multi-string, starts the list empty; blank
            // entries from an existing list are dropped.
            if (key.GetValue("Thumbprints") is string[] prev)
                list.AddRange(prev.Where(s => !string.IsNullOrWhiteSpace(s)));
            var normalized = NormalizeThumb(thumbprint);
            // Duplicates are detected after normalising both sides, so "ab cd" and "ABCD" count as
            // the same thumbprint.
            if (!list.Any(s => string.Equals(NormalizeThumb(s), normalized, StringComparison.Ordinal)))
            {
                list.Add(normalized);
                // The value is rewritten only when a new thumbprint is added, and earlier entries
                // are written back as they were read.
                key.SetValue("Thumbprints", list.ToArray(), Microsoft.Win32.RegistryValueKind.MultiString);
                InstallerLogger.Info(LogModule, $"已登记测试证书指纹供卸载清理: {normalized}");
            }
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"登记测试证书指纹失败 (卸载将无法自动摘除): {ex.GetType().Name} — {ex.Message}");
        }
    }

    // ── 测试证书包安装预检 ─────────────
    //  manifest → Core 基线 → 签名 pin → testsigning 实效 → 批准测试机, 缺一不装.

    internal static void AssertManifestPins(string manifestPath, string sysPath, string catPath, string corePath)
    {
        JsonDocument doc;
        // Comments and trailing commas are tolerated; any read or parse error is rethrown as
        // InvalidOperationException so callers only handle that one type.
        try { doc = JsonDocument.Parse(File.ReadAllText(manifestPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
        catch (Exception ex) { throw new InvalidOperationException($"devsign-manifest.json 解析失败: {ex.GetType().Name}: {ex.Message}"); }

        // The document is disposed when checks finish or when any of them throws.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("devsign-manifest.json 根不是 JSON 对象。");

            // ① 同版本 —— manifest 的 Version 必须等于**本安装器自身版本**(精确相等, 不前缀/Contains).
            var manVersion = GetString(root, "Version");
            // A missing or blank Version is rejected; the check cannot pass by default.
            if (string.IsNullOrWhiteSpace(manVersion))
                throw new InvalidOperationException("devsign-manifest.json 缺 Version — 无法证明清单与本安装器同版本。");
            var installerVersion = InstallerVersionInfo.Read(typeof(TestCertGate).Assembly);
            if (string.IsNullOrWhiteSpace(installerVersion))
                throw new InvalidOperationException("安装器自身版本读不出 — 无法与 devsign-manifest.json 做同版本核对。");
            if (!string.Equals(manVersion.Trim(), installerVersion.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"devsign-manifest.json Version={manVersion} ≠ 本安装器版本 {installerVersion} — 禁止跨版本套用台架产物。");

            // ② 声明自洽: TestCertGate 必须为 true; productionAllowed 必须为 false.
            foreach (var n in new[] { nameof(TestCertGate) })
            {
                // Absent or non-boolean flags pass; only an explicit false is rejected.
                if (TryGetBool(root, n, out var v) && !v)
                    throw new InvalidOperationException($"devsign-manifest.json {n} 必须为 true。");
            }
            foreach (var n in new[] { "productionAllowed" })
            {
                // Only an explicit true for productionAllowed is rejected; a missing key passes.
                if (TryGetBool(root, n, out var v) && v)
                    throw new InvalidOperationException($"devsign-manifest.json {n} 必须为 false。");
            }
            // deployableOnlyToApprovedRig(若有)必须为 true; targetMachineName(若有)必须是本机.
            if (TryGetBool(root, "deployableOnlyToApprovedRig", out var deployOnly) && !deployOnly)
                throw new InvalidOperationException("devsign-manifest.json deployableOnlyToApprovedRig 必须为 true。");
            // A missing targetMachineName imposes no restriction here; the machine pin in
            // AssertTestChannelGates is the mandatory one.
            var target = GetString(root, "targetMachineName");
            if (!string.IsNullOrWhiteSpace(target) && !string.Equals(target, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"devsign-manifest.json targetMachineName={target} ≠ 当前机器 {Environment.MachineName}");

            // ③ 签名者指纹: manifest 声明的指纹(若有)必须=测试证书指纹.
            foreach (var n in new[] { "sysSignerThumbprint", "SysSignerThumbprint", "catalogSignerThumbprint", "CatSignerThumbprint", "coreSignerThumbprint", "CoreSignerThumbprint" })
            {
                // Each spelling variant is checked on its own. Any non-empty value must equal the
                // pinned thumbprint after normalisation, and an absent key is skipped.
                var t = GetString(root, n);
                if (!string.IsNullOrWhiteSpace(t) && !string.Equals(NormalizeThumb(t), TestSignerThumbprint, StringComparison.Ordinal))
                    throw new InvalidOperationException($"devsign-manifest.json {n} 不是批准的测试证书: {t}");
            }

            // ④ 散列绑定: manifest 声明的 SHA256 必须=磁盘字节.
            AssertManifestSha(root, new[] { "SysSha256", "driverSignedSha256" }, sysPath, "SYS");
            // Unlike the signer fields, the SYS and CAT hashes are mandatory, and
            // AssertManifestSha throws if neither alias is present.
            AssertManifestSha(root, new[] { "CatSha256", "catalogSha256" }, catPath, "CAT");
            // The Core hash is checked only when a Core path exists on disk; otherwise the
            // manifest's Core entries are ignored.
            if (!string.IsNullOrWhiteSpace(corePath) && File.Exists(corePath))
                AssertManifestSha(root, new[] { "CoreSha256", "coreSha256" }, corePath, "Core.dll");
        }
    }

    /// <summary>「这份测试证书包装给谁」的批准测试机名。**未配 = fail-closed**, **不回落本机名**。
    /// 配置面两道, 先中者生效: ① 环境变量 PNS_DIAG_TARGET_MACHINE;
    /// ② 候选目录下的 <c>测试机环境.env</c> (只认 KEY=VALUE 行)。</summary>
    internal static string ResolveApprovedTestMachine(string installRoot)
    {
        // The environment variable takes precedence over every .env file.
        var envVar = Environment.GetEnvironmentVariable("PNS_DIAG_TARGET_MACHINE");
        if (!string.IsNullOrWhiteSpace(envVar)) return envVar.Trim();

        // CandidateEnvDirs is lazy, so the search stops at the first directory whose file yields a
        // name.
        foreach (var dir in CandidateEnvDirs(installRoot))
        {
            var envFile = Path.Combine(dir, "测试机环境.env");
            if (!File.Exists(envFile)) continue;
            try
            {
                foreach (var raw in File.ReadAllLines(envFile))
                {
                    var line = raw.Trim();
                    // Blank lines and lines starting with "#" are skipped.
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    var eq = line.IndexOf('=');
                    // eq <= 0 skips lines with no "=" and lines whose key would be empty.
                    if (eq <= 0) continue;
                    if (!string.Equals(line[..eq].Trim(), "PNS_DIAG_TARGET_MACHINE", StringComparison.Ordinal)) continue;
                    // Surrounding whitespace and double quotes are removed, so
                    // PNS_DIAG_TARGET_MACHINE="RIG01" yields RIG01. An empty value keeps scanning
                    // the rest of the file.
                    var name = line[(eq + 1)..].Trim().Trim('"');
                    if (name.Length > 0) return name;
                }
            }
            catch (Exception ex)
            {
                // An unreadable file is logged and the search moves to the next candidate
                // directory.
                InstallerLogger.Warn(LogModule, $"读 测试机环境.env 失败 ({envFile}): {ex.GetType().Name} — {ex.Message}");
            }
        }

        // Reached only when no source supplied a name; the local machine name is never used as a
        // fallback.
        throw new InvalidOperationException(
            "测试通道门禁④ 批准测试机没配: 设环境变量 PNS_DIAG_TARGET_MACHINE, 或在工作区根 测试机环境.env 填同名键。");
    }

    /// <summary>env 配置文件搜索目录. 首位是由 installRoot 派生的盘符锚, 其后是常见盘符下的固定目录.</summary>
    private static IEnumerable<string> CandidateEnvDirs(string installRoot)
    {
        // seen drops repeated directories case-insensitively, so the anchor is not probed again
        // among the fixed paths.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? anchorLeaf = null;
        if (!string.IsNullOrWhiteSpace(installRoot))
        {
            string full;
            try { full = Path.GetFullPath(installRoot); }
            catch { full = ""; }
            // Only absolute drive-letter paths of the form "X:\" produce an anchor; UNC paths and
            // unparseable roots skip straight to the fixed list.
            if (full.Length >= 3 && char.IsLetter(full[0]) && full[1] == ':' && full[2] == '\\')
            {
                // The anchor uses the name of the install root's parent directory, re-rooted at
                // the drive. For example, E:\Pkg\Setup gives leaf "Pkg" and anchor E:\Pkg. A root
                // directly under the drive gives an empty leaf and no anchor.
                var leaf = Path.GetFileName(Path.GetDirectoryName(full) ?? "");
                if (!string.IsNullOrWhiteSpace(leaf) && !string.Equals(leaf, "从这里安装", StringComparison.OrdinalIgnoreCase))
                {
                    anchorLeaf = leaf;
                    var anchorDir = Path.Combine(full[..3], leaf);
                    if (seen.Add(anchorDir)) yield return anchorDir;
                }
            }
        }
        // Fixed fallbacks are probed in drive order G, E, F, H, D, with both directory names tried
        // on each drive.
        foreach (var drive in new[] { "G", "E", "F", "H", "D" })
            foreach (var leaf in new[] { "GarlavexEtherCAT-测试版", "诊断测试程序" })
            {
                // A leaf matching the anchor's name is skipped on every drive, not only on the
                // anchor's drive.
                if (string.Equals(leaf, anchorLeaf, StringComparison.OrdinalIgnoreCase)) continue;
                var p = $@"{drive}:\{leaf}";
                if (seen.Add(p)) yield return p;
            }
    }

    /// <summary>查当前启动会话<b>实际生效</b>的代码完整性选项 (SystemCodeIntegrityInformation).
    /// 只改 BCD 但**未重启**时 testsigning 其实未生效 —— 必须读这口, 别只核 BCD 文字.</summary>
    internal static uint QueryCodeIntegrityOptions()
    {
        // Length is filled in as the structure's size before the call, alongside the buffer length
        // argument.
        var info = new SystemCodeIntegrityInformation { Length = (uint)Marshal.SizeOf(typeof(SystemCodeIntegrityInformation)) };
        int st = NtQuerySystemInformation(/*SystemCodeIntegrityInformation*/103, ref info,
                                          Marshal.SizeOf<SystemCodeIntegrityInformation>(info), IntPtr.Zero);
        // Any non-zero NTSTATUS throws, so gate ③ fails rather than reading an unfilled options
        // field.
        if (st != 0) throw new InvalidOperationException($"NtQuerySystemInformation(SystemCodeIntegrityInformation) 失败: 0x{st:X8}");
        return info.CodeIntegrityOptions;
    }
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int systemInformationClass, ref SystemCodeIntegrityInformation systemInformation, int systemInformationLength, IntPtr returnLength);
    /// <summary>
    /// Sequential layout keeps Length before CodeIntegrityOptions, matching the two 32-bit fields
    /// the native query fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemCodeIntegrityInformation { public uint Length; public uint CodeIntegrityOptions; }

    /// <summary>
    /// The field order mirrors the native WINTRUST_DATA because the structure is passed by
    /// reference. cbStruct tells the API how many bytes were supplied.
    /// </summary>
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    /// <summary>
    /// Mirrors WINTRUST_FILE_INFO; only cbStruct and the path pointer are set, and the handle and
    /// known-subject pointer stay zero.
    /// </summary>
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Each gate throws InvalidOperationException on failure and logs on success. A later gate runs
    /// only after every earlier gate has passed, so a thrown message names the first failing check.
    /// </summary>
    internal static void AssertTestChannelGates(string sysPath, string catPath, string corePath, string coreSidecarPath, string manifestPath, string installRoot)
    {
        // ① devsign-manifest.json: 有它, 且它声明的版本/指纹/SHA256 必须和本安装器与**磁盘字节**对得上.
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            throw new InvalidOperationException(
                "测试证书驱动包缺少 devsign-manifest.json —— 无法证明这是批准的台架产物, 拒绝安装。"
                + " 已查找: 驱动包目录 / 载荷根 / 安装根。请用官方 dev-sign-rebuild.ps1 产出的完整包。");
        // The manifest hashes are checked before anything else reads the binaries, so every later
        // gate works on the bytes the manifest describes.
        AssertManifestPins(manifestPath, sysPath, catPath, corePath);
        InstallerLogger.Info(LogModule, $"测试通道门禁① manifest 通过: {manifestPath}");

        // ①b Core 边车: 装到的 Core.dll 必须与边车记录的 SHA256 一致,
        //     否则 GUI 启动时基线会拒载 —— 在这里先拦住.
        if (string.IsNullOrWhiteSpace(coreSidecarPath) || !File.Exists(coreSidecarPath))
            throw new InvalidOperationException(
                "测试证书驱动包缺少 Garlavex.Core.dll.sha256"
                + " —— 台架包必须随 Core 带完整性基线边车, 拒绝安装。"
                + " 请用官方 dev-sign-rebuild.ps1 产出的完整包。");
        if (string.IsNullOrWhiteSpace(corePath) || !File.Exists(corePath))
            throw new InvalidOperationException($"测试通道门禁① 核不到 Core.dll (边车无从比对): {corePath ?? "<null>"}");
        // A malformed sidecar parses to an empty string, and the length check below rejects it.
        var coreSha = ParseCoreSidecarSha(File.ReadAllText(coreSidecarPath));
        var coreHash = InstallEngine.ComputeSha256Hex(corePath);
        // This also rejects the empty result, because ParseCoreSidecarSha returns "" for anything
        // that is not 64 hex characters.
        if (coreSha.Length != 64)
            throw new InvalidOperationException($"Garlavex.Core.dll.sha256 内容非法 (需要 64 位十六进制 SHA256): {coreSidecarPath}");
        // The comparison ignores case, because the parser returns upper case and the hash helper's
        // casing is not relied on.
        if (!string.Equals(coreSha, coreHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Garlavex.Core.dll.sha256 与 Core.dll 不一致 (边车={coreSha}; 实际={coreHash}) —— "
                + "装上去 GUI 会因完整性基线不符拒载。请用同批 dev-sign-rebuild.ps1 产物。");
        InstallerLogger.Info(LogModule, $"测试通道门禁①b Core 完整性基线通过: 边车 == Core SHA {coreSha}");

        // ② SYS/CAT/Core 的签名者必须都是测试证书本身.
        foreach (var (path, role) in new[] { (sysPath, "SYS"), (catPath, "CAT"), (corePath, "Core.dll") })
        {
            // Every one of the three files is required here, including Core.dll.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new InvalidOperationException($"测试通道门禁② 核不到 {role} 签名 (文件不存在): {path ?? "<null>"}");
            if (!TryGetSignerThumbprint(path, out var tp, out var tpErr))
                throw new InvalidOperationException($"测试通道门禁② {role} 签名读不出: {tpErr} ({path})");
            // Ordinal equality works because TryGetSignerThumbprint already returns upper-case hex
            // without spaces.
            if (!string.Equals(tp, TestSignerThumbprint, StringComparison.Ordinal))
                throw new InvalidOperationException($"测试通道门禁② {role} 签名者不是批准的测试证书: 实际={tp}; 期望={TestSignerThumbprint}");
        }
        InstallerLogger.Info(LogModule, "测试通道门禁② 签名 pin 通过 (SYS/CAT/Core 全部＝测试证书)");

        // ③ 本机**实际生效**的代码完整性选项必须已含 testsigning ——
        //     只改 BCD 但未重启**不算生效**.
        var ciOptions = QueryCodeIntegrityOptions();
        // Only this bit of the live options is tested. For example, options 0x00000001 gives 0
        // after masking and is rejected.
        var kTestSigning = 0x2u;
        if ((ciOptions & kTestSigning) == 0)
            throw new InvalidOperationException(
                $"测试通道门禁③ 当前启动会话未实际启用 {CmdTokens.TestSigning} (SystemCodeIntegrityInformation=0x{ciOptions:X8})。只改 BCD 但未重启不算生效。");
        InstallerLogger.Info(LogModule, $"测试通道门禁③ {CmdTokens.TestSigning} 实效通过: CodeIntegrityOptions=0x{ciOptions:X8}");

        // ④ 机器名 pin: 只允许装到**批准测试机** —— 不用本机名自批.
        var approved = ResolveApprovedTestMachine(installRoot);
        // The comparison ignores case, so an approved "rig01" matches a machine named RIG01.
        var local = Environment.MachineName;
        if (!string.Equals(approved, local, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"测试通道门禁④ 本机不是批准的测试机: 当前={local}; 批准={approved}。测试证书包只允许台架安装。");
        InstallerLogger.Info(LogModule, $"测试通道门禁④ 批准测试机通过: {local}");
    }

    /// <summary>读清单的渠道**自声明**: TestCertGate=true 或 productionAllowed=false 即判测试通道(true);
    /// TestCertGate=false 且 productionAllowed=true 判生产通道(false); 其余或读不出返回 null.</summary>
    internal static bool? TryReadManifestAsTestChannel(string? manifestPath)
    {
        // A missing manifest returns null, leaving the decision to the signature bytes.
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // The has-flags record whether each key is present as a real JSON boolean; strings
            // like "true" do not count.
            bool hasTest = TryGetBool(root, nameof(TestCertGate), out var tg),
                 hasProd = TryGetBool(root, "productionAllowed", out var pa);
            // Either signal alone selects the test channel. For example, productionAllowed=false
            // returns true even if TestCertGate is false.
            if ((hasTest && tg) || (hasProd && !pa)) return true;
            // Production is returned only when both flags are present and both say production; one
            // flag alone, such as TestCertGate=false, yields null.
            if (hasTest && !tg && hasProd && pa) return false;
            return null;
        }
        catch (Exception ex)
        {
            InstallerLogger.Warn(LogModule, $"读 devsign-manifest.json 渠道声明失败 (退回签名字节真值): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Uses the first alias with a non-blank string value and ignores later aliases. It throws if
    /// no alias is present, if the file is missing, or if the hashes differ.
    /// </summary>
    private static void AssertManifestSha(JsonElement root, string[] propertyNames, string path, string role)
    {
        string? declared = null, usedProp = "";
        foreach (var n in propertyNames)
        {
            var v = GetString(root, n);
            // Property order in the array sets precedence; for SYS, SysSha256 wins over
            // driverSignedSha256 when both exist.
            if (!string.IsNullOrWhiteSpace(v)) { declared = v; usedProp = n; break; }
        }
        if (string.IsNullOrWhiteSpace(declared))
            throw new InvalidOperationException($"devsign-manifest.json 缺少 {string.Join("/", propertyNames)} (无法证明 {role} 是清单里的字节)。");
        if (!File.Exists(path))
            throw new InvalidOperationException($"清单要核的 {role} 不存在: {path}");
        var actual = InstallEngine.ComputeSha256Hex(path);
        // The declared value is trimmed and compared ignoring case, so a lower-case hash in the
        // manifest still matches.
        if (!string.Equals(declared.Trim(), actual, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{role} 与 devsign-manifest.json 不符 ({usedProp}): 清单={declared}; 实际={actual}");
    }

    /// <summary>
    /// Returns true only for a real JSON boolean; a missing key or any other value kind returns
    /// false with value left false.
    /// </summary>
    private static bool TryGetBool(JsonElement root, string name, out bool value)
    {
        value = false;
        if (!root.TryGetProperty(name, out var el)) return false;
        if (el.ValueKind == JsonValueKind.True) { value = true; return true; }
        if (el.ValueKind == JsonValueKind.False) { value = false; return true; }
        return false;
    }

    /// <summary>
    /// Non-string values, such as a number, are treated the same as a missing key.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// A null value becomes an empty string, so callers can compare without null checks.
    /// </summary>
    private static string NormalizeThumb(string? value) => (value ?? "").Replace(" ", "").Trim().ToUpperInvariant();

    /// <summary>解析 Core 边车: 只取内容首个非空白词, 须为 64 位十六进制 SHA256;
    /// 不合形态返回空串, 由调用方 fail-closed 拒。</summary>
    internal static string ParseCoreSidecarSha(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var first = "";
        // A null separator array splits on any whitespace. For example, "ABC… *Core.dll" yields
        // "ABC…" as the first token.
        foreach (var tok in text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
        {
            first = tok.Trim(); // 首个非空白词（空格/tab/CR/LF 皆分）
            break;
        }
        // Anything other than exactly 64 characters yields "", which the caller rejects.
        if (first.Length != 64) return "";
        foreach (var c in first)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return "";
        // Returned in upper case; AssertTestChannelGates still compares ignoring case.
        return first.ToUpperInvariant();
    }
}
