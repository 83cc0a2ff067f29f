/*
 * Builds command lines for the bundled adb executable, runs them through CommandUtil and parses
 * the returned stdout lines into device properties, account counts, package lists and versions.
 * Every call goes through CreateADBCmd, so callers may write "adb shell ..." or just "shell ...".
 * Several helpers build on each other: IsPackageInstalled, UninstallApp and the third-party
 * package listing all rely on GetPackageVersionName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

public class AdbCommand
{
    public const string SHELL = "shell";
    public const string GET_PROP = "getprop ";
    public const string PROP_MODEL = "ro.product.model";
    public const string PROP_VENDOR_MODEL = "pxr.vendorhw.product.model";
    public const string PROP_MANUFACTURER = "ro.product.manufacturer";
    public const string SDK_VERSION = "ro.build.version.sdk";
    public const string PACKAGE = "package";
    public const string DUMPSYS = "dumpsys";
    public const string ACCOUNT = "account";

    // path to the bundled adb executable
    public static string adbPath = $"\"{Application.streamingAssetsPath + "/platform-tools/adb.exe"}\"";

    /// <summary>
    /// Values are the Android key codes for the directional pad keys, sent unchanged by InputDpad
    /// through input keyevent.
    /// </summary>
    public enum DPAD
    {
        UP = 19,
        DOWN = 20,
        LEFT = 21,
        RIGHT = 22,
        CENTER = 23
    }

    /// <summary>
    /// A leading "adb " or a bare "adb" is dropped, and the quoted adb path plus an optional -s
    /// serial is prefixed; e.g. "adb shell getprop x" with device "123" becomes the adb path, "-s
    /// 123" and "shell getprop x" joined by spaces. A null or blank command yields only the path
    /// and flag.
    /// </summary>
    private static string CreateADBCmd(string cmd, string targetDeviceId)
    {
        if (String.IsNullOrWhiteSpace(cmd))
        {
            cmd = "";
        }

        cmd = cmd.TrimStart(' ').TrimEnd(' ');
        if (cmd.StartsWith("adb "))
        {
            if (cmd.Length > 4)
            {
                cmd = cmd.Substring(4);
            }
            else
            {
                cmd = "";
            }
        }
        else if ("adb" == cmd)
        {
            cmd = "";
        }

        string deviceFlag = String.IsNullOrWhiteSpace(targetDeviceId) ? "" : $" -s {targetDeviceId}";
        cmd = string.Join(" ", adbPath, deviceFlag, cmd);
        if (Application.isEditor)
        {
            Debug.Log(cmd);
        }

        return cmd;
    }

    public static List<string> Exec(string cmd, string targetDeviceId = null)
    {
        return CommandUtil.Exec(CreateADBCmd(cmd, targetDeviceId));
    }

    public static async Task<List<string>> ExecAsync(string cmd, string targetDeviceId = null)
    {
        return await CommandUtil.ExecAsync(CreateADBCmd(cmd, targetDeviceId));
    }

    /// <summary>
    /// All output lines are concatenated with no separator; a blank property name returns null
    /// without running adb.
    /// </summary>
    public static async Task<string> GetPropAsync(string deviceId, string propName)
    {
        if (String.IsNullOrWhiteSpace(propName))
        {
            return null;
        }

        var ret = await AdbCommand.ExecAsync($"adb shell getprop {propName}", deviceId);
        return String.Join("", ret);
    }

    /// <summary>
    /// Takes the first line containing "Accounts: " and parses the text after its first colon, e.g.
    /// "Accounts: 2" gives 2. If no such line exists the null dereference is caught and 0 is
    /// returned, as it is for unparsable text.
    /// </summary>
    public static async Task<int> GetCountOfUserAccountAsync(string deviceId)
    {
        var lines = await ExecAsync("adb shell dumpsys account", deviceId);
        var result = lines.Find(x => x.Contains("Accounts: "));
        int num = 0;
        try
        {
            int.TryParse(result.Trim(' ').Split(':')[1], out num);
            return num;
        }
        catch
        {
            return num;
        }
    }

    /// <summary>
    /// Returns the whole dumpsys output as one space-joined string, or null if no line list came
    /// back.
    /// </summary>
    public static async Task<string> GetPackageDumpsys(string targetPackage, string deviceId)
    {
        List<string> lines = await ExecAsync($"adb shell dumpsys package {targetPackage}", deviceId);
        if (lines is null)
            return null;
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Parses the first output line as an integer; 0 means the property was missing or not numeric
    /// and is logged as an error.
    /// </summary>
    public static async Task<int> GetVROSVersionNumber(string deviceId)
    {
        var result = await ExecAsync($"adb shell getprop ro.vros.build.version", deviceId);
        int versionCode = 0;
        if (result is not null && result.Count > 0)
        {
            int.TryParse(result[0], out versionCode);
        }

        if (versionCode == 0)
        {
            Debug.LogError($"GetVROSVersionNumber failed for {string.Join("", result)}");
        }

        return versionCode;
    }

    /// <summary>
    /// Returns the text between the first '/' and first '}' on the line after "Device Owner:", e.g.
    /// "ComponentInfo{com.example/com.example.Receiver}" gives "com.example.Receiver"; null when
    /// the marker or either delimiter is absent.
    /// </summary>
    public static async Task<string> GetDeviceOwnerComponentName(string deviceId)
    {
        var lines = await ExecAsync($"adb shell dumpsys device_policy", deviceId);
        int deviceOwnerLine = lines.FindIndex(k => k.Contains("Device Owner:"));
        int ownerComponentLine = deviceOwnerLine + 1;
        if (deviceOwnerLine <= 0 || lines is null) return null;

        string ownerComponentNameLine = lines[ownerComponentLine];
        int slashInd = ownerComponentNameLine.IndexOf('/');
        int endInd = ownerComponentNameLine.IndexOf('}');
        if (slashInd < 0 || endInd < 0 || slashInd + 1 >= ownerComponentNameLine.Length) return null;

        slashInd += 1;
        return ownerComponentNameLine.Substring(slashInd, endInd - slashInd);
    }

    /// <summary>
    /// Reads the vendor SDK property and parses its first line with int.Parse, so non-numeric
    /// output throws; no output returns 0.
    /// </summary>
    public static async Task<int> GetDeviceSdkVersion(string deviceId)
    {
        int sdkVer = 0;
        var result = await ExecAsync("adb shell getprop ro.vendor.build.version.sdk", deviceId);
        if (result.Count > 0)
        {
            sdkVer = int.Parse(result[0]);
        }

        return sdkVer;
    }

    /// <summary>
    /// Models containing lowercase "quest" read the build branch, others the display id; the part
    /// after the last '-' is returned, e.g. "XYZ-1.2.3" gives "1.2.3", and output with no dash is
    /// returned whole. With no output the result is "Unknown".
    /// </summary>
    public static async Task<string> GetDeviceOSVersion(string deviceId, string model)
    {
        string osVersion = "Unknown";
        List<string> result;
        if (model.Contains("quest"))
        {
            result = await ExecAsync("adb shell getprop ro.build.branch", deviceId);
        }
        else
        {
            result = await ExecAsync("adb shell getprop ro.build.display.id", deviceId);
        }

        if (result.Count > 0)
        {
            osVersion = result[0].Split('-').Last();
        }

        return osVersion;
    }

    /// <summary>
    /// Lists third-party packages (-3) with their installers (-i); each line looks like
    /// "package:com.example installer=com.store" and is split on spaces into fields.
    /// </summary>
    public static async Task<List<PackageInfo>> GetAllThridPartyPackageInfo(string deviceId)
    {
        List<PackageInfo> appInfos = new List<PackageInfo>();
        var packages = await AdbCommand.ExecAsync("adb shell cmd package list packages -3 -i", deviceId);
        foreach (var packageInfoLine in packages)
        {
            try
            {
                PackageInfo packageInfo = new PackageInfo();
                foreach (var item in packageInfoLine.Split(' '))
                {
                    if (item.Contains("package:"))
                    {
                        packageInfo.packageName = item.Substring("package:".Length);
                    } 
                    else if (item.Contains("installer="))
                    {
                        packageInfo.installer = item.Substring("installer=".Length);
                        // An installer reported as the literal "null" is stored as an empty
                        // string.
                        packageInfo.installer = "null" == packageInfo.installer ? "" : packageInfo.installer;
                    }
                }

                if (string.IsNullOrWhiteSpace(packageInfo.packageName)) continue;

                // One extra adb call per package, awaited in turn, so the total time grows with
                // the package count.
                packageInfo.versionName = await GetPackageVersionName(deviceId, packageInfo.packageName);

                appInfos.Add(packageInfo);
            }
            catch (Exception e)
            {
                // A failure on one line is logged and only that package is dropped from the
                // result.
                Debug.LogException(e);
            }
        }

        return appInfos;
    }

    /// <summary>
    /// Returns the token after the first "versionCode=" up to the next space, e.g. "versionCode=42
    /// minSdk=29" gives "42"; null when no line has it.
    /// </summary>
    public static async Task<string> GetVersionCode(string deviceId, string packageName)
    {
        var lines = await AdbCommand.ExecAsync($"adb shell dumpsys package {packageName}", deviceId);
        var versionInfo = lines.Find(x => x.Contains("versionCode="));
        if (string.IsNullOrWhiteSpace(versionInfo)) return null;
        int startInd = versionInfo.IndexOf("versionCode=");
        if (startInd < 0) return null;
        return versionInfo.Substring(startInd + "versionCode=".Length).Split(' ')[0];
    }

    /// <summary>
    /// Unlike GetVersionCode, returns everything after "versionName=" on the first matching line
    /// rather than one token; null when absent, which IsPackageInstalled and UninstallApp read as
    /// not installed.
    /// </summary>
    public static async Task<string> GetPackageVersionName(string deviceId, string packageName)
    {
        var lines = await AdbCommand.ExecAsync($"adb shell dumpsys package {packageName}", deviceId);
        var versionInfo = lines.Find(x => x.Contains("versionName="));
        if (string.IsNullOrWhiteSpace(versionInfo)) return null;
        int startInd = versionInfo.IndexOf("versionName=");
        if (startInd < 0) return null;
        return versionInfo.Substring(startInd + "versionName=".Length);
    }

    public static async Task<bool> IsPackageInstalled(string deviceId, string packageName)
    {
        var versionName = await AdbCommand.GetPackageVersionName(deviceId, packageName);
        return !string.IsNullOrWhiteSpace(versionName);
    }

    /// <summary>
    /// packageName is passed to -n, so it must be a component in package/class form; param is
    /// wrapped in quotes as a single argument.
    /// </summary>
    public static async Task StartService(string deviceId, string packageName, string param)
    {
        await AdbCommand.ExecAsync($"adb shell am start-foreground-service -n {packageName} \"{param}\"", deviceId);
    }

    public static async Task DeleteFile(string deviceId, string filePath)
    {
        await AdbCommand.ExecAsync($"adb shell rm {filePath}", deviceId);
    }

    public static async Task<List<string>> PushFiles(string deviceId, string file, string destination)
    {
        var output = await AdbCommand.ExecAsync($"adb push {file} {destination}", deviceId);
        Debug.Log(string.Join(" ", output.ToArray()));
        return output;
    }

    public static async Task GrantPermission(string deviceId, string packageName, string permission)
    {
        await AdbCommand.ExecAsync($"adb shell pm grant {packageName} {permission}", deviceId);
    }

    /// <summary>
    /// Returns true when the package ends up absent: not installed, installed with a version other
    /// than specialVersionName (left untouched), or removed by this call. Removal is confirmed by
    /// re-reading the version name, and a failure returns false with adb's output logged.
    /// </summary>
    public static async Task<bool> UninstallApp(string deviceId, string packageName, string specialVersionName = null)
    {
        string installedVer = await GetPackageVersionName(deviceId, packageName);
        if (String.IsNullOrWhiteSpace(installedVer))
        {
            return true;
        }

        if (specialVersionName is not null && installedVer != specialVersionName)
        {
            return true;
        }

        var output = await AdbCommand.ExecAsync($"adb uninstall " + packageName, deviceId);
        var stillInstalled = await IsPackageInstalled(deviceId, packageName);
        if (stillInstalled)
        {
            Debug.LogError(deviceId + " Uninstall Fail: " + packageName);
            Debug.LogError(deviceId + string.Join("\r\n", output));
        }
        else
        {
            Debug.Log(deviceId + " Uninstalled " + packageName + " ver:" + installedVer);
        }

        return !stillInstalled;
    }

    public static async Task InputDpad(string deviceId, DPAD dpad)
    {
        await AdbCommand.ExecAsync($"adb shell input keyevent " + ((int)dpad).ToString(), deviceId);
    }
}
