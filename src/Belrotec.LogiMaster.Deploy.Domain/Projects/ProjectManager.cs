/*
 * Holds the domain rules for projects and the servers and components inside them, plus the
 * business exceptions those rules raise, each with an error code and sometimes the offending
 * value. ProjectManager normalizes a project code and checks it against the store before creating
 * a project. It also adds or replaces components and servers in a project's lists after validating
 * them. Validation runs before a list changes, so a rejected component or server leaves the
 * project as it was. ValidateServer also rewrites DeployRoot and AppSettingsName to their
 * normalized forms on the entry it checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Services;

namespace Belrotec.LogiMaster.Deploy.Projects;

/// <summary>
/// Connection settings for one database; Port has no default and stays 0 until set, and Password
/// may be null.
/// </summary>
public class DatabaseConnection
{
    public string Host { get; set; } = "127.0.0.1";

    public int Port { get; set; }

    public string Database { get; set; } = string.Empty;

    public string User { get; set; } = string.Empty;

    public string? Password { get; set; }
}

public class ProjectCodeAlreadyExistsException : BusinessException
{
    public ProjectCodeAlreadyExistsException(string code)
        : base("Deploy:Project:0001")
    {
        WithData("Code", code);
    }
}

public class ProjectNotFoundException : BusinessException
{
    public ProjectNotFoundException()
        : base("Deploy:Project:0002")
    {
    }
}

public class ProjectNoComponentException : BusinessException
{
    public ProjectNoComponentException()
        : base("Deploy:Project:0003")
    {
    }
}

public class ServerNotFoundException : BusinessException
{
    public ServerNotFoundException()
        : base("Deploy:Server:0001")
    {
    }
}

public class ServerDeployRootInvalidException : BusinessException
{
    public ServerDeployRootInvalidException(string deployRoot)
        : base("Deploy:Server:0002")
    {
        WithData("DeployRoot", deployRoot);
    }
}

public class ServerAppSettingsNameInvalidException : BusinessException
{
    public ServerAppSettingsNameInvalidException(string name)
        : base("Deploy:Server:0003")
    {
        WithData("Name", name);
    }
}

public class ProjectInvalidCodeException : BusinessException
{
    public ProjectInvalidCodeException(string code)
        : base("Deploy:Project:0004")
    {
        WithData("Code", code);
    }
}

public class ProjectManager : DomainService
{
    private readonly IProjectStore _store;
    private readonly Volo.Abp.Guids.IGuidGenerator _guidGenerator;

    public ProjectManager(IProjectStore store, Volo.Abp.Guids.IGuidGenerator guidGenerator)
    {
        _store = store;
        _guidGenerator = guidGenerator;
    }

    /// <summary>创建项目（规范化编码 + 唯一性校验）。</summary>
    public virtual async Task<Project> CreateAsync(
        string code,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        // Uniqueness is checked on the normalized code, so ' Shop ' and 'shop' collide; the
        // display name is only trimmed.
        code = NormalizeCode(code);

        var existing = await _store.FindByCodeAsync(code, cancellationToken);
        if (existing is not null)
        {
            throw new ProjectCodeAlreadyExistsException(code);
        }

        return new Project(_guidGenerator.Create(), code, displayName.Trim());
    }

    /// <summary>规范化编码：小写字母、数字与连字符，首位字母，2-32 位。</summary>
    public static readonly System.Text.RegularExpressions.Regex CodeRegex =
        new("^[a-z][a-z0-9-]{1,31}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Accepts an absolute forward-slash path: a drive letter and ':/', or a leading '/', followed
    /// by letters, digits, '_', '.', '/' and '-'. Spaces and other characters are rejected.
    /// </summary>
    public static readonly System.Text.RegularExpressions.Regex DeployRootRegex =
        new("^(?:[A-Za-z]:/|/)[A-Za-z0-9_./-]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The name must start with a letter or digit, followed by letters, digits, '_', '.' or '-'.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AppSettingsNameRegex =
        new("^[A-Za-z0-9][A-Za-z0-9_.-]*$");

    public virtual string NormalizeCode(string code)
    {
        // ' My-App ' becomes 'my-app' and passes, while '1app', 'a' and 'my_app' fail; the
        // exception carries the input as given, not the lowered form.
        var normalized = (code ?? string.Empty).Trim().ToLowerInvariant();
        if (!CodeRegex.IsMatch(normalized))
        {
            throw new ProjectInvalidCodeException(code ?? string.Empty);
        }
        return normalized;
    }

    /// <summary>加入或覆盖一个组件。</summary>
    public virtual ComponentDefinition AddComponent(Project project, ComponentDefinition component)
    {
        // A caller-supplied id means "replace the component with this id"; Guid.Empty means a new
        // component.
        if (component.Id == Guid.Empty)
        {
            component.Id = _guidGenerator.Create();
        }
        component.Name = component.Name.Trim().ToLowerInvariant();

        // 服务名与组件名不得重复
        ValidateComponents(project.Components
            .Where(c => c.Id != component.Id)
            .Append(component)
            .ToList());

        // Remove-then-add means a replaced component moves to the end of the list.
        project.Components.RemoveAll(c => c.Id == component.Id);
        project.Components.Add(component);
        return component;
    }

    /// <summary>添加服务器。</summary>
    public virtual ServerEntry AddServer(Project project, ServerEntry server)
    {
        if (server.Id == Guid.Empty)
        {
            server.Id = _guidGenerator.Create();
        }
        // Validation runs before the list changes and may rewrite DeployRoot and AppSettingsName
        // on the passed entry.
        ValidateServer(server);
        project.Servers.RemoveAll(s => s.Id == server.Id);
        project.Servers.Add(server);
        return server;
    }

    /// <summary>服务器契约校验：部署根须为绝对路径。</summary>
    public virtual void ValidateServer(ServerEntry server)
    {
        // Backslashes become slashes and trailing slashes are dropped, so 'D:\apps\shop\' becomes
        // 'D:/apps/shop'. A bare '/' trims to an empty string and 'C:/' to 'C:', so both then fail
        // the regex.
        server.DeployRoot = (server.DeployRoot ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/');
        if (!DeployRootRegex.IsMatch(server.DeployRoot))
        {
            throw new ServerDeployRootInvalidException(server.DeployRoot);
        }

        if (server.Channel == ChannelKind.Ssh && string.IsNullOrWhiteSpace(server.Host))
        {
            throw new ServerDeployRootInvalidException(server.DeployRoot); // 主机必填（SSH 模式）
        }

        // Stores the effective name, so a blank value is saved as Production before the check.
        server.AppSettingsName = server.EffectiveAppSettingsName;
        if (!AppSettingsNameRegex.IsMatch(server.AppSettingsName))
        {
            throw new ServerAppSettingsNameInvalidException(server.AppSettingsName);
        }
    }

    /// <summary>校验项目下组件集合：服务名重复/组件名重复拒绝保存。</summary>
    public virtual void ValidateComponents(IReadOnlyCollection<ComponentDefinition> components)
    {
        // Service names are compared only for service components with a non-blank name; both this
        // check and the name check ignore case.
        var dupService = components
            .Where(c => c.IsService && !string.IsNullOrWhiteSpace(c.ServiceName))
            .GroupBy(c => c.ServiceName!, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        var dupName = components
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        // If both kinds of duplicate exist, the duplicate service name is the one reported.
        if (dupService is not null || dupName is not null)
        {
            throw new BusinessException("Deploy:Package:0006")
                .WithData("Component", dupService?.Key ?? dupName!.Key);
        }
    }
}
