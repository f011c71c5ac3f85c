using Microsoft.Win32;

namespace MeshCentralRouter
{
    /// <summary>
    /// Per-user Router settings, under the same root as the saved BACnet profiles.
    /// </summary>
    public static class Settings
    {
        private const string Root = @"SOFTWARE\Open Source\MeshCentral Router";

        public static string GetRegValue(string name, string value)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Root))
                return key?.GetValue(name) as string ?? value;
        }

        public static void SetRegValue(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Root))
                key.SetValue(name, value, RegistryValueKind.String);
        }
    }
}
