/*
 * Two view models for editing one server software prerequisite. PrerequisiteOption holds one row's
 * selection flag and editable text fields, seeded from a saved DTO or the kind's defaults, and
 * turns them back into a ServerPrerequisiteDto through ToDto. PrerequisiteEditorViewModel builds a
 * separate Draft row from a source row, and its check command sends the draft's DTO to an optional
 * delegate. The outcome is written into the draft's CheckResult and IsCheckFailed. Change hooks
 * raise notifications for the computed Summary, CanEdit and CanCheck properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Environments;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.ViewModels
{
    /// <summary>
    /// 「软件环境」单项配置行 —— 复选框 + 该项的输入区。
    /// </summary>
    public sealed partial class PrerequisiteOption : ObservableObject
    {
        /// <summary>
        /// A null existing means the kind is not configured yet, so IsSelected starts false and the
        /// fields come from DefaultFor. Each value falls back from existing to default to empty
        /// string, so no text field is null. Password and Database never take defaults.
        /// </summary>
        public PrerequisiteOption(Prerequisite kind, ServerPrerequisiteDto existing)
        {
            Kind = kind;
            IsSelected = existing is not null;

            HasVersion = ServerPrerequisite.HasVersion(kind);
            HasInstallDir = ServerPrerequisite.HasInstallDir(kind);
            HasEndpoint = ServerPrerequisite.HasEndpoint(kind);
            HasUser = ServerPrerequisite.HasUser(kind);
            HasDatabase = ServerPrerequisite.HasDatabase(kind);

            var defaults = ServerPrerequisite.DefaultFor(kind);
            _version = existing?.Version ?? defaults.Version ?? string.Empty;
            _installDir = existing?.InstallDir ?? defaults.InstallDir ?? string.Empty;
            _host = existing?.Host ?? defaults.Host ?? string.Empty;
            // Port is kept as text for binding; with no existing port and a default of 80, the
            // field becomes "80".
            _port = (existing?.Port ?? defaults.Port)?.ToString() ?? string.Empty;
            _user = existing?.User ?? defaults.User ?? string.Empty;
            _password = existing?.Password ?? string.Empty;
            _database = existing?.Database ?? string.Empty;
        }

        public Prerequisite Kind { get; }

        /// <summary>可选的 .NET 运行时版本。</summary>
        public IReadOnlyList<string> RuntimeVersions => DeployConsts.SupportedDotnetRuntimeVersions;

        /// <summary>这一项是否带版本 —— 仅 .NET 运行时。</summary>
        public bool HasVersion { get; }

        /// <summary>这一项是否带安装目录。</summary>
        public bool HasInstallDir { get; }

        public bool HasEndpoint { get; }

        public bool HasUser { get; }

        public bool HasDatabase { get; }

        /// <summary>选中后才出「详细参数」（未装过则带着可改的默认值）。</summary>
        public bool CanEdit => IsSelected && (HasVersion || HasInstallDir || HasEndpoint);

        /// <summary>卡片上的一行概要。</summary>
        public string Summary
        {
            get
            {
                if (!IsSelected)
                    return string.Empty;
                // Install-dir kinds join the version, only when the kind has one, with the
                // directory and skip empty parts. A version of "8.0" and a directory of "/opt/app"
                // give "8.0 · /opt/app".
                if (HasInstallDir)
                    return string.Join(" · ", new[] { HasVersion ? Version : null, InstallDir }
                        .Where(s => !string.IsNullOrEmpty(s))) ;
                if (!HasEndpoint)
                    return string.Empty;
                // Endpoint kinds always show Host:Port, then the user and database only when the
                // kind supports them and they are non-empty. The password is never shown.
                return string.Join(" · ", new[] { $"{Host}:{Port}", HasUser ? User : null,
                        HasDatabase && Database.Length > 0 ? Database : null }
                    .Where(s => !string.IsNullOrEmpty(s)));
            }
        }

        /// <summary>把另一行的取值抄过来 —— 编辑抽屉取消时还原用。</summary>
        public void CopyFrom(PrerequisiteOption other)
        {
            // Values are copied through the properties, so change notifications fire. IsSelected
            // and Kind are not copied.
            Version = other.Version;
            InstallDir = other.InstallDir;
            Host = other.Host;
            Port = other.Port;
            User = other.User;
            Password = other.Password;
            Database = other.Database;
            CheckResult = other.CheckResult;
            IsCheckFailed = other.IsCheckFailed;
        }

        /// <summary>
        /// Fields the kind does not support, and blank text, become null. Text is trimmed except
        /// Password, which is kept as typed. A Port that fails int.TryParse, such as "abc", becomes
        /// null.
        /// </summary>
        public ServerPrerequisiteDto ToDto() => new()
        {
            Kind       = Kind,
            InstallDir = HasInstallDir && !string.IsNullOrWhiteSpace(InstallDir) ? InstallDir.Trim() : null,
            Version    = HasVersion && !string.IsNullOrWhiteSpace(Version) ? Version.Trim() : null,
            Host       = HasEndpoint && !string.IsNullOrWhiteSpace(Host) ? Host.Trim() : null,
            Port       = HasEndpoint && int.TryParse(Port, out var port) ? port : null,
            User       = HasUser && !string.IsNullOrWhiteSpace(User) ? User.Trim() : null,
            Password   = HasEndpoint && Password.Length > 0 ? Password : null,
            Database   = HasDatabase && !string.IsNullOrWhiteSpace(Database) ? Database.Trim() : null,
        };

        [ObservableProperty] private bool _isSelected;
        [ObservableProperty] private string _installDir = string.Empty;
        [ObservableProperty] private string _host = string.Empty;
        [ObservableProperty] private string _port = string.Empty;
        [ObservableProperty] private string _user = string.Empty;
        [ObservableProperty] private string _password = string.Empty;
        [ObservableProperty] private string _database = string.Empty;
        [ObservableProperty] private string _version = string.Empty;
        [ObservableProperty] private string _checkResult = string.Empty;
        [ObservableProperty] private bool _isCheckFailed;

        /// <summary>
        /// CanEdit and Summary are computed, so they need explicit notifications whenever one of
        /// their inputs changes.
        /// </summary>
        partial void OnIsSelectedChanged(bool value)
        {
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(Summary));
        }

        partial void OnInstallDirChanged(string value) => OnPropertyChanged(nameof(Summary));

        partial void OnHostChanged(string value) => OnPropertyChanged(nameof(Summary));

        partial void OnPortChanged(string value) => OnPropertyChanged(nameof(Summary));

        partial void OnUserChanged(string value) => OnPropertyChanged(nameof(Summary));

        partial void OnDatabaseChanged(string value) => OnPropertyChanged(nameof(Summary));

        partial void OnVersionChanged(string value) => OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// 「软件环境」详细弹窗的数据区 —— 改一个单项的配置，带检测。
    /// </summary>
    public partial class PrerequisiteEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// When this is null, CheckAsync returns at once and CanCheck is false.
        /// </summary>
        private readonly Func<ServerPrerequisiteDto, Task<ServiceCheckDto>>? _check;
        private readonly Func<Exception, string> _describeError;

        public PrerequisiteEditorViewModel(
            Loc loc,
            PrerequisiteOption source,
            Func<ServerPrerequisiteDto, Task<ServiceCheckDto>>? check,
            Func<Exception, string>? describeError = null)
            : base(loc)
        {
            _check = check;
            // The default message comes from the innermost exception.
            _describeError = describeError ?? (ex => ex.GetBaseException().Message);

            // 单开一行 —— 直接改 source 的话，取消就没法还原了
            Draft = new PrerequisiteOption(source.Kind, source.ToDto()) { IsSelected = true };
            // ToDto turns blank values into null, and the constructor then fills those from the
            // defaults. Copying the raw strings afterwards keeps exactly what the source row held.
            Draft.CopyFrom(source);
            // Clears the copied check outcome, so the editor opens without an earlier result.
            Draft.CheckResult = string.Empty;
            Draft.IsCheckFailed = false;

            // The localized format receives the kind as its first argument.
            Title = string.Format(L["Prereq.EditorTitle"], source.Kind);
        }

        public PrerequisiteOption Draft { get; }

        public string Title { get; }

        [ObservableProperty] private bool _isChecking;

        /// <summary>没给检查委托、或这一项压根不连网时 —— 「检测」按钮不出来。</summary>
        public bool CanCheck => _check is not null && Draft.HasEndpoint && !IsChecking;

        /// <summary>
        /// CanCheck depends on IsChecking, so the button state follows a running check.
        /// </summary>
        partial void OnIsCheckingChanged(bool value) => OnPropertyChanged(nameof(CanCheck));

        [RelayCommand]
        private async Task CheckAsync()
        {
            if (_check is null)
                return;

            // Setting this first makes CanCheck false for the whole await, which keeps a second
            // check from starting.
            IsChecking = true;
            Draft.IsCheckFailed = false;
            Draft.CheckResult = string.Format(L["Prereq.Checking"], Draft.Kind);
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the draft's bound
                // properties are updated there.
                var result = await _check(Draft.ToDto()).ConfigureAwait(true);
                // The check counts as failed when the service is unreachable or authentication is
                // explicitly false. A null IsAuthenticated does not count as failure.
                Draft.IsCheckFailed = !result.IsReachable || result.IsAuthenticated == false;
                Draft.CheckResult = result.Detail;
            }
            catch (Exception ex)
            {
                // Exceptions become text in the draft instead of leaving the command.
                Draft.IsCheckFailed = true;
                Draft.CheckResult = _describeError(ex);
            }
            finally
            {
                // This runs on success and on failure, so the button always comes back.
                IsChecking = false;
            }
        }
    }
}
