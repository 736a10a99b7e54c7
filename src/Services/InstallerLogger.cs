/*
 * Keeps one install log per session and masks sensitive text before anything reaches disk.
 * Initialize picks a file under the common application data folder, falls back to a temp file,
 * rotates the previous log to a ".prev" copy and writes a header. Every level method then goes
 * through Write, which filters by level, applies a 4 MiB per-session cap and counts failed appends
 * as write health. Result stores a conclusion that Fatal or WriteSessionFooter later writes past
 * the cap. One lock guards the mutable state, and Write drops everything until Initialize has set
 * a log path.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DXApplication1.Services;

public static class InstallerLogger
{
    /// <summary>
    /// Guards the counters, health fields and pending result. C# locks are reentrant, so
    /// InitializeCore can log through Write while Initialize already holds this lock.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Says where the log ended up at startup: None for the primary file, Degraded for the temp
    /// fallback, Unavailable when neither could be opened. Failures during later appends are
    /// tracked separately in _writeHealth.
    /// </summary>
    public static LogStartupIssue StartupIssue { get; private set; } = LogStartupIssue.None;
    public static string StartupIssueDetail { get; private set; } = string.Empty;

    /// <summary>
    /// The current destination; while it is null, Write drops every line.
    /// </summary>
    private static string? _logFilePath;

    /// <summary>
    /// The intended primary file, kept even when the fallback is in use so that the fallback header
    /// can name it.
    /// </summary>
    private static string? _primaryLogFilePath;

    private static bool _initialized;

    /// <summary>
    /// Counts only lines appended by Write; the header and the cap notice are not included.
    /// </summary>
    private const long MaxSessionLogBytes = 4 * 1024 * 1024;

    private const string LogFileName = "install.log";
    private const string FallbackLogFileName = "Garlavex_ETH_install.log";

    /// <summary>
    /// Bytes appended this session; once _capReached is set, only bypassCap writes still land.
    /// </summary>
    private static long _sessionBytes;
    private static bool _capReached;

    /// <summary>
    /// Starts at None, turns Degraded on the first failed append and Unavailable from the eighth;
    /// see NoteWriteFailure.
    /// </summary>
    private static LogStartupIssue _writeHealth = LogStartupIssue.None;
    private static int _droppedWriteCount;
    private static string _writeIssueDetail = string.Empty;
    /// <summary>
    /// Set by Result and cleared by whichever of FlushPendingResult or WriteSessionFooter reads it
    /// first.
    /// </summary>
    private static string? _pendingResultSummary;

    public static LogStartupIssue WriteHealth
    {
        // Read under the lock so callers see a value consistent with NoteWriteFailure's updates.
        get { lock (_lock) { return _writeHealth; } }
    }

    public static string WriteIssueDetail
    {
        get { lock (_lock) { return _writeIssueDetail; } }
    }

    public static int DroppedWriteCount
    {
        get { lock (_lock) { return _droppedWriteCount; } }
    }

    /// <summary>
    /// Reflects only append failures; a degraded startup destination does not make this false.
    /// </summary>
    public static bool IsWriteReliable => WriteHealth == LogStartupIssue.None;

    public static string? PrimaryLogFilePath => _primaryLogFilePath;

    /// <summary>
    /// After the first call this returns the chosen path, or a placeholder text when no file could
    /// be opened, without touching the disk again.
    /// </summary>
    public static string Initialize()
    {
        lock (_lock)
        {
            if (_initialized) return _logFilePath ?? "(日志文件创建失败)";
            // GetFolderPath can return an empty string, which leaves primaryDir empty and sends
            // InitializeCore straight to the fallback.
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string primaryDir = string.IsNullOrWhiteSpace(programData)
                ? string.Empty
                : Path.Combine(programData, "Garlavex", "EtherCAT");
            string fallback = Path.Combine(Path.GetTempPath(), FallbackLogFileName);
            return InitializeCore(primaryDir, fallback);
        }
    }

    /// <summary>
    /// Resets all session state except _pendingResultSummary, then tries the primary file and then
    /// the fallback. Any exception from creating the folder, rotating or writing the header counts
    /// as a primary failure.
    /// </summary>
    internal static string InitializeCore(string primaryDir, string fallbackLogFile)
    {
        _logFilePath = null;
        _sessionBytes = 0;
        _capReached = false;
        _writeHealth = LogStartupIssue.None;
        _droppedWriteCount = 0;
        _writeIssueDetail = string.Empty;
        StartupIssue = LogStartupIssue.None;
        StartupIssueDetail = string.Empty;

        // For example, primaryDir "D:\Data" gives "D:\Data\install.log"; an empty directory leaves
        // the path null.
        _primaryLogFilePath = string.IsNullOrWhiteSpace(primaryDir)
            ? null
            : Path.Combine(primaryDir, LogFileName);

        string detail = string.Empty;
        try
        {
            // Throwing sends an empty directory down the same catch path as an I/O error, so both
            // cases are handled alike.
            if (string.IsNullOrWhiteSpace(primaryDir))
                throw new InvalidOperationException("系统没有返回 ProgramData 目录");

            Directory.CreateDirectory(primaryDir);
            OpenSession(_primaryLogFilePath!);
            _logFilePath = _primaryLogFilePath;
        }
        catch (Exception ex)
        {
            detail = $"{ex.GetType().Name}: {ex.Message}";
            if (TryFallback(fallbackLogFile, detail, out string note))
                StartupIssue = LogStartupIssue.Degraded;
            else
            {
                StartupIssue = LogStartupIssue.Unavailable;
                // Only the Unavailable case adds the fallback error to the detail; in the Degraded
                // case the primary reason is written into the fallback header instead.
                detail += note;
            }
        }
        StartupIssueDetail = detail;
        // Set before the issue is logged below; Write itself only checks _logFilePath.
        _initialized = true;
        if (StartupIssue != LogStartupIssue.None)
        {
            Milestone("Log", StartupIssue == LogStartupIssue.Unavailable
                ? $"日志落点不可用, 本次装不了: {detail}"
                : $"日志落点降级到临时目录: {detail}");
        }
        return _logFilePath ?? "(日志文件创建失败)";
    }

    /// <summary>
    /// The fallback header records the intended primary path and the sanitized primary failure, so
    /// the temp copy explains why it exists.
    /// </summary>
    private static bool TryFallback(string fallbackLogFile, string primaryReason, out string note)
    {
        note = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(fallbackLogFile))
                throw new InvalidOperationException("临时目录不可用");
            string? dir = Path.GetDirectoryName(fallbackLogFile);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            string extra =
                $"[日志落点] 本该写入 {_primaryLogFilePath ?? "(未能解析出 ProgramData 目录)"}, " +
                $"该落点不可用 ({Sanitize(primaryReason)}), 本份落在临时目录。{Environment.NewLine}";
            OpenSession(fallbackLogFile, extra);
            _logFilePath = fallbackLogFile;
            return true;
        }
        catch (Exception fx)
        {
            // Cleared so that Write treats the session as having no log at all.
            _logFilePath = null;
            note = $" 临时目录也写不进 ({fx.GetType().Name}: {fx.Message})";
            return false;
        }
    }

    /// <summary>
    /// Rotates first so an existing log is kept, then creates or truncates the file with the
    /// header; any extra lines follow the header.
    /// </summary>
    private static void OpenSession(string logPath, string? extraHeaderLines = null)
    {
        RotatePrevious(logPath);
        string header = BuildHeader(logPath) + extraHeaderLines;
        File.WriteAllText(logPath, header, Encoding.UTF8);
    }

    /// <summary>
    /// Skips a missing or empty file, so an empty leftover is simply overwritten. Failures are
    /// rethrown as IOException, which makes the caller give up this destination rather than append
    /// to an old log.
    /// </summary>
    private static void RotatePrevious(string logPath)
    {
        if (!File.Exists(logPath)) return;

        long prevLength;
        try
        {
            prevLength = new FileInfo(logPath).Length;
        }
        catch (Exception ex)
        {
            throw new IOException(
                $"日志文件 {Path.GetFileName(logPath)} 读不了 (被占用?): {ex.Message}", ex);
        }
        if (prevLength == 0) return;

        string prevPath = PrevPathOf(logPath);
        try
        {
            // A best-effort delete; if it fails silently, the overwrite flag on Move still
            // replaces the old .prev file.
            TryDelete(prevPath);
            File.Move(logPath, prevPath, overwrite: true);
        }
        catch (Exception mx)
        {
            throw new IOException(
                $"上一份日志 ({Path.GetFileName(prevPath)}) 删不掉或被占用, 不能轮转: {mx.Message}", mx);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// For example, "C:\Logs\install.log" becomes "C:\Logs\install.prev.log"; a null directory
    /// becomes ".".
    /// </summary>
    private static string PrevPathOf(string logPath)
    {
        string dir = Path.GetDirectoryName(logPath) ?? ".";
        string stem = Path.GetFileNameWithoutExtension(logPath);
        string ext = Path.GetExtension(logPath);
        return Path.Combine(dir, stem + ".prev" + ext);
    }

    private static string BuildHeader(string logPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("═══════════════════════════════════════════════════════════════");
        sb.AppendLine("  Garlavex EtherCAT 安装日志");
        sb.AppendLine("  产品: Garlavex EtherCAT 主站");
        sb.AppendLine($"  安装器: 版本 {InstallerVersion()}");
        sb.AppendLine($"  时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"  日志: {logPath}");
        sb.AppendLine("═══════════════════════════════════════════════════════════════");
        sb.AppendLine();
        return sb.ToString();
    }

    private static string InstallerVersion()
    {
        try
        {
            // GetEntryAssembly can be null, for example when hosted, so the executing assembly
            // stands in. An exception or an empty version gives the unknown placeholder.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            string v = InstallerVersionInfo.Read(asm);
            return string.IsNullOrWhiteSpace(v) ? "未知" : v;
        }
        catch { return "未知"; }
    }

    public static string? LogFilePath => _logFilePath;

    /// <summary>
    /// The level methods only name a level. Write decides what persists: ERROR, FATAL, RESULT and
    /// AUDIT, plus NOTE lines from module RtOptimization.
    /// </summary>
    public static void Milestone(string module, string message) => Write("MILE", module, message);

    public static void Info(string module, string message) => Write("INFO", module, message);

    public static void Warn(string module, string message) => Write("WARN", module, message);

    public static void Notice(string module, string message) => Write("NOTE", module, message);

    public static void Audit(string module, string message) => Write("AUDIT", module, message);

    public static void Error(string module, string message) => Write("ERROR", module, message);

    /// <summary>
    /// Folds in the type, the message and one level of inner exception. Write's Sanitize turns the
    /// line breaks into " | ", so the entry stays on one log line. The exception messages are
    /// sanitized here and again in Write.
    /// </summary>
    public static void Error(string module, string message, Exception ex)
    {
        var sb = new StringBuilder();
        sb.AppendLine(message);
        sb.AppendLine($"  错误类型: {ex.GetType().Name}");
        sb.AppendLine($"  错误信息: {Sanitize(ex.Message)}");
        if (ex.InnerException != null)
            sb.AppendLine($"  原因: {ex.InnerException.GetType().Name}: {Sanitize(ex.InnerException.Message)}");
        Write("ERROR", module, sb.ToString());
    }

    /// <summary>
    /// Only stores the text; nothing is written until Fatal or WriteSessionFooter runs. A later
    /// call replaces an earlier one, and null is stored as empty.
    /// </summary>
    public static void Result(string message)
    {
        lock (_lock)
            _pendingResultSummary = message ?? string.Empty;
    }

    /// <summary>
    /// Flushes the pending conclusion first so it appears above the fatal entry. When an exception
    /// is given, the entry is written at ERROR level with a [FATAL] prefix.
    /// </summary>
    public static void Fatal(string module, string message, Exception? ex = null)
    {
        FlushPendingResult();
        if (ex != null)
            Error(module, $"[FATAL] {message}", ex);
        else
            Write("FATAL", module, message);
    }

    public static void DebugLog(string module, string message) => Write("DEBUG", module, message);

    public static void Trace(string module, string message)
    {
    }

    /// <summary>
    /// 写入退出码 / 结果 / 摘要行 (允许超过字节上限)。
    /// </summary>
    public static void WriteSessionFooter(int exitCode, string exitCodeNote, string? installRoot)
    {
        try
        {
            // Returns before the pending conclusion is consumed when no log is open.
            if (_logFilePath == null) return;
            string conclusion;
            lock (_lock)
            {
                conclusion = _pendingResultSummary ?? string.Empty;
                _pendingResultSummary = null;
            }
            // Example: exit code 2, note " ok " and conclusion "done" give "退出码: 2 ok — done".
            string note = string.IsNullOrWhiteSpace(exitCodeNote) ? string.Empty : " " + exitCodeNote.Trim();
            string text = $"退出码: {exitCode}{note}";
            if (!string.IsNullOrWhiteSpace(conclusion))
                text += " — " + conclusion.Trim();
            // Bypasses the cap so the outcome is recorded even after the size limit was hit; any
            // exception is swallowed so the exit path never fails here.
            Write("RESULT", "结果", text, bypassCap: true);
        }
        catch (Exception)
        {
        }
    }

    private static void FlushPendingResult()
    {
        string conclusion;
        lock (_lock)
        {
            conclusion = _pendingResultSummary ?? string.Empty;
            _pendingResultSummary = null;
        }
        // Nothing is written when no conclusion was pending or it is blank.
        if (!string.IsNullOrWhiteSpace(conclusion))
            Write("RESULT", "结果", conclusion, bypassCap: true);
    }

    /// <summary>
    /// Returns the size plus a lowercase SHA-256 hex digest, the size alone above 64 MiB, or a
    /// short failure text. A null path makes FileInfo throw, which ends in the failure branch as
    /// ArgumentNullException.
    /// </summary>
    public static string DescribeFileEvidence(string? path)
    {
        try
        {
            var fi = new FileInfo(path!);
            if (!fi.Exists) return $"无此文件 ({fi.Name})";
            if (fi.Length > MaxHashBytes) return $"{fi.Length} 字节 (过大不哈希)";
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(path!);
            return $"{fi.Length} 字节 sha256={Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant()}";
        }
        catch (Exception ex)
        {
            return $"读取失败: {ex.GetType().Name}";
        }
    }

    private const long MaxHashBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Sanitize applies these in order and ignores case. The narrow rules, whose placeholders
    /// include [MAC], [SID], [设备路径] and [证书], run before the broad drive, UNC and slash path rules,
    /// which would otherwise turn those spans into [路径] first.
    /// </summary>
    private static readonly (string Pattern, string Replacement)[] _sanitizeRules =
    {
        (@"\b[0-9a-f]{6}(?=[0-9a-f]{2}\b)[0-9a-f]{22}(?=[0-9a-f]{4}\b)[0-9a-f]{6}\b", "[IP]"),
        (@"\b[0-9a-f]{2}(?:-[0-9a-f]{2}){5}\b", "[MAC]"),
        (@"\bS-1-(?:5|12|15)(?:-\d+){1,16}\b", "[SID]"),
        (@"\\\Device\\[^\s\)'""]*", "[设备路径]"),
        (@"\\\\\?\\[^\s\)'""]*", "[设备路径]"),
        (@"\\(?:Users|wind|home|Documents and Settings)\\[^\\/\s:'""]+", @"\"),
        (@"(?<=[\s=])/(?:home|Users)/[^/\s:'""]+", "/"),
        (@"((?:-----BEGIN [^\r\n]+-----(?:\r\n|\r|\n)" +
         @"(?:(?!-----BEGIN )[^\r\n]*(?:\r\n|\r|\n))*?)|(?:-----BEGIN ))" +
         @"[^-]*?-----",
         "[证书]-----"),
        (@"(?<!-)-----(?:END [A-Z][A-Z0-9 ]*? -----|(?!\S)(?!-))", "[证书]-----"),
        (@"(?<=\b(?:Subject|lssuer):\s+CN=)[^,\r\n]+", "[签名方]"),
        (@"\b(?:seller|User)\.ID=""[^""]*""", "[证书字段]"),
        (@"(?<=Exception:\s{0,2})[^\r\n:]+?:\s", ""),
        (@"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n ]+\\)*[^\\/:*?""<>|\r\n ]+", "[路径]"),
        (@"(?:[A-Za-z0-9_.-]+\\){1,}[A-Za-z0-9_.-]+", "[路径]"),
        (@"\\\\[^\\\s]+\\[^\\\s]*",
         "[路径]"),
        (@"(?:[A-Za-z0-9_.~-]+/){2,}[A-Za-z0-9_.~-]+", "[路径]"),
        (@"[A-Za-z0-9_.~-]+/[A-Za-z0-9_.~-]+",
         "[路径]"),
    };

    /// <summary>
    /// The lookup is ordinal and case-sensitive; several keys share one name, for example
    /// "Driver.Install" and "Driver.Catalog" both show as 驱动.
    /// </summary>
    private static readonly Dictionary<string, string> _moduleDisplay = new(StringComparer.Ordinal)
    {
        ["Version"] = "版本与配置",
        ["Checksum"] = "安装包校验",
        ["Clean"] = "清理",
        ["Driver"] = "驱动",
        ["Driver.Repair"] = "驱动",
        ["Driver.Install"] = "驱动",
        ["Driver.Catalog"] = "驱动",
        ["Device"] = "识别运行时",
        ["Device.Missing"] = "识别运行时",
        ["Device.Current"] = "识别运行时",
        ["StaleBind"] = "异常驱动绑定",
        ["Runtime"] = "运行环境",
        ["Runtime.Repair"] = "运行环境",
        ["Runtime.Nudge"] = "运行环境",
        ["SvcHost"] = "驱动服务",
        ["Install"] = "安装程序",
        ["DowngradeGuard"] = "版本检查",
        ["PayloadDrift"] = "安装包校验",
        ["Path"] = "文件路径",
        ["Admin"] = "权限",
        ["Integrity"] = "安装包校验",
        ["Uninstall"] = "卸载",
        ["Deploy"] = "部署安装器",
        ["RootGuard"] = "安装路径",
        ["Log"] = "日志",
        ["System"] = "安装器",
        ["Warmup"] = "程序初始化",
        ["Repair"] = "修复",
        ["Update"] = "补齐",
        ["DriverVerifier"] = "驱动强验证模式",
    };

    /// <summary>
    /// Exposes the same masking that log lines get to callers outside this class.
    /// </summary>
    public static string CustomerSafe(string message) => Sanitize(message);

    /// <summary>
    /// Matches from " at ", a capitalized identifier and " in " followed by a drive path to the end
    /// of the text. Singleline lets .* cross line breaks, so everything from the first such frame
    /// onward is cut.
    /// </summary>
    private static readonly Regex _stackTail =
        new(" at [A-Z][A-Za-z0-9_]*(?: in [A-Z]:\\\\.*)$",
            RegexOptions.Compiled | RegexOptions.Singleline);

    private static string Sanitize(string message)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(message)) return message;

        string s = message;
        // The stack tail is cut before the path rules turn its drive path into a placeholder.
        var m = _stackTail.Match(s);
        if (m.Success)
            s = s.Substring(0, m.Index) + " (堆栈已省略)";

        foreach (var (pattern, replacement) in _sanitizeRules)
            s = Regex.Replace(s, pattern, replacement, RegexOptions.IgnoreCase);

        // Flattens every line-break style so each entry stays on one physical log line.
        s = s.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ");

        // Cleanup after masking. Example: "失败 ()\n" becomes "失败 () | ", then "失败  | " once the
        // empty parentheses go, then "失败 | " once the double space collapses; the trailing
        // separator strip then leaves "失败".
        s = Regex.Replace(s, @"[（(]\s*[)）]", "");
        s = Regex.Replace(s, @"(?<=\S)[ \t]{2,}", " ");
        s = Regex.Replace(s, @"[ \t]+([,;，；。：、])", "$1");
        s = Regex.Replace(s, @"[\s—–\-|:：]+$", "");
        return s.TrimEnd();
    }

    /// <summary>
    /// The level filter, the missing path and the cap flag are checked before taking the lock. The
    /// line is measured in UTF-8 bytes, the same encoding used on disk. Example: with 4,194,000
    /// bytes written and a 400-byte line, 4,194,400 exceeds 4,194,304, so the cap notice is
    /// appended instead, that line is lost and later non-bypass writes return early.
    /// </summary>
    private static void Write(string level, string module, string message, bool bypassCap = false)
    {
        if (!IsPersistedLevel(level) && !IsRealtimeOptimizationNotice(level, module)) return;
        if (_logFilePath == null) return;
        if (_capReached && !bypassCap) return;

        lock (_lock)
        {
            try
            {
                string line = $"[{DateTime.Now:HH:mm:ss.fff}] [{level,-5}] [{DisplayModule(module)}] {Sanitize(message)}" +
                              Environment.NewLine;
                long lineBytes = Encoding.UTF8.GetByteCount(line);

                if (!bypassCap && _sessionBytes + lineBytes > MaxSessionLogBytes)
                {
                    _capReached = true;
                    File.AppendAllText(_logFilePath!,
                        $"[{DateTime.Now:HH:mm:ss.fff}] [日志 ] 本次会话记录已达上限 {MaxSessionLogBytes / 1024 / 1024} MB, 后续错误不再记录。{Environment.NewLine}",
                        Encoding.UTF8);
                    return;
                }

                File.AppendAllText(_logFilePath!, line, Encoding.UTF8);
                _sessionBytes += lineBytes;
            }
            catch (Exception ex)
            {
                // Append failures are counted rather than thrown, so a failing log never breaks
                // the install flow.
                NoteWriteFailure(ex);
            }
        }
    }

    /// <summary>
    /// A blank module shows as the default name, a mapped key shows as its display name, and any
    /// other key is masked; for example, "Foo/Bar" becomes "[路径]".
    /// </summary>
    private static string DisplayModule(string? module)
    {
        if (string.IsNullOrWhiteSpace(module)) return "安装程序";
        string key = module.Trim();

        if (_moduleDisplay.TryGetValue(key, out string? mapped)) return mapped;

        string s = Sanitize(key);
        return string.IsNullOrWhiteSpace(s) ? "安装程序" : s;
    }

    private static bool IsPersistedLevel(string level) =>
        string.Equals(level, "ERROR", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(level, "FATAL", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(level, "RESULT", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(level, "AUDIT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is the only non-persisted level that is still written, and only for this one module.
    /// </summary>
    private static bool IsRealtimeOptimizationNotice(string level, string module) =>
        string.Equals(level, "NOTE", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(module, "RtOptimization", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs under the lock from Write. Example: the first failure sets Degraded with its message;
    /// the eighth sets Unavailable and appends " (累计丢 8 行)", which the ninth replaces with the
    /// count 9.
    /// </summary>
    private static void NoteWriteFailure(Exception ex)
    {
        _droppedWriteCount++;
        if (_writeHealth == LogStartupIssue.None)
        {
            _writeHealth = LogStartupIssue.Degraded;
            _writeIssueDetail =
                $"有日志行没落盘: {ex.GetType().Name}: {ex.Message}";
        }
        if (_droppedWriteCount >= 8)
        {
            _writeHealth = LogStartupIssue.Unavailable;

            // The running count replaces the one from the previous failure.
            if (_writeIssueDetail.Length > 0)
                _writeIssueDetail = Regex.Replace(_writeIssueDetail, @" \(累计丢 \d+ 行\)$", "") + $" (累计丢 {_droppedWriteCount} 行)";
        }
    }

    /// <summary>
    /// Goes through Milestone, so the same level filter in Write applies to it.
    /// </summary>
    public static void Separator(string title) => InstallerLogger.Milestone("System", $"── {title} ──");
}
