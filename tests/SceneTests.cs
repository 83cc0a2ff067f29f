/*
 * Base for tests that boot the whole app and drive it through text commands, as an operator at the
 * console would. Each SceneTest captures Console.Out, starts the program and runs 0.3 seconds of
 * engine time before the test acts. Run clears the captured text, advances one frame and hands
 * each command to Operator, returning only what those commands printed. Show, RunUntil and
 * ShowWhen build on Run, the latter two polling in 0.2-second waits for up to 50 rounds. The
 * classes below cover the command-line panel, keyboard focus, the version label, start-up logging,
 * the organisation code, settings and the headset panel.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>Builds the scene as the start does and drives it with the console's commands.</summary>
public abstract class SceneTest : ProjectTest
{
    /// <summary>
    /// Collects all printed text; Run clears it before each batch.
    /// </summary>
    readonly StringWriter output = new StringWriter();
    /// <summary>
    /// The real console writer, kept so Dispose can restore it.
    /// </summary>
    readonly TextWriter console = Console.Out;

    protected SceneTest()
    {
        // The synchronized wrapper serialises writes, so concurrent writers cannot corrupt the
        // buffer.
        Console.SetOut(TextWriter.Synchronized(output));
        Program.Start();
        // Lets start-up work run before the test issues commands.
        Engine.RunFor(0.3f);
    }

    public override void Dispose()
    {
        // The engine quits while output is still captured; then the console is restored and stdin
        // gets an empty reader, so a later read finds end of input instead of text left by a test.
        base.Dispose();
        Console.SetOut(console);
        Console.SetIn(new StringReader(""));
    }

    /// <summary>Runs console commands and returns what they printed.</summary>
    protected string Run(params string[] commands)
    {
        // Clearing here makes the return value only this call's output.
        output.GetStringBuilder().Clear();
        // One frame runs before the commands, so work left from the previous call is processed
        // first.
        Engine.RunFrame();
        foreach (var command in commands)
            Operator.Run(command);
        return output.ToString();
    }

    /// <summary>
    /// For a hidden or absent object this prints "no active object named ...", which tests use to
    /// check that something closed.
    /// </summary>
    protected string Show(string name) => Run("show " + name);

    /// <summary>The first component of the scene, shown or hidden, that matches.</summary>
    protected static T Find<T>(Func<T, bool> match) =>
        Operator.All(Engine.Roots, true).SelectMany(Engine.Components).OfType<T>().First(match);

    /// <summary>Runs the commands, then frames until the text has been printed, or ten seconds have passed.</summary>
    protected string RunUntil(string text, params string[] commands)
    {
        // Each extra round waits 0.2 s, so 50 rounds cap the wait at ten seconds of engine time;
        // every round's output is appended, so text printed in any round counts.
        var printed = Run(commands);
        for (var i = 0; i < 50 && !printed.Contains(text); i++)
            printed += Run("wait 0.2");
        return printed;
    }

    /// <summary>Runs frames until the object shows the text, or ten seconds have passed.</summary>
    protected string ShowWhen(string name, string text, bool present = true)
    {
        var shown = Show(name);
        // With present false the loop waits for the text to vanish. Only the last show is
        // returned, unlike RunUntil.
        for (var i = 0; i < 50 && shown.Contains(text) != present; i++)
            shown = Run("wait 0.2", "show " + name);
        return shown;
    }
}

public class ConsoleTests : SceneTest
{
    [Fact]
    public void TheCommandLineButtonShowsAndHidesThePanelThatRunsShellCommands()
    {
        // The output field holds the shell's reply including its line ending; a second click on
        // the same button hides the panel.
        Run("click CommandLineButton", "type CommandInput echo hello there");
        Assert.Contains("CommandOutput  \"hello there\\r\\n\"", Show("CommandLine"));

        Assert.Contains("no active object named CommandLine", Run("click CommandLineButton", "show CommandLine"));
    }

    [Fact]
    public void TabMovesTheSelectionAndEnterPressesSignIn()
    {
        // One Tab leaves Password selected; Return then submits with empty fields, which must
        // fail.
        Run("key Tab");
        Assert.Contains("Password  [input \"\"]  (selected)", Show("LoginPanel"));

        Run("key Return");
        // The failure message arrives after a delay, so the test polls for LoginError.
        Assert.Contains("LoginError  \"Sign-in failed. Please check your username and password\"", ShowWhen("LoginPanel", "LoginError"));
    }

    [Fact]
    public void TheVersionLabelShowsTheVersion()
    {
        Assert.StartsWith("Version  \"Provisioning tool v", Show("Version"));
        Assert.Contains("Provisioning tool v" + Application.version, Show("Version"));
    }

    [Fact]
    public void ThePyramidIsLoggedAtStart()
    {
        // The first Run would clear the constructor's start-up log, so the program is restarted;
        // the log must appear during the 0.1 s wait, since Run discards anything printed before
        // it.
        Engine.Quit();
        Program.Start();
        var log = Run("wait 0.1");

        // Only the top rows and one wide row are matched, with their exact spacing.
        Assert.Contains("                        W\n                       WhW\n", log);
        Assert.Contains("\n WhyDidIDecideToLearnC++?++CnraeLoTediceDIdiDyhW\n", log);
    }
}

public class OrganisationTests : SceneTest
{
    [Fact]
    public void TheCodeShowsOnceAConfigIsLoaded()
    {
        // Calls the config-loaded callback directly instead of signing in; the default code is
        // then shown and the change button stays enabled.
        ConfigUpdater.onConfigLoaded();

        Assert.Contains("Organization  \"Organization: galderel\"", Show("Organisation"));
        Assert.DoesNotContain("(disabled)", Show("Organisation"));
    }

    [Fact]
    public void AnEmptyCodeIsRefusedAndANewOneSaved()
    {
        // Typing nothing leaves the input empty, which saving must reject with a status message
        // while the panel stays open.
        Run("click ChangeOrgCode", "type OrgCodeInput ", "click SaveOrgCode");
        Assert.Contains("OrgCodeStatus  \"Invalid Organisation Code. Please try again\"", Show("OrgCodePanel"));

        // A non-empty code closes the panel, updates the label and is written to the config file.
        Run("type OrgCodeInput org-77", "click SaveOrgCode");
        Assert.Contains("Organization  \"Organization: org-77\"", Show("Organisation"));
        Assert.DoesNotContain("OrgCodePanel", Show("Organisation"));
        Assert.Contains("\"orgCode\":\"org-77\"", File.ReadAllText(Config.configFilePath));
    }

    [Fact]
    public void ALockedOrganisationDisablesTheChangeButton()
    {
        // A settings file of its own with lock_org set keeps the other tests on unlocked settings;
        // finally removes it even when the assertion fails.
        var fileName = "locked-" + Guid.NewGuid().ToString("N") + ".json";
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, fileName), "{\"lock_org\":true}");
        SystemConfig.settingsFileName = fileName;
        try
        {
            ConfigUpdater.onConfigLoaded();
            Assert.Contains("ChangeOrgCode  [button] (disabled)", Show("Organisation"));
        }
        finally
        {
            File.Delete(Path.Combine(Application.streamingAssetsPath, fileName));
        }
    }
}

public class SettingsPanelTests : SceneTest
{
    [Fact]
    public void TheRegionIsStoredInThePreferences()
    {
        // Dropdown index 1 is stored as "au" in the PlayerPrefs JSON under the per-test data
        // folder.
        Run("call Region UpdateRegionViaDropdown 1");

        Assert.Contains("\"REGION\": \"au\"", File.ReadAllText(Path.Combine(dataPath, "PlayerPrefs.json")));
    }

    [Fact]
    public void ChoosingOrCancellingAConfigFileAsksToSignIn()
    {
        // stdin answers the two file pickers in turn: the first click reads the config path, the
        // second an empty line as a cancel.
        Console.SetIn(new StringReader(Config.configFilePath + "\n\n"));

        var chosen = Run("click LoadConfig");
        var cancelled = Run("click LoadConfig");

        Assert.Contains("Error: Config selection no longer in use, please login", chosen);
        Assert.Contains("Error: Config selection no longer in use, please login", cancelled);
    }
}

public class HeadsetPanelTests : SceneTest
{
    [Fact]
    public void DropdownHidesTheHiddenItemAndDisablesItemsPastEleven()
    {
        // Adds a device row by serial with no headset attached; the wait lets the row build.
        Run("call DeviceList AddDeviceView SER1", "wait 0.1");
        var view = Show("DeviceList");

        Assert.Contains("Id  \"SER1\"", view);
        // Item10 has no "(disabled)" suffix while Item12 has, and the item whose info is hidden is
        // not listed at all.
        Assert.Contains("Item10  [ ]\n", view);
        Assert.DoesNotContain("InfoHIDDEN", view);
        Assert.Contains("Item12  [ ] (disabled)", view);
    }

    [Fact]
    public void ThePromptShowsTheSerialLimitsTheTextAndHandsItOn()
    {
        // Arguments go in as JSON; maxChars 4 cuts the six typed letters to "abcd" before the
        // submit callback gets them, and submitting closes the prompt.
        Run("call Prompt PromptForDevice {\"deviceId\":\"SER1\",\"maxChars\":4}");
        Assert.Contains("PromptSerial  \"Device S/N: SER1\"", Show("Prompt"));

        var submitted = Run("type PromptInput abcdef", "click Submit");

        Assert.Contains("onSubmitAction gave \"abcd\"", submitted);
        Assert.Contains("no active object named Prompt", Show("Prompt"));
    }

    [Fact]
    public void AScanKeepsItsChosenLineAndLeavingTheFieldTrimsIt()
    {
        // Each \n in the typed text is a line break, as a barcode scanner sends; by default the
        // field keeps only the second line.
        Run("call Prompt PromptForDevice {\"deviceId\":\"SER1\"}", "type PromptInput first\\nSERIAL1\\nthird\\n");
        Assert.Contains("PromptInput  [input \"SERIAL1\"]", Show("Prompt"));

        // Two lines and a trailing break still yield the second line on submit.
        Run("type PromptInput first\\nSERIAL2\\n");
        Assert.Contains("onSubmitAction gave \"SERIAL2\"", Run("click Submit"));

        // A lineIndexToReadFrom of -1 turns line picking off, so the whole text minus its trailing
        // break reaches the callback.
        JsonUtility.FromJsonOverwrite("{\"lineIndexToReadFrom\":-1}", Find<BarcodeScanInputParser>(p => true));
        Run("call Prompt PromptForDevice {\"deviceId\":\"SER1\"}", "type PromptInput first\\nSERIAL3\\nthird\\n");
        Assert.Contains("onSubmitAction gave \"first\\nSERIAL3\\nthird\"", Run("click Submit"));
    }

    [Fact]
    public void AFullLogGoesOnInAFreshEmptyText()
    {
        var list = Find<DeviceListView>(d => true);
        // 201 lines fill the first LogText, so exactly two texts must exist and the second must
        // end with the last line.
        for (var i = 1; i <= 201; i++)
            list.LogLine("line" + i);

        var texts = Show("DeviceList").Split('\n').Where(l => l.Contains("LogText")).ToList();
        Assert.Equal(2, texts.Count);
        Assert.EndsWith("\"line201\\r\\n\"", texts[1]);
    }

    [Fact]
    public void ThePromptClosesWhenItsHeadsetIsDetached()
    {
        // A second headset lets the test first check that detaching another headset leaves the
        // prompt open.
        var folder = Headset("SER1");
        var other = Headset("SER2");
        ShowWhen("Devices", "SER2");
        Run("call Prompt PromptForDevice {\"deviceId\":\"SER1\"}");

        Directory.Delete(other, true);
        // Both outputs are joined: once SER2 leaves the device list, the SER1 prompt must still
        // show its serial.
        Assert.Contains("PromptSerial", ShowWhen("Devices", "SER2", false) + Show("Prompt"));
        // Removing the prompt's own headset must close the prompt within the polling window.
        Directory.Delete(folder, true);
        Assert.Contains("no active object named Prompt", ShowWhen("Prompt", "PromptSerial", false));
    }
}
