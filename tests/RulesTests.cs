/*
 * Unit tests for config persistence, JWT payload decoding, scenario text and save-key rules, and
 * asset-tag generation. The tests run one at a time because they share process-wide environment
 * variables and static settings. ProjectTest gives each test a fresh temp data folder by setting
 * PERSISTENT_DATA_PATH and HEADSETS_DIR in its constructor, and its Dispose quits the engine so
 * the next test starts from nothing. Test classes that touch files or scene objects derive from
 * it; the JWT and asset-tag tests need neither and stand alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test gets its own persistent data folder.</summary>
public abstract class ProjectTest : IDisposable
{
    /// <summary>
    /// A new GUID per instance, and xUnit builds a new class instance for each test, so every test
    /// gets its own folder and never reads files left by another.
    /// </summary>
    protected readonly string dataPath = Path.Combine(Path.GetTempPath(), "pt-tests", Guid.NewGuid().ToString("N"));

    protected ProjectTest()
    {
        // Environment variables are process-wide, which is why parallel runs are disabled for the
        // assembly; these must be set before anything reads the paths.
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", dataPath);
        Environment.SetEnvironmentVariable("HEADSETS_DIR", Path.Combine(dataPath, "headsets"));
        // Created up front so the headsets folder exists even when a test adds no headset.
        Directory.CreateDirectory(Path.Combine(dataPath, "headsets"));
    }

    /// <summary>Plugs a headset into the adb stand-in: a folder with its state, props and packages.</summary>
    protected string Headset(string serial, string state = "device", string packages = "com.a.b 1.2.3 12 com.android.vending\n")
    {
        // Each headset is one subfolder named by its serial, holding three files: connection state
        // (default "device"), build properties and the package list, one package per line.
        var folder = Path.Combine(dataPath, "headsets", serial);
        Directory.CreateDirectory(folder);
        // The props are identical for every headset, so tests vary a headset only by serial, state
        // and packages.
        File.WriteAllText(Path.Combine(folder, "props"), "ro.product.model=Quest 3\nro.build.branch=releases-oculus-14.0-v68\nro.vendor.build.version.sdk=32\nro.vros.build.version=68\n");
        File.WriteAllText(Path.Combine(folder, "packages"), packages);
        File.WriteAllText(Path.Combine(folder, "state"), state);
        // Tests delete this folder to detach the headset.
        return folder;
    }

    public virtual void Dispose()
    {
        // Quits the engine so static engine state from this test does not reach the next one;
        // overrides must call this base method.
        UnityStandIn.Engine.Quit();
    }
}

public class ConfigTests : ProjectTest
{
    [Fact]
    public void InitializeWritesTheDefaultsOnlyWhenNoFileExists()
    {
        // No config file exists in the fresh folder, so Initialize writes the built-in defaults,
        // which the next line checks.
        Config.Initialize();
        Assert.Equal("galderel", Config.current.orgCode);

        // Once a file exists, the fallback passed to Initialize is ignored and the stored orgCode
        // wins.
        File.WriteAllText(Config.configFilePath, "{\"orgCode\":\"kept\"}");
        Config.Initialize(new Config() { orgCode = "fallback" });
        Assert.Equal("kept", Config.current.orgCode);
    }

    [Fact]
    public void SaveConfigIsWhatCurrentThenReads()
    {
        // Saving also replaces Config.current, and the region "au" turns up upper-cased as the
        // prefix of the system settings file name.
        Config.SaveConfig(new Config() { orgCode = "org42", region = "au" });

        Assert.Equal("org42", Config.current.orgCode);
        Assert.Equal("AU_systemconfig.system", SystemConfig.settingsFileName);
    }

    [Fact]
    public void ValidateAcceptsAConfigAndRefusesABrokenOrMissingFile()
    {
        var good = Path.Combine(dataPath, "good.cfg");
        var broken = Path.Combine(dataPath, "broken.cfg");
        // A default Config serialised by JsonUtility is the well-formed case; the broken file is
        // cut off mid-object.
        File.WriteAllText(good, JsonUtility.ToJson(new Config()));
        File.WriteAllText(broken, "{\"orgCode\": ");

        Assert.True(Config.Validate(good));
        Assert.False(Config.Validate(broken));
        // A missing path and an empty path must both give false rather than throw.
        Assert.False(Config.Validate(Path.Combine(dataPath, "missing.cfg")));
        Assert.False(Config.Validate(""));
    }
}

public class SystemConfigTests : ProjectTest
{
    /// <summary>
    /// A unique name per test keeps settings files in the shared streaming-assets folder from
    /// colliding.
    /// </summary>
    readonly string fileName = "test-" + Guid.NewGuid().ToString("N") + ".json";

    public SystemConfigTests()
    {
        Directory.CreateDirectory(Application.streamingAssetsPath);
        // Pointing the static name at a file that does not exist yet gives each test the built-in
        // defaults unless it writes that file.
        SystemConfig.settingsFileName = fileName;
    }

    public override void Dispose()
    {
        // File.Delete does nothing when the file was never written, so tests that keep the
        // defaults need no special case.
        File.Delete(Path.Combine(Application.streamingAssetsPath, fileName));
        base.Dispose();
    }

    [Fact]
    public void ASettingsFileOverridesOnlyTheKeysItHas()
    {
        // Only two keys are set; managerPackageName is absent, so its default survives the
        // overwrite.
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, fileName), "{\"managerDomainUrl\":\"http://localhost:1\",\"lock_org\":true}");

        var settings = SystemConfig.current;

        Assert.Equal("http://localhost:1", settings.managerDomainUrl);
        Assert.True(settings.lock_org);
        Assert.Equal("com.elnolor.svrmanager", settings.managerPackageName);
    }

    [Fact]
    public void AMissingSettingsFileKeepsTheDefaults()
    {
        Assert.Equal("https://modules-api.example", SystemConfig.current.managerDomainUrl);
    }

    [Fact]
    public void SaveSettingsWritesTheFileThatCurrentReads()
    {
        var settings = new SystemConfig() { clientId = "client-7" };

        SystemConfig.SaveSettings(settings);

        Assert.Equal("client-7", SystemConfig.current.clientId);
        // Checking the raw file shows SaveSettings wrote JSON under settingsFileName, not only an
        // in-memory value.
        Assert.Contains("\"clientId\":\"client-7\"", File.ReadAllText(Path.Combine(Application.streamingAssetsPath, fileName)));
    }
}

public class JwtDecoderTests
{
    /// <summary>
    /// Encodes JSON as base64url, the form JWT segments use: padding stripped, + and / swapped for
    /// - and _. For example "{}" gives "e30=" and then "e30".
    /// </summary>
    static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void DecodeReadsAClaimOfAnUnpaddedUrlSafePayload()
    {
        // Decode must succeed with a dummy signature segment and return claims from the payload,
        // not the header.
        var token = Part("{\"alg\":\"none\"}") + "." + Part("{\"extension_OrgCode\":\"org?>>\"}") + ".sig";

        Assert.Equal("org?>>", (string)JwtDecoder.Decode(token)["extension_OrgCode"]);
    }

    [Fact]
    public void ATokenWithoutThreePartsThrows()
    {
        // Two segments instead of three must raise ArgumentException.
        Assert.Throws<ArgumentException>(() => JwtDecoder.Decode("header.payload"));
    }
}

public class ScenarioRulesTests : ProjectTest
{
    /// <summary>
    /// An APK entry for one device; the query string in sas and the double-escaped description
    /// exercise URL trimming and entity decoding.
    /// </summary>
    static GetScenarios.ApkConfig Apk(string device) => new GetScenarios.ApkConfig()
    {
        device = device, appName = "com.a.b", sas = "blob.apk?sv=1", apkFileVersion = "2.0", description = "Fixes &amp;amp; more",
        additionalFiles = new List<GetScenarios.AdditionalFile>(),
    };

    readonly Scenario scenario = new GameObject("Scenario").AddComponent<Scenario>();

    [Fact]
    public void CleanHTMLTextDecodesTheEntities()
    {
        // &nbsp; is dropped rather than turned into a space, and both &quot; and &apos; come out
        // as a single quote.
        Assert.Equal("a & b <c> 'd' 'e'", scenario.CleanHTMLText("a &amp; b &lt;c&gt; &quot;d&quot; &apos;e&apos;&nbsp;"));
        // A doubly escaped "&amp;amp;" must come out as a bare "&", and null gives an empty
        // string.
        Assert.Equal("&", scenario.CleanHTMLText("&amp;amp;"));
        Assert.Equal("", scenario.CleanHTMLText(null));
    }

    [Fact]
    public void GetScenarioConfigForDeviceMatchesTheDeviceCaseInsensitively()
    {
        scenario.scenarioData = new GetScenarios.ScenarioData()
        {
            id = "7", name = "Fire &amp; safety", description = "d", bannerUri = "banner.png", uri = "u",
            apkFiles = new List<GetScenarios.ApkConfig>() { Apk("Quest") },
        };

        // The entry says "Quest" and the lookup says "quest", yet it must match. The download URL
        // loses everything from "?" on, so "blob.apk?sv=1" becomes "blob.apk".
        var config = scenario.GetScenarioConfigForDevice("quest");

        Assert.Equal("Fire & safety", config.name);
        Assert.Equal("blob.apk", config.downloadURL);
        Assert.Equal("com.a.b", config.packagName);
        Assert.Equal("Fixes & more", config.changeLog);
        // A device with no entry gives null, not an empty config.
        Assert.Null(scenario.GetScenarioConfigForDevice("pico"));
    }

    [Fact]
    public void SaveIdentifiersJoinAppAndDevice()
    {
        // The key is the app name followed directly by the device with no separator; the
        // additional-files key appends "additional" to that.
        Assert.Equal("com.a.bpico", Scenario.GetSaveIdentifierForApkConfig(Apk("pico")));
        Assert.Equal("com.a.bpicoadditional", Scenario.GetSaveIdentifierForApkAdditionalFiles(Apk("pico")));
    }
}

public class EnterpriseAPITests
{
    [Fact]
    public void RandomAssetTagsAreThreeCapitalsAndThreeDigits()
    {
        // Each of fifty draws must be three capitals then three digits, so a bad format cannot
        // slip through on one lucky draw.
        for (var i = 0; i < 50; i++)
            Assert.Matches(new Regex("^[A-Z]{3}[0-9]{3}$"), EnterpriseAPI.GenerateRandomAssetTag());
    }
}
