/*
 * xUnit tests of the headset tooling. They call AdbCommand and AAPTCommand directly, and they
 * drive the scene through scripted steps. Headset(serial, ...) returns a folder for each headset.
 * Tests write files into it (accounts, owner, state) to set what the commands read back. They read
 * files from it (received, granted, fs/...) to check what the commands sent. Scene tests script
 * the UI with Run steps such as click, type, call and wait, and read widget values as text with
 * Show and ShowWhen.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class AdbCommandTests : ProjectTest
{
    [Fact]
    public async Task ReadsWhatTheHeadsetReports()
    {
        // Each package line reads as name, versionName, versionCode, installer. For example,
        // com.a.b gives versionName 1.2.3, versionCode 12 and installer com.android.vending, while
        // the word null as installer for com.c.d comes out as an empty installer.
        var folder = Headset("SER1", packages: "com.a.b 1.2.3 12 com.android.vending\ncom.c.d 2.0 20 null\n");
        File.WriteAllText(Path.Combine(folder, "accounts"), "2");
        // The owner is stored in the package/.Class short form, and the assertion below expects it
        // expanded to the full class name.
        File.WriteAllText(Path.Combine(folder, "owner"), "com.elnolor.svrmanager/.DeviceAdmin");

        Assert.Equal("Quest 3", await AdbCommand.GetPropAsync("SER1", AdbCommand.PROP_MODEL));
        Assert.Equal(2, await AdbCommand.GetCountOfUserAccountAsync("SER1"));
        Assert.Contains("versionName=2.0", await AdbCommand.GetPackageDumpsys("com.c.d", "SER1"));
        // The OS and SDK numbers checked here are not written by this test.
        Assert.Equal(68, await AdbCommand.GetVROSVersionNumber("SER1"));
        Assert.Equal("com.elnolor.svrmanager.DeviceAdmin", await AdbCommand.GetDeviceOwnerComponentName("SER1"));
        Assert.Equal(32, await AdbCommand.GetDeviceSdkVersion("SER1"));
        Assert.Equal("v68", await AdbCommand.GetDeviceOSVersion("SER1", "quest"));
        Assert.Equal("12", await AdbCommand.GetVersionCode("SER1", "com.a.b"));
        Assert.Equal("1.2.3", await AdbCommand.GetPackageVersionName("SER1", "com.a.b"));
        Assert.True(await AdbCommand.IsPackageInstalled("SER1", "com.a.b"));
        var packages = await AdbCommand.GetAllThridPartyPackageInfo("SER1");
        // ToString lays out each package as package:name, installer, versionName, and the null
        // installer shows as installer= with nothing after it.
        Assert.Equal(new[] { "package:com.a.b installer=com.android.vending versionName=1.2.3", "package:com.c.d installer= versionName=2.0" },
            packages.ConvertAll(p => p.ToString()));
    }

    [Fact]
    public async Task ChangesTheHeadset()
    {
        var folder = Headset("SER1");
        var apk = Path.Combine(dataPath, "data.obb");
        File.WriteAllText(apk, "obb");

        // The destination ends in a slash, so the file lands in that folder under its own name,
        // mirrored under fs/ in the headset folder.
        await AdbCommand.PushFiles("SER1", apk, "/sdcard/Android/obb/com.a.b/");
        Assert.Equal("obb", File.ReadAllText(Path.Combine(folder, "fs/sdcard/Android/obb/com.a.b/data.obb")));
        await AdbCommand.DeleteFile("SER1", "/sdcard/Android/obb/com.a.b/data.obb");
        Assert.False(File.Exists(Path.Combine(folder, "fs/sdcard/Android/obb/com.a.b/data.obb")));

        await AdbCommand.StartService("SER1", "com.a.b/.Service", "start");
        await AdbCommand.InputDpad("SER1", AdbCommand.DPAD.LEFT);
        // The received file holds one JSON line per command, in the order sent; DPAD LEFT goes out
        // as Android key code 21.
        Assert.Equal("{\"service\": \"com.a.b/.Service\", \"args\": [\"start\"]}\n{\"keyevent\": 21}\n", File.ReadAllText(Path.Combine(folder, "received")));

        await AdbCommand.GrantPermission("SER1", "com.a.b", "android.permission.RECORD_AUDIO");
        Assert.Equal("com.a.b android.permission.RECORD_AUDIO\n", File.ReadAllText(Path.Combine(folder, "granted")));

        // The version given matches the installed one, so the package is removed and reports as
        // not installed afterwards.
        Assert.True(await AdbCommand.UninstallApp("SER1", "com.a.b", "1.2.3"));
        Assert.False(await AdbCommand.IsPackageInstalled("SER1", "com.a.b"));
    }

    [Fact]
    public async Task AnUnknownOrUnauthorizedHeadsetGivesNothing()
    {
        Headset("SER2", "unauthorized");

        // An unknown serial and an unauthorized headset both give empty results: an empty string,
        // zero, or null.
        Assert.Equal("", await AdbCommand.GetPropAsync("NOPE", AdbCommand.PROP_MODEL));
        Assert.Equal("", await AdbCommand.GetPropAsync("SER2", AdbCommand.PROP_MODEL));
        Assert.Equal(0, await AdbCommand.GetCountOfUserAccountAsync("NOPE"));
        Assert.Equal(0, await AdbCommand.GetDeviceSdkVersion("NOPE"));
        Assert.Null(await AdbCommand.GetDeviceOwnerComponentName("SER2"));
    }

    [Fact]
    public async Task AMissingPackageHasNoVersionAndUninstallLeavesOtherVersions()
    {
        Headset("SER1");

        Assert.Null(await AdbCommand.GetVersionCode("SER1", "com.missing"));
        Assert.False(await AdbCommand.IsPackageInstalled("SER1", "com.missing"));
        // Uninstalling a package that is not there still reports success.
        Assert.True(await AdbCommand.UninstallApp("SER1", "com.missing"));
        // Version 9.9 does not match the installed 1.2.3, so the call reports success but leaves
        // the package installed.
        Assert.True(await AdbCommand.UninstallApp("SER1", "com.a.b", "9.9"));
        Assert.True(await AdbCommand.IsPackageInstalled("SER1", "com.a.b"));
    }
}

public class AAPTCommandTests : ProjectTest
{
    [Fact]
    public async Task ReadsThePackageOfAnApk()
    {
        var manifest = Path.Combine(dataPath, "AndroidManifest.xml");
        // The space in the file name checks that the path reaches aapt as one argument.
        var apk = Path.Combine(dataPath, "my module.apk");
        File.WriteAllText(manifest, "<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"com.example.module\" android:versionCode=\"7\" android:versionName=\"1.4.2\"/>");
        // Builds a real APK from the manifest with aapt, so ReadPackageInfoFromAPK parses genuine
        // aapt output.
        Process.Start("aapt", new[] { "package", "-f", "-M", manifest, "-I", "/usr/share/android-framework-res/framework-res.apk", "-F", apk }).WaitForExit();

        var info = await AAPTCommand.ReadPackageInfoFromAPK(apk);

        Assert.Equal("com.example.module", info.packageName);
        Assert.Equal("1.4.2", info.versionName);
    }

    [Fact]
    public async Task AMissingOrUnreadableApkGivesNull()
    {
        var broken = Path.Combine(dataPath, "broken.apk");
        File.WriteAllText(broken, "not a zip");

        // A path that does not exist and a file that is not an APK archive both give null rather
        // than throwing.
        Assert.Null(await AAPTCommand.ReadPackageInfoFromAPK(Path.Combine(dataPath, "missing.apk")));
        Assert.Null(await AAPTCommand.ReadPackageInfoFromAPK(broken));
    }
}

public class HeadsetSceneTests : SceneTest
{
    [Fact]
    public void TheCommandLineRunsAdbAaptAndShellCommands()
    {
        Headset("SER1");

        // Three commands typed one after another collect into one output, so the assertion below
        // expects adb's device list, aapt's version line and the shell's echo in that order.
        Run("click CommandLineButton", "type CommandInput adb devices", "type CommandInput aapt version", "type CommandInput echo done");

        // Show writes a widget as its name, two spaces, then the value as an escaped string, with
        // each command's lines ending in CR LF.
        Assert.Contains("CommandOutput  \"List of devices attached\\r\\nSER1\\tdevice\\r\\nAndroid Asset Packaging Tool, v0.2-debian\\r\\ndone\\r\\n\"", Show("CommandOutput"));
    }

    [Fact]
    public void HeadsetsComeAndGoWithTheirModel()
    {
        var folder = Headset("SER1", "unauthorized");
        // An unauthorized headset is listed but its model cannot be read, so it shows Unknown
        // until its state becomes device.
        Assert.Contains("Id  \"SER1\"\n    Model  \"Unknown\"", ShowWhen("Devices", "SER1"));

        File.WriteAllText(Path.Combine(folder, "state"), "device");
        Assert.Contains("Id  \"SER1\"\n    Model  \"Quest 3\"", ShowWhen("Devices", "Quest 3"));

        Directory.Delete(folder, true);
        // Deleting the headset folder makes the headset leave the list; false asks ShowWhen for
        // the text's absence.
        Assert.DoesNotContain("SER1", ShowWhen("Devices", "SER1", false));
    }

    [Fact]
    public void WifiSettingsReachTheChosenHeadsetWhole()
    {
        var folder = Headset("SER1");
        Headset("SER2");
        ShowWhen("Devices", "SER2");
        // The SSID keeps a double space, and the password mixes a double quote, $, backticks and a
        // trailing backslash, so the final assertion shows whether shell-special characters reach
        // the headset unchanged.
        Run("call Wifi PromptConnect SER2", "type Ssid My  Net", "type WifiPassword p\"w $x `y` \\", "click Connect");
        // Polls up to 50 times at 0.2 s, about 10 seconds in all, for the broadcast to arrive at
        // SER2.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(dataPath, "headsets", "SER2", "received")); i++)
            Run("wait 0.2");

        Assert.Contains("LogText(Clone)  \"SER2 ~~~ Setting Wifi ~~~\\r\\nBroadcasting: Intent { act=com.elnolor.ACTION_WIFI_CONNECT flg=0x400000 (has extras) }\\r\\nBroadcast completed: result=0\\r\\n\"",
            ShowWhen("Log", "Broadcast completed"));
        // SER1 gets nothing, so the settings go only to the headset chosen by PromptConnect.
        Assert.False(File.Exists(Path.Combine(folder, "received")));
        Assert.Equal("{\"broadcast\": \"com.elnolor.ACTION_WIFI_CONNECT\", \"extras\": {\"SSID\": \"My  Net\", \"PASS\": \"p\\\"w $x `y` \\\\\"}}\n",
            File.ReadAllText(Path.Combine(dataPath, "headsets", "SER2", "received")));
    }
}
