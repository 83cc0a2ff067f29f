/*
 * Drives the module selection window. It fetches the module list from the server with retries,
 * shows one cloned Scenario entry per module that has APK files, and tracks which modules are
 * selected for pre-install. Selecting a module starts its APK download. Static start and finish
 * handlers track in-flight downloads and add finished APKs of still-selected modules to
 * apksToInstall, keyed by file path. After each change the window rechecks whether any selected
 * module is still downloading and raises onApksDownloadStateChange only when that answer flips.
 */
using Newtonsoft.Json;
using SimpleFileBrowser;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class ScenarioDisplayWindow : MonoBehaviour
{
    public GameObject scenariosView;
    public GameObject content;

    static ScenarioDisplayWindow instance;
    public static ScenarioDisplayWindow Instance
    {
        get
        {
            // Unity's overloaded bool check also treats a destroyed instance as missing, so the
            // lookup runs again in that case.
            if (!instance)
            {
                instance = FindObjectOfType<ScenarioDisplayWindow>();
            }
            return instance;
        }
    }

    [SerializeField] Scenario scenarioObject;
    [SerializeField] GameObject fetchingModules;
    [SerializeField] TextMeshProUGUI continueButtonText;
    [SerializeField] Text menuPreinstallText;

    // States to revert to on pop down
    [SerializeField] List<GameObject> selectionState;
    [SerializeField] List<GameObject> viewDownloadsState;

    [SerializeField] Toggle toggleAll;

    /// <summary>
    /// Keyed by downloaded APK file path. It is filled only by finished downloads of selected
    /// modules and cleared per path on deselect or deletion.
    /// </summary>
    Dictionary<string, Scenario.ApkInstallInfo> apksToInstall = new Dictionary<string, Scenario.ApkInstallInfo>();
    [SerializeField] Dictionary<string, Scenario> managedScenarios = new Dictionary<string, Scenario>();
    /// <summary>
    /// Keyed by module id; its count drives the continue and menu texts.
    /// </summary>
    Dictionary<string, Scenario> scenariosToInstall = new Dictionary<string, Scenario>();

    /// <summary>
    /// Starts as an empty delegate so it can be invoked without a null check. It receives true
    /// while a selected module is still downloading.
    /// </summary>
    public static Action<bool> onApksDownloadStateChange = (a) => { };
    public static List<Scenario> downloadingScenarios = new List<Scenario>();
    /// <summary>
    /// Last value passed to onApksDownloadStateChange; it starts false, so the first true result
    /// raises the event.
    /// </summary>
    bool lastState;

    public Dictionary<string, Scenario> ManagedScenarios { get => managedScenarios; }

    public void DisplaySelection()
    {
        scenariosView.SetActive(true);
        selectionState.ForEach(g => g.SetActive(true));
        viewDownloadsState.ForEach(g => g.SetActive(false));

        // The select-all toggle stays disabled until the module list has been fetched
        // successfully.
        toggleAll.interactable = false;

        foreach (var s in managedScenarios)
        {
            s.Value.selectToggle.interactable = true;
            // Existing entries are hidden and shown again only if the new list still contains them
            // with APK files.
            s.Value.gameObject.SetActive(false);
        }
        StartCoroutine(GetAndSetupScenarios());
    }

    public IEnumerator GetAndSetupScenarios()
    {
        var retries = 0;
        var maxRetries = 5;
        bool gotScenariosSuccessfully = false;
        // The post-increment lets the body run at most five times. After five failures the final
        // check raises retries to 6, which is the count printed below.
        while (!gotScenariosSuccessfully && retries++ < maxRetries)
        {
            string accessToken = "";
            // This token only builds the Authorization value passed to each Scenario's Setup;
            // GetScenariosAsync fetches its own.
            yield return ROPCLogin.GetAccessToken(Config.getCurrentUsername(), Config.getCurrentPassword(), (response) =>
            {
                accessToken = response;
            },false);

            List<GetScenarios.ScenarioData> scenarios = null;
            yield return GetScenariosAsync((response) =>
            {
                scenarios = response;
            });

            var accessTokenHeaderValue = "Bearer " + accessToken;
            Debug.Log("access_token received=" + !string.IsNullOrEmpty(accessToken));

            // A null or empty list counts as a failure and triggers another attempt.
            if (scenarios != null && scenarios.Count > 0)
            {
                Debug.Log("scenarios=" + scenarios.Count);
                gotScenariosSuccessfully = true;
                fetchingModules.SetActive(false);
                List<string> keys = new List<string>();
                foreach (var scenario in scenarios)
                {
                    Scenario s = null;
                    // Modules without APK files are skipped and not added to keys, so an existing
                    // entry for one stays hidden and is switched off below.
                    if (scenario.apkFiles.Count == 0)
                    {
                        continue;
                    }
                    if (!managedScenarios.ContainsKey(scenario.id))
                    {
                        s = Instantiate(scenarioObject, content.transform);
                        s.gameObject.SetActive(true);
                        s.Setup(scenario, accessTokenHeaderValue, SelectScenario);
                        managedScenarios.Add(scenario.id, s);
                    }
                    else
                    {
                        s = managedScenarios[scenario.id];
                        s.gameObject.SetActive(true);
                        s.Setup(scenario, accessTokenHeaderValue, SelectScenario);
                    }
                    keys.Add(scenario.id);
                }

                // Entries missing from this response are switched off so they do not stay selected
                // while hidden.
                foreach (var key in managedScenarios.Keys)
                {
                    if (!keys.Contains(key))
                    {
                        managedScenarios[key].selectToggle.isOn = false;
                    }
                }
            }
            else
            {
                Debug.LogError("GetScenarios failed - trying again");
            }
        }

        if (!gotScenariosSuccessfully)
        {
            Debug.LogError("Failed to get scenarios after "+ retries +" attempts");
        }
        else
        {
            toggleAll.interactable = true;
        }
    }

    public IEnumerator GetScenariosAsync(Action<List<GetScenarios.ScenarioData>> onComplete)
    {
        string accessToken = "";
        yield return ROPCLogin.GetAccessToken(Config.getCurrentUsername(), Config.getCurrentPassword(), (response) =>
        {
            accessToken = response;
        },false);

        Debug.Log("GetScenariosAsync accessToken received = " + !string.IsNullOrEmpty(accessToken));
        // Without a token the login prompt is shown, the window closed and null passed back, which
        // GetAndSetupScenarios counts as a failed attempt.
        if (string.IsNullOrEmpty(accessToken))
        {
            FindObjectOfType<ROPCLogin>().PromptLogin();
            scenariosView.SetActive(false);
            onComplete(null);
            yield break;
        }

        var claims = JwtDecoder.Decode(accessToken);
        // The org code claim read from the token is sent as the x-ent-org-code header.
        var orgCode = (string)claims["extension_OrgCode"];


        var getScenariosUrl = SystemConfig.current.managerDomainUrl + "/api/module/all-for-headsets";
        Dictionary<string, string> getScenariosHeaders = new Dictionary<string, string>();
        getScenariosHeaders.Add("Ocp-Apim-Subscription-Key", SystemConfig.current.subscriptionKey);
        getScenariosHeaders.Add("Authorization", "Bearer " + accessToken);
        getScenariosHeaders.Add("x-ent-org-code", orgCode);

        yield return HTTP.Get(getScenariosUrl, getScenariosHeaders, (response) =>
        {
            if (response.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("GetScenarios failed " + response.downloadHandler.text);
                onComplete(null);
            }
            else
            {
                // The body is parsed with JsonUtility into GetScenarios.Response, and only its
                // data list is passed on.
                GetScenarios.Response r = JsonUtility.FromJson<GetScenarios.Response>(response.downloadHandler.text);
                onComplete(r.data);
            }
        });
    }

    public void DownloadAllScenarios()
    {
        foreach (var s in managedScenarios)
        {
            s.Value.DownloadApks();
        }
    }

    public void ToggleAll(bool state)
    {
        foreach (var s in managedScenarios)
        {
            // Only visible entries are toggled, leaving hidden ones from earlier fetches
            // untouched.
            if (s.Value.gameObject.activeSelf)
            {
                s.Value.selectToggle.isOn = state;
            }
        }
    }

    public void SelectScenario(Scenario scenario, bool toggle)
    {
        if (toggle)
        {
            if (!scenariosToInstall.Keys.Contains(scenario.scenarioData.id))
            {
                scenariosToInstall.Add(scenario.scenarioData.id, scenario);
            }

            // A download starts only if this module is not already in downloadingScenarios.
            if (!downloadingScenarios.Contains(scenario))
            {
                scenario.DownloadApks();
            }

            var state = true;

            // The select-all toggle turns on without raising its own event once every visible
            // entry is on. Any visible entry still off leaves it unchanged.
            foreach (var s in managedScenarios)
            {
                if (!s.Value.selectToggle.isOn && s.Value.gameObject.activeSelf)
                {
                    state = false;

                    break;
                }
            }

            if (state)
            {
                toggleAll.SetIsOnWithoutNotify(true);
            }
        }
        else
        {
            if (scenariosToInstall.Keys.Contains(scenario.scenarioData.id))
            {
                scenariosToInstall.Remove(scenario.scenarioData.id);
            }

            // Deselecting drops this module's downloaded APK paths from the install set but leaves
            // the files on disk.
            scenario.GetDownloadedApkPaths().ForEach(a =>
            {
                if (apksToInstall.ContainsKey(a))
                {
                    apksToInstall.Remove(a);
                }
            });

            if (toggleAll.isOn)
            {
                toggleAll.SetIsOnWithoutNotify(false);
            }
        }

        UpdateApkDownloadStateIfNeeded();

        // With 1 selected the button reads Preinstall 1 module on enroll; with 3 it reads
        // Preinstall 3 modules on enroll.
        var count = scenariosToInstall.Count;
        if (count <= 0)
        {
            continueButtonText.text = "Enroll without pre-installing modules";
            menuPreinstallText.text = "0 modules selected for pre-install";
        }
        else
        {
            continueButtonText.text = string.Format("Preinstall {0} module{1} on enroll", count, count > 1 ? "s" : "");
            menuPreinstallText.text = string.Format("{0} module{1} selected for pre-install", count, count > 1 ? "s" : "");
        }

    }

    public void OnFinishSelection()
    {
        scenariosView.SetActive(false);
    }

    public static void HandleScenarioDownloadStart(Scenario scenario)
    {
        downloadingScenarios.Add(scenario);
        Instance.UpdateApkDownloadStateIfNeeded();
    }

    public void DeleteBrokenApk(string filePath)
    {
        Scenario.ApkInstallInfo apkInstallInfo;
        apksToInstall.TryGetValue(filePath, out apkInstallInfo);
        if (apkInstallInfo.additionalFileInfos != null && apkInstallInfo.additionalFileInfos.Count > 0)
        {
            // The additional-files folder path is read from PlayerPrefs under the key Scenario
            // builds from this APK's config, and that folder is deleted recursively.
            var additionalFolderPath = PlayerPrefs.GetString(Scenario.GetSaveIdentifierForApkAdditionalFiles(apkInstallInfo.apkConfig));
            if (System.IO.Directory.Exists(additionalFolderPath))
            {
                System.IO.Directory.Delete(additionalFolderPath, true);
            }
        }

        apksToInstall.Remove(filePath);
        System.IO.File.Delete(filePath);
    }

    public static void HandleScenarioDownloadFinish(Scenario scenario, Dictionary<string, Scenario.ApkInstallInfo> apkInstallInfos, bool success)
    {
        downloadingScenarios.Remove(scenario);

        // APKs of a module deselected while downloading are not added. An existing entry for the
        // same path is replaced by the new info.
        if (success && scenario.selectToggle.isOn)
        {
            foreach (var k in apkInstallInfos.Keys)
            {
                if (Instance.apksToInstall.ContainsKey(k))
                {
                    Instance.apksToInstall.Remove(k);
                }

                Instance.apksToInstall.Add(k, apkInstallInfos[k]);
            }
        }

        Instance.UpdateApkDownloadStateIfNeeded();
    }


    void UpdateApkDownloadStateIfNeeded()
    {
        var state = IsWaitingOnDownloads();


        if (lastState != state)
        {
            onApksDownloadStateChange(state);
            lastState = state;
        }
    }


    public bool IsWaitingOnDownloads()
    {
        bool waiting = false;

        // True when any in-flight download belongs to a module currently selected for install;
        // downloads of unselected modules do not count.
        foreach (var scenario in downloadingScenarios)
        {
            if (Instance.scenariosToInstall.Values.Contains(scenario))
            {
                waiting = true;
            }
        }

        return waiting;
    }

    public List<Scenario.ApkInstallInfo> GetPreInstallApksForDeviceType(string deviceType)
    {
        var filteredApksToInstall = new List<Scenario.ApkInstallInfo>();

        Debug.Log("apksToInstall.Count "+apksToInstall.Count);
        foreach (var k in apksToInstall)
        {
            // The device match ignores case, so a config device of ABC matches a requested abc.
            if (k.Value.apkConfig.device.ToLower() == deviceType.ToLower())
            {
                filteredApksToInstall.Add(k.Value);
            }
        }

        return filteredApksToInstall;
    }
}
