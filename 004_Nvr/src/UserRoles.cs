namespace Nvr;

/// <summary>Which roles may change the NVR's cameras, users and settings.</summary>
public static class UserRoles
{
    public static bool CanManage(string? role) => role is "admin" or "administrative";
}
