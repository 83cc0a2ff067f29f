/*
 * End-to-end tests that run the app against a local HTTP service serving fixture data, covering
 * sign-in, module downloads, device registration and the inventory sheet. ServicesTest finds a
 * free loopback port and starts the service there, sharing one service across tests unless a
 * subclass passes an edit to the data, which gets a service of its own. Each test copies the
 * shipped settings.json with the port replaced into a per-port settings file and points
 * SystemConfig and SERVICES_URL at this service. The base constructors run first, so the program
 * has already started when the settings are redirected.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>Starts the services stand-in on a free port and points the settings and the sheet at it.</summary>
public abstract class ServicesTest : SceneTest
{
    /// <summary>
    /// Static, so every test that does not edit the data shares one service for the whole run.
    /// </summary>
    static string sharedUrl;
    protected readonly string url;

    protected ServicesTest() : this(null) { }

    /// <summary>With an edit, a services stand-in of its own serves the edited data.</summary>
    protected ServicesTest(Action<JsonNode> editData)
    {
        // ??= starts the shared service on first use only; an edit always starts a fresh service,
        // because the shared one serves unedited data.
        url = editData == null ? sharedUrl ??= Start(null) : Start(editData);
        // The shipped settings name a fixed local port; replacing it sends requests to this run's
        // service.
        var settings = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "settings.json")).Replace("http://localhost:5099", url);
        // Naming the file after the port keeps each service's settings apart.
        SystemConfig.settingsFileName = "services-" + new Uri(url).Port + ".json";
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, SystemConfig.settingsFileName), settings);
        // InventorySheetTests change this variable to make a sheet append fail and later succeed.
        Environment.SetEnvironmentVariable("SERVICES_URL", url);
    }

    static string Start(Action<JsonNode> editData)
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the service can
        // bind that port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://localhost:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dataFile = Path.Combine(AppContext.BaseDirectory, "data.json");
        if (editData != null)
        {
            var data = JsonNode.Parse(File.ReadAllText(dataFile));
            editData(data);
            // Edited data goes to a new temp file, leaving data.json unchanged for other services.
            dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, data.ToJsonString());
        }
        // Blocks until the service has started, so the first request cannot race its start-up.
        Services.Create(url, dataFile).StartAsync().Wait();
        return url;
    }

    protected string SignIn(string password = "provision-me")
    {
        Run("type Username operator@example.com", "type Password " + password, "click SignIn");
        // With the correct password the wait is for LoginPanel to vanish; with any other, for
        // LoginError to appear.
        return ShowWhen("Login", password == "provision-me" ? "LoginPanel" : "LoginError", password != "provision-me");
    }

    /// <summary>
    /// Only active modules match, so inactive copies carrying the same component are skipped.
    /// </summary>
    protected Scenario Module(string name) => Find<Scenario>(s => s.gameObject.activeSelf && s.scenarioData.name == name);

    /// <summary>
    /// Reads the sheet straight from the service, bypassing the app, so tests can count appended
    /// rows.
    /// </summary>
    protected string Rows() => new HttpClient().GetStringAsync(url + "/v4/spreadsheets/YOUR_SPREADSHEET_ID/values/Inventory").Result;
}

public class SignInTests : ServicesTest
{
    [Fact]
    public void TheRightPasswordClosesThePanelAndShowsTheOrganisation()
    {
        Assert.DoesNotContain("LoginPanel", SignIn());
        Assert.Contains("Organization  \"Organization: galderel\"", Show("Organisation"));
        // A successful sign-in records the username in Config.
        Assert.Equal("operator@example.com", Config.getCurrentUsername());
    }

    [Fact]
    public void AWrongPasswordShowsTheError()
    {
        Assert.Contains("LoginError  \"Sign-in failed. Please check your username and password\"", SignIn("wrong"));
    }
}

public class ModuleTests : ServicesTest
{
    [Fact]
    public void TheListShowsModulesWithApksAndCountsTheSelection()
    {
        SignIn();
        Run("click ChooseModules");
        // Only modules with APKs are listed, so "Site induction" is absent; banners load later,
        // hence the second wait.
        var list = ShowWhen("ModuleList", "Working at height");
        Assert.Contains("Name  \"Fire safety\"", list);
        Assert.DoesNotContain("Site induction", list);
        Assert.Contains("Banner  [image]", ShowWhen("ModuleList", "Banner  [image]\n          Name  \"Working"));

        // Setting the toggle directly updates the count as a click would; ToggleAll first selects
        // the rest, then clears all, and the labels switch between "module" and "modules".
        Module("Working at height").selectToggle.isOn = true;
        Assert.Contains("PreinstallCount  \"1 module selected for pre-install\"", Show("Modules"));
        Assert.Contains("ContinueText  \"Preinstall 1 module on enroll\"", Show("Modules"));
        Run("click ToggleAll");
        Assert.Contains("PreinstallCount  \"2 modules selected for pre-install\"", Show("Modules"));
        Run("click ToggleAll");
        Assert.Contains("PreinstallCount  \"0 modules selected for pre-install\"", Show("Modules"));
        Assert.Contains("ContinueText  \"Enroll without pre-installing modules\"", Show("Modules"));
    }

    [Fact]
    public void SelectingDownloadsTheApksAndTheAdditionalFile()
    {
        SignIn();
        Run("click ChooseModules");
        ShowWhen("ModuleList", "Fire safety");
        // click picks the first Select button; the checks below show it belongs to Fire safety.
        Run("click Select");
        var module = Module("Fire safety");
        Assert.Contains("Complete", ShowWhen("ModuleList", "Complete"));
        // An extra wait lets the progress bar reach full after Complete shows.
        Run("wait 0.1");
        Assert.Equal(1f, Find<UnityEngine.UI.Image>(i => i.name == "Fill" && i.GetComponentInParent<Scenario>() == module).fillAmount);

        var apks = Path.Combine(dataPath, "scenarios", "apks");
        // APKs are saved under the base64 of the blob name plus ".apk", while additional files go
        // in a folder named by the plain blob name.
        var quest = Path.Combine(apks, Scenario.Base64Encode("fire-safety-quest.apk") + ".apk");
        Assert.True(File.Exists(Path.Combine(apks, Scenario.Base64Encode("fire-safety-pico.apk") + ".apk")));
        Assert.Equal("PK\u0003\u0004fire-safety-quest", File.ReadAllText(quest));
        var obb = Path.Combine(apks, "fire-safety-quest.apk", "fire-safety-data", "main.12.com.example.firesafety.obb");
        Assert.Equal("fire safety data", File.ReadAllText(obb));
        // Each additional file gets a .adfcfg sidecar with its target name and device path.
        Assert.Equal("{\"targetFilename\":\"main.12.com.example.firesafety.obb\",\"targetFilepath\":\"/sdcard/Android/obb/com.example.firesafety/main.12.com.example.firesafety.obb\"}",
            File.ReadAllText(obb + ".adfcfg"));

        var window = ScenarioDisplayWindow.Instance;
        var install = window.GetPreInstallApksForDeviceType("Quest").Single();
        Assert.Equal(quest, install.apkPath);
        Assert.Equal(obb, install.additionalFileInfos.Single().downloadedFilepath);
        Assert.True(module.AreAllAdditionalFilesDownloaded());
        // Deleting the APK also drops it from the pre-install list, removes its additional-file
        // folder and makes the module report its extra files as missing.
        window.DeleteBrokenApk(quest);
        Assert.Empty(window.GetPreInstallApksForDeviceType("quest"));
        Assert.False(module.AreAllAdditionalFilesDownloaded());
        Assert.False(File.Exists(quest));
        Assert.False(Directory.Exists(Path.Combine(apks, "fire-safety-quest.apk")));
    }

    [Fact]
    public void ADownloadButtonDownloadsItsModuleAloneWithoutSelectingIt()
    {
        SignIn();
        Run("click ChooseModules");
        ShowWhen("ModuleList", "Working at height");

        Run("click Download");

        // Splitting on the panel name leaves text before the first panel at index 0, so index 1 is
        // the first module and index 2 the second; only the clicked panel changes and nothing is
        // selected.
        var panels = ShowWhen("ModuleList", "Complete").Split("ModuleTemplate(Clone)");
        Assert.Contains("Name  \"Fire safety\"", panels[1]);
        Assert.Contains("Complete", panels[1]);
        Assert.DoesNotContain("Download", panels[1]);
        Assert.Contains("Download  [button]", panels[2]);
        Assert.DoesNotContain("Complete", panels[2]);
        Assert.Contains("PreinstallCount  \"0 modules selected for pre-install\"", Show("Modules"));
    }

    [Fact]
    public void AProdRegionDownloadsThroughTheCdnPath()
    {
        // Region prod is written before sign-in, so the APK request goes through the CDN path;
        // RunUntil waits for the logged cache header.
        File.WriteAllText(Config.configFilePath, "{\"region\":\"prod\"}");
        SignIn();
        Run("click ChooseModules");
        ShowWhen("ModuleList", "Working at height");

        Module("Working at height").selectToggle.isOn = true;

        Assert.Contains("GET /blob/height-quest.apk?sv=2024-11-04&sig=", RunUntil("(Cache-Control: max-age=172800)"));
        Assert.Contains("Complete", ShowWhen("ModuleList", "Complete"));
        Assert.True(File.Exists(Path.Combine(dataPath, "scenarios", "apks", Scenario.Base64Encode("height-quest.apk") + ".apk")));
    }

    [Fact]
    public void WithoutATokenTheOperatorIsSentBackToSignIn()
    {
        SignIn();
        // Changing the stored password after sign-in makes the token request fail, so the app must
        // return to login instead of opening the modules view.
        Config.currentPassword = Scenario.Base64Encode("changed");

        Run("click ChooseModules");

        Assert.Contains("LoginPanel", ShowWhen("Login", "LoginPanel"));
        Assert.Contains("no active object named ModulesView", Show("ModulesView"));
    }
}

public class FailedDownloadTests : ServicesTest
{
    /// <summary>
    /// Removing one blob makes that module's APK download fail; the edited data needs a service of
    /// its own.
    /// </summary>
    public FailedDownloadTests() : base(data => data["blobs"].AsObject().Remove("height-quest.apk")) { }

    [Fact]
    public void AMissingBlobShowsTheFailedState()
    {
        SignIn();
        Run("click ChooseModules");
        ShowWhen("ModuleList", "Working at height");

        Module("Working at height").selectToggle.isOn = true;

        Assert.Contains("Failed", ShowWhen("ModuleList", "Failed"));
        // A failed download leaves no file in the APK folder and nothing to pre-install.
        Assert.Empty(Directory.GetFiles(Path.Combine(dataPath, "scenarios", "apks")));
        Assert.Empty(ScenarioDisplayWindow.Instance.GetPreInstallApksForDeviceType("quest"));
    }
}

public class DeviceManagementTests : ServicesTest
{
    [Fact]
    public void RegisterAgainTokenDeleteThenNoToken()
    {
        SignIn();

        // Each call finishes later, so RunUntil polls for its log line. The order matters: a
        // second registration of REG1 is refused, a token is issued, deletion succeeds, and after
        // deletion token generation fails and the callback gets an empty string.
        var registered = RunUntil("RegisterDevice finished", "call EnterpriseAPI RegisterDevice {\"SerialNumber\":\"REG1\",\"Model\":\"Quest 3\"}");
        Assert.Contains("\"devices\":[{\"serialNumber\":\"REG1\"}]", registered);
        var again = RunUntil("RegisterDevice finished", "call EnterpriseAPI RegisterDevice {\"SerialNumber\":\"REG1\"}");
        Assert.Contains("{\"validationFailedInfo\":{\"REG1\":\"Device REG1 is already registered\"},\"devices\":[]", again);
        Assert.Matches("onGenerateToken gave \"dt_[0-9a-f]{24}\"", RunUntil("GenerateDeviceToken finished", "call EnterpriseAPI GenerateDeviceToken REG1"));
        Assert.Contains("onDeleteResult gave 200 Success  {\"deleted\":[\"REG1\"]}", RunUntil("DeleteDevice finished", "call EnterpriseAPI DeleteDevice REG1"));
        var noToken = RunUntil("GenerateDeviceToken finished", "call EnterpriseAPI GenerateDeviceToken REG1");
        Assert.Contains("Error: Unable to generate devicetoken for REG1", noToken);
        Assert.Contains("onGenerateToken gave \"\"", noToken);
    }
}

public class InventorySheetTests : ServicesTest
{
    /// <summary>
    /// The local enrolled list records each row with a sent flag.
    /// </summary>
    string Stored() => File.ReadAllText(Path.Combine(dataPath, GSheetController.EnrolledList.filename));

    void Restart()
    {
        // Quitting and starting again is a new launch, which is when unsent rows are resent.
        Engine.Quit();
        Program.Start();
    }

    [Fact]
    public void EnrollStoresTheRowAndAppendsItOnce()
    {
        // Taken before enrolling, to show ENR1 was not already in the sheet.
        var before = Rows();

        RunUntil("Inventory:append -> 200", "call GSheetController Enroll Headset-A AT001 ENR1 Meta Quest3", "call GSheetController Enroll Headset-X AT009 ENRX Meta Quest3");
        Run("wait 0.5");
        Assert.Contains("\"serialNumber\":\"ENR1\",\"manufacturer\":\"Meta\",\"model\":\"Quest3\"", Stored());
        Assert.Contains("\"sent\":true", Stored());

        Restart();
        Run("wait 0.5");
        // Splitting on the serial and skipping the first piece leaves one piece per occurrence, so
        // a row already marked sent must not be appended again after a restart.
        Assert.Single(Rows().Split("ENR1").Skip(1));
        Assert.DoesNotContain("ENR1", before);
    }

    [Fact]
    public void ARowThatFailsToAppendIsSentAtTheNextStart()
    {
        // No service from these tests listens on port 9, so the append fails and the row is kept
        // with sent false.
        Environment.SetEnvironmentVariable("SERVICES_URL", "http://localhost:9");
        Run("call GSheetController Enroll Headset-B AT002 ENR2 Meta Quest3", "wait 0.5");
        Assert.Contains("\"serialNumber\":\"ENR2\"", Stored());
        Assert.Contains("\"sent\":false", Stored());

        // With the working URL back, the next start resends the unsent row and flips its flag.
        Environment.SetEnvironmentVariable("SERVICES_URL", url);
        Restart();
        RunUntil("Inventory:append -> 200");
        Run("wait 0.1");

        Assert.Contains("\"ENR2\"", Rows());
        Assert.Contains("\"sent\":true", Stored());
    }
}
