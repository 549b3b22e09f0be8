/*
 * Option-key constants shared by installers, each equal to its own name through nameof, so
 * renaming a constant also changes the key string read and written.
 */
namespace Belrotec.LogiMaster.Deploy.Installers;

/// <summary>
/// 安装器参数键约定。
/// 任何安装器读写参数都走这些常量，避免 "Password" 散落成各处魔法串。
/// </summary>
public static class InstallOptionKeys
{
    public const string Password = nameof(Password);
    public const string Port = nameof(Port);
    public const string DataDir = nameof(DataDir);
    public const string InstallDir = nameof(InstallDir);
    public const string ContainerName = nameof(ContainerName);   // 容器名
    public const string OpenFirewall = nameof(OpenFirewall);    // 是否开防火墙入站
    public const string LowerCaseTableNames = nameof(LowerCaseTableNames); // MySQL 专属：表名大小写模式
    public const string MaxMemory = nameof(MaxMemory);               // Redis 专属：内存上限
}
