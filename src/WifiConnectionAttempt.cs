using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Carries one network name and password to one headset, chosen at construction and fixed
/// afterwards.
/// </summary>
public class WifiConnectionAttempt
{
    public const string ANDROID_COMMAND = "com.elnolor.ACTION_WIFI_CONNECT";
    public const string ANDROID_SSID_INTENT_EXTRA = "SSID";
    public const string ANDROID_PASSWORD_INTENT_EXTRA = "PASS";

    public string Ssid { get; private set; }
    public string Password { get; private set; }

    public string TargetDeviceId { get; private set; }

    public WifiConnectionAttempt(string ssid, string password, string targetDeviceId)
    {
        // The device id picks which headset receives the broadcast, so an empty id is rejected
        // before any command is built.
        if(string.IsNullOrEmpty(targetDeviceId)) { throw new Exception("targetDeviceId cannot be null or empty"); }

        Ssid = ssid;
        Password = password;
        TargetDeviceId = targetDeviceId;
    }


    public async Task<List<string>> AttemptConnect()
    {
        // The extras are quoted for the headset's shell, and the shell command goes as one quoted
        // argument whose own quotes are escaped, so each value arrives whole even with spaces.
        var shellCommand = $"am broadcast -a {ANDROID_COMMAND} -e {ANDROID_SSID_INTENT_EXTRA} \"{EscapeShellArgument(Ssid)}\" -e {ANDROID_PASSWORD_INTENT_EXTRA} \"{EscapeShellArgument(Password)}\"";
        return await AdbCommand.ExecAsync($"adb shell \"{Regex.Replace(shellCommand, "(\\\\*)\"", "$1$1\\\"")}\"", TargetDeviceId);
    }

    private static string EscapeShellArgument(string value)
    {
        if (string.IsNullOrEmpty(value)) { return value; }

        // Backslashes are doubled first so the ones added for the other characters stay single.
        // For example, a"b$ becomes a\"b\$.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
    }


}
