/*
 * Registers the companion to start at sign-in by writing a current-user Run value: the quoted
 * executable followed by --companion. It reports the login item's state from that value together
 * with the raw bytes in StartupApproved\Run. Registry failures are logged when registering and
 * reported as not-found when reading.
 */
using System;
using Microsoft.Win32;
namespace Quavonix
{
    // `HKCU\...\Run` is what decides the companion starts when its account signs in.
    // `StartupApproved\Run` is a separate list where disabling the item records the disable.
    internal static class LoginItem
    {
        private const string Run      = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string Name     = "quavonix";

        public static void Register()
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Run))
                    k.SetValue(Name, "\"" + Places.Exe + "\" --companion", RegistryValueKind.String);
            }
            catch (Exception e) { Log.Say("the login item wasn't registered: " + e.Message); }
        }

        public static string State()
        {
            try
            {
                // A missing key opens as null and is passed on as absent rather than thrown.
                using (var run = Registry.CurrentUser.OpenSubKey(Run))
                using (var approved = Registry.CurrentUser.OpenSubKey(Approved))
                    return LoginState.From(run?.GetValue(Name) is string, approved?.GetValue(Name) as byte[]);
            }
            catch (Exception) { return "not-found"; }
        }
    }
}
