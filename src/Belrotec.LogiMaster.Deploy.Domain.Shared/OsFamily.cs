/*
 * Target host operating system family, either Windows or Linux.
 */
namespace Belrotec.LogiMaster.Deploy;

public enum OsFamily
{
    Windows,
    Linux,
}
