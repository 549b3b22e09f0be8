/*
 * Backs a server editing form. It holds connection, authentication, deployment and prerequisite
 * settings as observable properties, and ToInput turns them into a SaveServerInput. On anything
 * but Linux, ToInput forces ServiceHost to Native and drops the hidden Docker option. It saves
 * only the selected visible prerequisites. The constructor starts with one default option per
 * Prerequisite value, and From copies a ServerDto onto a new instance, then reloads the options
 * and sets ServiceHost. Connection tests and prerequisite checks go through delegates passed in at
 * construction, each called with ToInput(null).
 */
namespace Belrotec.LogiMaster.Deploy.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Projects;

/// <summary>
/// 服务器编辑视图模型的实现。
/// </summary>
public partial class ServerEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Called only by TestConnectionAsync. While it is null, CanTest is false and the test command
    /// returns at once.
    /// </summary>
    private readonly Func<SaveServerInput, Task<Environments.OsInfoDto>>? _tester;
    /// <summary>
    /// EditPrerequisite wraps this into a one-argument check bound to the form's current connection
    /// values. While it is null, the editor gets no check function.
    /// </summary>
    private readonly Func<SaveServerInput, ServerPrerequisiteDto, Task<Environments.ServiceCheckDto>>? _checker;
    /// <summary>
    /// Returns true when the user accepts the edits, which decides whether the draft is copied back
    /// onto the option.
    /// </summary>
    private readonly Func<PrerequisiteEditorViewModel, bool>? _showEditor;
    /// <summary>
    /// Never null after construction, so callers can use it without checking.
    /// </summary>
    private readonly Func<Exception, string> _describeError;

    /// <summary>服务器编辑页中可逐项修改的环境条目。</summary>
    public ObservableCollection<PrerequisiteOption> Prerequisites { get; } = [];

    /// <summary>可选操作系统列表。</summary>
    public IReadOnlyList<OsFamily> OsFamilies { get; } = Enum.GetValues<OsFamily>();

    /// <summary>可选远程连接方式列表。</summary>
    public IReadOnlyList<ChannelKind> ChannelKinds { get; } = Enum.GetValues<ChannelKind>();

    /// <summary>可选认证方式列表。</summary>
    public IReadOnlyList<AuthKind> AuthKinds { get; } = Enum.GetValues<AuthKind>();

    /// <summary>可选服务配置位置列表。</summary>
    public IReadOnlyList<ServiceHostKind> ServiceHostKinds { get; } = Enum.GetValues<ServiceHostKind>();

    /// <summary>初始化服务器编辑视图模型。</summary>
    public ServerEditorViewModel(
        Localization.Loc loc,
        Func<SaveServerInput, Task<Environments.OsInfoDto>>? tester = null,
        Func<SaveServerInput, ServerPrerequisiteDto, Task<Environments.ServiceCheckDto>>? checker = null,
        Func<PrerequisiteEditorViewModel, bool>? showEditor = null,
        Func<Exception, string>? describeError = null)
        : base(loc)
    {
        _tester = tester;
        _checker = checker;
        _showEditor = showEditor;
        // GetBaseException walks the InnerException chain, so a wrapped error shows the innermost
        // message.
        _describeError = describeError ?? (static ex => ex.GetBaseException().Message);

        // With no saved data, every Prerequisite kind gets an option on its own defaults, so a new
        // server form lists all of them.
        LoadPrerequisites([]);
    }

    /// <summary>可安装软件按当前系统类型过滤后的编辑条目。</summary>
    public IEnumerable<PrerequisiteOption> VisiblePrerequisites =>
        Prerequisites.Where(p => p.Kind != Prerequisite.Docker || Os == OsFamily.Linux);

    /// <summary>按全部软件类型刷新可安装软件条目，并保留已存在的自定义内容。</summary>
    private void LoadPrerequisites(IEnumerable<ServerPrerequisiteDto> existing)
    {
        // ToDictionary throws if existing holds two entries of the same Kind.
        var existingByKind = existing.ToDictionary(p => p.Kind, p => p);
        // The list is rebuilt from new option objects. Options that were taken from it earlier no
        // longer belong to Prerequisites.
        Prerequisites.Clear();
        // Options follow the enum's declaration order, not the order of the saved entries.
        foreach (var kind in Enum.GetValues<Prerequisite>())
        {
            // There is exactly one option per kind. A kind without saved data gets null and
            // starts from the option's own defaults.
            Prerequisites.Add(new PrerequisiteOption(kind, existingByKind.GetValueOrDefault(kind)));
        }

        // VisiblePrerequisites is computed with no backing field, so its change notice has to be
        // raised by hand.
        OnPropertyChanged(nameof(VisiblePrerequisites));
    }

    /// <summary>是否具备测试连接的条件（连接器可用且不在测试中）。</summary>
    public bool CanTest => _tester != null && !IsTesting;

    /// <summary>查看并修改某一软件的安装命令。</summary>
    [RelayCommand]
    private void EditPrerequisite(PrerequisiteOption? option)
    {
        // A null command parameter or a missing dialog callback makes the command do nothing.
        if (option == null || _showEditor == null)
        {
            return;
        }

        // ToInput(null) runs at each check, not when the editor opens. Each check therefore uses
        // whatever host and credentials the form holds at that moment, with empty ComponentUrls
        // and Containers.
        var checkAsync = _checker == null
            ? null
            : new Func<ServerPrerequisiteDto, Task<Environments.ServiceCheckDto>>(dto => _checker(ToInput(null), dto));
        PrerequisiteEditorViewModel editor = new(L, option, checkAsync, _describeError);
        // When the dialog returns false, the option stays as it was and only the editor's draft
        // held the changes.
        if (_showEditor(editor))
        {
            option.CopyFrom(editor.Draft);
        }
    }

    /// <summary>
    /// Null for a new server. From copies dto.Id, and ToInput passes the value through unchanged.
    /// </summary>
    [ObservableProperty]
    private Guid? _id;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private OsFamily _os = OsFamily.Linux;

    /// <summary>
    /// Example: switching from Linux to Windows with DeployRoot "/opt/logimaster" turns it into
    /// "D:/logimaster". A root of "/srv/app" stays, and a blank root takes the new side's default.
    /// </summary>
    partial void OnOsChanged(OsFamily value)
    {
        OnPropertyChanged(nameof(IsLinux));
        OnPropertyChanged(nameof(VisiblePrerequisites));
        // 切换操作系统时，仅当部署目录仍是某一侧默认值才跟着切换，不覆盖用户已改的值。
        if (string.IsNullOrWhiteSpace(DeployRoot) ||
            DeployRoot is "/opt/logimaster" or "D:/logimaster")
        {
            DeployRoot = value == OsFamily.Windows ? "D:/logimaster" : "/opt/logimaster";
        }
    }

    [ObservableProperty]
    private ChannelKind _channel = ChannelKind.Ssh;

    /// <summary>
    /// IsSsh is derived from Channel and has no notice of its own.
    /// </summary>
    partial void OnChannelChanged(ChannelKind value) => OnPropertyChanged(nameof(IsSsh));

    [ObservableProperty]
    private string _host = string.Empty;

    /// <summary>
    /// Port stays as it is when Channel changes.
    /// </summary>
    [ObservableProperty]
    private int _port = DeployConsts.DefaultSshPort;

    [ObservableProperty]
    private string _userName = "root";

    [ObservableProperty]
    private AuthKind _auth = AuthKind.Password;

    /// <summary>
    /// Both auth flags read Auth, so both need a notice whenever it changes.
    /// </summary>
    partial void OnAuthChanged(AuthKind value)
    {
        OnPropertyChanged(nameof(IsPasswordAuth));
        OnPropertyChanged(nameof(IsPrivateKeyAuth));
    }

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _privateKeyPath = string.Empty;

    [ObservableProperty]
    private string _privateKeyPassphrase = string.Empty;

    /// <summary>
    /// Matches the Linux default because Os starts as Linux.
    /// </summary>
    [ObservableProperty]
    private string _deployRoot = "/opt/logimaster";

    /// <summary>
    /// From turns a blank saved name into "Production", but setting the property directly can still
    /// leave it blank.
    /// </summary>
    [ObservableProperty]
    private string _appSettingsName = "Production";

    [ObservableProperty]
    private bool _useSudo;

    [ObservableProperty]
    private ServiceHostKind _serviceHost = ServiceHostKind.Native;

    /// <summary>
    /// The generated hook runs only when the value actually changes.
    /// </summary>
    partial void OnServiceHostChanged(ServiceHostKind value)
    {
        // 选用 Docker 托管服务时，预选 Docker 这项配置。
        if (value == ServiceHostKind.Docker)
        {
            var docker = Prerequisites.FirstOrDefault(p => p.Kind == Prerequisite.Docker);
            // This only selects. Switching ServiceHost away from Docker never clears the Docker
            // selection.
            if (docker != null && !docker.IsSelected)
            {
                docker.IsSelected = true;
            }
        }
    }

    [ObservableProperty]
    private bool _isTesting;

    /// <summary>
    /// CanTest reads IsTesting, so the binding has to hear about each flip.
    /// </summary>
    partial void OnIsTestingChanged(bool value) => OnPropertyChanged(nameof(CanTest));

    [ObservableProperty]
    private string _testResult = string.Empty;

    [ObservableProperty]
    private bool _isTestFailed;

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // Validation runs before IsTesting is set. A validation error is shown without the form
        // ever entering the testing state.
        if (_tester == null || !ValidateConnection())
        {
            return;
        }

        // Setting this makes CanTest false until the finally block, which keeps a second test from
        // starting while one is in flight.
        IsTesting = true;
        IsTestFailed = false;
        TestResult = L["Server.Testing"];
        try
        {
            var info = await _tester(ToInput(null));
            // The format string takes five placeholders: name, version, architecture, host name
            // and user, in that order.
            TestResult = string.Format(L["Server.ConnectionOk"], info.Name, info.Version, info.Arch, info.Hostname, info.User);
        }
        catch (Exception ex)
        {
            IsTestFailed = true;
            // The exception is shown and not rethrown, so the command always completes normally.
            TestResult = _describeError(ex);
        }
        finally
        {
            // Runs on success and failure alike, so CanTest comes back true either way.
            IsTesting = false;
        }
    }

    /// <summary>校验可在保存前检测出的配置错误。</summary>
    public bool ValidateConnection()
    {
        string? error = null;
        // Only SSH with private-key auth is checked. Every other combination passes.
        if (IsSsh && IsPrivateKeyAuth)
        {
            if (string.IsNullOrWhiteSpace(PrivateKeyPath))
            {
                error = L["Server.PrivateKeyRequired"];
            }
            else if (!System.IO.File.Exists(PrivateKeyPath.Trim()))
            {
                // The path is trimmed for File.Exists and for the message, while ToInput sends
                // PrivateKeyPath untrimmed.
                error = string.Format(L["Server.PrivateKeyNotFound"], PrivateKeyPath.Trim());
            }
        }

        if (error is null)
        {
            return true;
        }

        // A failed check reuses the test result fields. A passing check leaves them alone, so an
        // earlier message stays on screen.
        IsTestFailed = true;
        TestResult = error;
        return false;
    }

    public bool IsSsh => Channel == ChannelKind.Ssh;
    public bool IsPasswordAuth => Auth == AuthKind.Password;
    public bool IsPrivateKeyAuth => Auth == AuthKind.PrivateKey;
    public bool IsLinux => Os == OsFamily.Linux;

    /// <summary>从 dto（编辑模式）填充 ViewModel。</summary>
    /// <param name="dto">服务配置对象</param>
    /// <param name="loc">本地化服务</param>
    /// <param name="tester">测试连接的回调</param>
    /// <param name="checker">检查软件是否已安装的回调</param>
    /// <param name="showEditor">编辑安装命令的回调</param>
    /// <param name="describeError">获取异常显示消息的回调</param>
    public static ServerEditorViewModel From(
        ServerDto dto,
        Localization.Loc loc,
        Func<SaveServerInput, Task<Environments.OsInfoDto>>? tester = null,
        Func<SaveServerInput, ServerPrerequisiteDto, Task<Environments.ServiceCheckDto>>? checker = null,
        Func<PrerequisiteEditorViewModel, bool>? showEditor = null,
        Func<Exception, string>? describeError = null)
    {
        // Initializer setters run after the constructor and fire the change hooks. Os fires first
        // and may rewrite DeployRoot, but DeployRoot is assigned later, so the saved value wins.
        ServerEditorViewModel vm = new(loc, tester, checker, showEditor, describeError)
        {
            Id = dto.Id,
            Name = dto.Name,
            Os = dto.Os,
            Channel = dto.Channel,
            Host = dto.Host,
            Port = dto.Port,
            UserName = dto.UserName,
            Auth = dto.Auth,
            Password = dto.Password ?? string.Empty,
            PrivateKeyPath = dto.PrivateKeyPath ?? string.Empty,
            PrivateKeyPassphrase = dto.PrivateKeyPassphrase ?? string.Empty,
            DeployRoot = dto.DeployRoot,
            UseSudo = dto.UseSudo,
            AppSettingsName = string.IsNullOrWhiteSpace(dto.AppSettingsName) ? "Production" : dto.AppSettingsName,
        };
        vm.LoadPrerequisites(dto.Prerequisites);
        // Must follow LoadPrerequisites. Setting Docker selects the Docker option, and a later
        // LoadPrerequisites would clear and rebuild the list, dropping that selection. When
        // dto.ServiceHost equals the default Native, no change fires and the loaded selection
        // stands.
        vm.ServiceHost = dto.ServiceHost;
        // The returned instance keeps the delegates, so its commands work against the same
        // services as a newly built editor.
        return vm;
    }

    /// <summary>转换为保存输入。</summary>
    public SaveServerInput ToInput(ServerDto? existing) => new()
    {
        Id = Id,
        Name = Name,
        Os = Os,
        Channel = Channel,
        Host = Host,
        Port = Port,
        UserName = UserName,
        Auth = Auth,
        Password = Password,
        PrivateKeyPath = PrivateKeyPath,
        PrivateKeyPassphrase = PrivateKeyPassphrase,
        DeployRoot = DeployRoot,
        UseSudo = UseSudo,
        ServiceHost = Os == OsFamily.Linux ? ServiceHost : ServiceHostKind.Native,
        AppSettingsName = AppSettingsName,
        Prerequisites = [.. VisiblePrerequisites.Where(p => p.IsSelected).Select(p => p.ToDto())],
        ComponentUrls = existing?.ComponentUrls ?? [],
        // 容器名固定，沿用即可，无需让用户单独维护。
        Containers = existing?.Containers ?? [],
    };
}
