/*
 * Holds the install path, RtMasters and RtOptimize choice for the options page. Assigning State
 * seeds the path and RtMasters without overwriting user input, and ApplyToState copies all three
 * back. Next is enabled only when the environment check passed and the path has a root.
 */
using DXApplication1.Models;
using System.IO;

namespace DXApplication1.ViewModels
{
    internal class OptionsPageViewModel : IWizardPageViewModel
    {
        private string path;
        private InstallState state;

        public InstallState State
        {
            get => state;
            set
            {
                state = value;
                if (value != null)
                {
                    // 若 Path 为空才用推荐路径预填; 用户已输入则保留不覆盖.
                    if (string.IsNullOrEmpty(path))
                        path = value.InstallPath ?? string.Empty;
                    // 若 RtMasters 仍是默认 1 (未显式设置), 采用 State 的推荐值.
                    if (RtMasters == 1 && value.RtMasters > 0)
                        RtMasters = value.RtMasters;
                }
            }
        }

        /// <summary>
        /// Null is stored as empty, so a cleared path counts as unset and is refilled from the next
        /// State assigned.
        /// </summary>
        public string Path { get => path; set => path = value ?? string.Empty; }

        /// <summary>
        /// The value 1 doubles as "not set": a later State replaces a 1 with its own positive value
        /// but keeps any other number.
        /// </summary>
        public int RtMasters { get; set; } = 1;

        public bool RunRtOptimize { get; set; }

        // 环境校验结果 (实时驱动视图)
        public bool EnvironmentOk { get; set; }

        // 目录通过校验才允许 "下一步"
        public bool IsComplete
        {
            get
            {
                if (!EnvironmentOk || string.IsNullOrWhiteSpace(Path))
                    return false;
                try
                {
                    // Example: "C:\Apps" has root "C:\" and passes, while a relative "Apps" has an
                    // empty root and fails; a path that makes GetPathRoot throw also fails.
                    return !string.IsNullOrEmpty(System.IO.Path.GetPathRoot(Path.Trim()));
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool CanReturn => true;

        // 快照到向导状态.
        public void ApplyToState()
        {
            // With no State, nothing is written and the edits stay only in this model.
            if (State == null) return;
            State.InstallPath = Path;
            State.RtMasters = RtMasters;
            State.RunRtOptimize = RunRtOptimize;
        }
    }
}
