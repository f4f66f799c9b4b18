using System;
using Microsoft.Win32;
namespace Quavonix
{
    internal static class Machine
    {
        public static string Arch()
        {
            try
            {
                ushort process, native;
                // IsWow64Process2 reports the native machine even under emulation.
                if (Native.IsWow64Process2(Native.GetCurrentProcess(), out process, out native))
                    return FirstRun.Arch(native);
            }
            catch (EntryPointNotFoundException) { }         // Windows 7, 8 and 8.1
            // Used when the call is missing or returns false.
            return "x64";
        }

        // Make the popup menus follow the theme the shell window uses. `SetPreferredAppMode`
        // is undocumented; `FlushMenuThemes` applies it.
        public static void ThemeMenus()
        {
            // Build 18362 is the earliest the undocumented entry point is relied on here.
            if (Environment.OSVersion.Version.Build < 18362) return;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    // A missing value or any non-int reads as dark.
                    bool light = k?.GetValue("SystemUsesLightTheme") is int value && value != 0;
                    Native.SetPreferredAppMode(light ? 3 : 2);     // ForceLight : ForceDark
                    // Without the flush, menus already created keep the old theme.
                    Native.FlushMenuThemes();
                }
            }
            catch (Exception) { }
        }
    }
}
