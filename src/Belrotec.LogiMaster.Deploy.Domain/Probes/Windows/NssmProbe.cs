/*
 * Checks for NSSM at the layout's executable path. If present, it runs the version command through
 * cmd.exe with stderr merged and prefixes the output with FOUND|, so Parse can tell it apart from
 * the MISSING marker. Reading the version out of that text is left to NssmOutputSanitizer.
 */
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Parsing;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Windows;

/// <summary>NSSM 探测(Windows,只读):检查约定路径上的可执行文件是否存在,并解析其版本。</summary>
[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class NssmProbe : ScriptProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.Nssm;
    public override OsFamily Family => OsFamily.Windows;

    protected override string BuildScript(CommandContext context)
    {
        // 只读:用 LiteralPath 检查反斜杠路径;
        // 缺失时输出固定的 MISSING 标记。
        var path = context.Platform.Quote(context.Layout.NssmExecutable.Replace('/', '\\'));
        return $"if (Test-Path -LiteralPath {path}) {{ $out = cmd.exe /c ('\"' + {path} + '\" version 2>&1') | " +
               $"Out-String; Write-Output ('FOUND|' + $out) }} else {{ Write-Output 'MISSING' }}";
    }

    protected override ProbeResult Parse(string stdout, CommandContext context)
    {
        if (!stdout.StartsWith("FOUND"))
        {
            return ProbeResult.Missing(Prerequisite);
        }

        var version = NssmOutputSanitizer.ExtractVersion(stdout);
        // The install path is the layout path as configured, not the backslash form used in the
        // script.
        return ProbeResult.Installed(Prerequisite, version, installPath: context.Layout.NssmExecutable);
    }
}
