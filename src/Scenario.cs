/*
 * Drives one scenario entry in a list UI: it shows the scenario's name, description and banner
 * image, and downloads the scenario's APKs and their additional files for the supported device
 * types. Setup must run first, because the download and status methods read the device-type list
 * and scenario data it stores. DownloadApks runs DownloadOrGetApks on the display window. For each
 * matching APK, that method gets a signed URL through GetSasUri, downloads the file through
 * DownloadFileRememberPath and DownloadApk, tracks progress per slot, and returns one
 * ApkInstallInfo per APK path. PlayerPrefs keys built from app name and device remember where each
 * file or folder was saved, so a changed location deletes the old copy first. Banner images go
 * through StartDownloadPhoto and DownloadPhoto, which cache them on disk and share a static map so
 * that requests for a path already being fetched wait for the first one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;



public class Scenario : MonoBehaviour
{
    public static List<Scenario> downloadedScenarios = new List<Scenario>();
    /// <summary>
    /// Keyed by the local cache path of an image being fetched. The value is a multicast action of
    /// queued requests for the same path, and it runs once that fetch ends.
    /// </summary>
    private static Dictionary<string, Action> downloadingUrls = new Dictionary<string, Action>();

    [SerializeField] Image logo;
    [SerializeField] TextMeshProUGUI displayName;
    [SerializeField] TextMeshProUGUI displayDescription;
    [SerializeField] GameObject hasPicoApk;
    [SerializeField] GameObject hasOculusApk;
    public Toggle selectToggle;

    public GetScenarios.ScenarioData scenarioData;

    [SerializeField] GameObject downloadingState;
    [SerializeField] Image downloadingFill;
    [SerializeField] GameObject downloadComplete;
    [SerializeField] GameObject downloadFailed;
    [SerializeField] Button downloadButton;

    /// <summary>
    /// Set by DownloadApks and cleared in its completion callback, so a second call while a
    /// download runs does nothing.
    /// </summary>
    bool isDownloading;

    /// <summary>
    /// Holds each supported device type at most once, filled by Setup. It is null until Setup runs,
    /// so the download and status methods need Setup first.
    /// </summary>
    List<string> availableDeviceApks;

    /// <summary>
    /// Suffix for a file still being written; DownloadFileRememberPath renames the file without it
    /// only after a successful download.
    /// </summary>
    private const string incompleteDownloadFlag = ".incdl";

    /// <summary>
    /// Counts sprite-creation failures over the whole life of this component and is never reset,
    /// which limits DownloadPhoto to one retry.
    /// </summary>
    int failedDownloadAttempts = 0;

    public void Setup(
        GetScenarios.ScenarioData scenarioData,
        string accessToken,
        Action<Scenario, bool> onToggle
    )
    {
        // Clears listeners from an earlier Setup so that a reused item does not report toggles for
        // its old data as well.
        selectToggle.onValueChanged.RemoveAllListeners();

        // The banner URL ends in "filename=" plus bannerUri. When bannerUri is empty, IsUrlValid
        // rejects it and no request is made.
        StartDownloadPhoto(
            SystemConfig.current.managerDomainUrl
                + "/api/module/file?filename="
                + scenarioData.bannerUri,
            accessToken,
            (sprite) =>
            {
                logo.sprite = sprite;
            }
        );

        this.scenarioData = scenarioData;

        displayName.text = scenarioData.name;
        displayDescription.text = scenarioData.description;

        // The lambda captures this item, so the handler learns which entry changed and its new
        // value.
        selectToggle.onValueChanged.AddListener((value) => { onToggle(this, value); });

        availableDeviceApks = new List<string>();

        // Device types are added in a fixed order, first "quest" then "pico", and only if at least
        // one APK config names that device in any letter case.
        if (scenarioData.apkFiles.Count(x => x.device.ToLower() == "quest") > 0)
        {
            availableDeviceApks.Add("quest");
        }

        if (scenarioData.apkFiles.Count(x => x.device.ToLower() == "pico") > 0)
        {
            availableDeviceApks.Add("pico");
        }

        // When the APKs are not yet on disk, a download starts here only if the item is already
        // selected; a reused item no longer shows the complete state of its earlier data.
        if (AreAllApksDownloaded())
        {
            downloadComplete.SetActive(true);
            downloadButton.gameObject.SetActive(false);
        }
        else
        {
            downloadComplete.SetActive(false);
            // isDownloading can still be true from a download started earlier on this same
            // component, so the button stays hidden while it runs.
            downloadButton.gameObject.SetActive(!isDownloading);
            if (selectToggle.isOn)
            {
                DownloadApks();
            }
        }
    }

    /// <summary>
    /// Derives the cache file from the URL. If the same path is already being fetched, the request
    /// is queued until that fetch ends; otherwise DownloadPhoto starts at once.
    /// </summary>
    public void StartDownloadPhoto(string url, string access_token, Action<Sprite> onComplete = null)
    {
        if (String.IsNullOrEmpty(url))
        {
            return;
        }

        // The name is the text after the last "filename=", or else the last path segment. For
        // example, ".../file?filename=a.png" gives "a.png", and that name is Base64-encoded to
        // form the file name under "scenarios".
        string filename = "";
        if (url.Contains("filename="))
        {
            filename = url.Split(new string[] { "filename=" }, StringSplitOptions.None).Last();
        }
        else
        {
            filename = url.Split('/').Last();
        }

        var path = System.IO.Path.Combine(
            Application.persistentDataPath,
            "scenarios",
            Scenario.Base64Encode(filename)
        );

        // A queued request starts after the first fetch has finished, so its DownloadPhoto finds
        // the file on disk and only loads it.
        if (downloadingUrls.ContainsKey(path))
        {
            downloadingUrls[path] += () =>
            {
                StartCoroutine(DownloadPhoto(url, path, access_token, onComplete));
            };
        }
        else
        {
            StartCoroutine(DownloadPhoto(url, path, access_token, onComplete));
        }
    }

    public void DownloadApks()
    {
        if (!isDownloading)
        {
            isDownloading = true;
            ScenarioDisplayWindow.HandleScenarioDownloadStart(this);
            // The coroutine runs on the display window's instance rather than on this component,
            // so its life follows that object. The callback reports the install infos together
            // with whether every APK is now on disk.
            ScenarioDisplayWindow.Instance.StartCoroutine(DownloadOrGetApks(availableDeviceApks.ToArray(), (downloadedApkPaths) =>
           {
               isDownloading = false;
               ScenarioDisplayWindow.HandleScenarioDownloadFinish(this, downloadedApkPaths, AreAllApksDownloaded());
           }));
        }
    }

    /// <summary>
    /// Downloads, or finds already on disk, every APK for the given device types along with its
    /// additional files. It drives the progress bar and the complete or failed state, then passes a
    /// dictionary keyed by local APK path to the callback. An APK whose download fails still gets
    /// an entry, and the final state depends only on whether the APK files exist.
    /// </summary>
    public IEnumerator DownloadOrGetApks(string[] deviceTypes, Action<Dictionary<string, ApkInstallInfo>> onApksDownloadComplete)
    {
        // Resets the UI to the downloading state with an empty bar before any work starts.
        downloadButton.gameObject.SetActive(false);

        downloadFailed.SetActive(false);
        downloadComplete.SetActive(false);

        downloadingState.SetActive(true);
        downloadingFill.gameObject.SetActive(true);
        downloadingFill.fillAmount = 0f;

        List<GetScenarios.ApkConfig> apks = new List<GetScenarios.ApkConfig>();
        Dictionary<string, ApkInstallInfo> downloadedApks = new Dictionary<string, ApkInstallInfo>();

        // Device names are compared in lower case, so deviceTypes must already be lower case, as
        // availableDeviceApks is.
        foreach (var apkConfig in scenarioData.apkFiles)
        {
            if (deviceTypes.Contains(apkConfig.device.ToLower()))
            {
                apks.Add(apkConfig);
            }
        }

        // One progress slot per APK plus one per additional file. For example, APK A with two
        // files and APK B with none give four slots: A at 0, A's files at 1 and 2, and B at 3.
        int totalDownloads = 0;
        foreach (var apk in apks)
        {
            //apk count
            totalDownloads += 1;
            //additional files count
            totalDownloads += apk.additionalFiles.Count;
        }
        var downloadProgresses = new float[totalDownloads];
        int dlIndex = 0;

        foreach (var apkConfig in apks)
        {
            // An APK without sas gets no entry in the result dictionary; its progress slots are
            // passed over so later indices still line up.
            if (string.IsNullOrEmpty(apkConfig.sas))
            {
                Debug.LogError("uri invalid");
                dlIndex += 1 + apkConfig.additionalFiles.Count;
                continue;
            }

            string downloadUrl = "";
            bool apkFilesDownloadSuccess = true;

            Debug.Log($"Downloading {apkConfig.appName}", this);
            var getSasUri = SystemConfig.current.managerDomainUrl + "/api/module/file/sas?filename=" + apkConfig.sas;

            // getSasUri always contains "filename=", so the name is the text after its last
            // occurrence. This is apk.sas, unless sas contains that text itself.
            string filename = "";
            if (getSasUri.Contains("filename="))
            {
                filename = getSasUri.Split(new string[] { "filename=" }, StringSplitOptions.None).Last();
            }
            else
            {
                filename = getSasUri.Split('/').Last();
            }
            var installDestination = Path.Combine(Application.persistentDataPath, "scenarios", "apks");
            // This is the same Base64 path that IsApkDownloaded builds from apk.sas, so the status
            // checks find the file saved here.
            var actualPath = Path.Combine(installDestination, Scenario.Base64Encode(filename) + ".apk");
            var savedFileIdentifier = Scenario.GetSaveIdentifierForApkConfig(apkConfig);

            // downloadUrl stays empty if the signed-URL request fails, and the empty URL is then
            // passed to the download.
            yield return GetSasUri(
                getSasUri,
                (url) =>
                {
                    downloadUrl = url;
                }
            );

            // The slot is taken when the download starts, since a report can run after dlIndex has
            // moved on.
            var apkSlot = dlIndex;
            yield return DownloadFileRememberPath(savedFileIdentifier, actualPath, downloadUrl, new Progress<float>((progress) =>
            {
                downloadProgresses[apkSlot] = progress;
                downloadingFill.fillAmount = calculateTotalDownloadProgress(downloadProgresses);
            }), (success) =>
            {
                if (!success)
                {
                    apkFilesDownloadSuccess = false;
                }
            });
            dlIndex += 1;

            //additional files
            List<AdditionalFileInfo> additionalFileInfos = new List<AdditionalFileInfo>();
            bool hasAdditionalFiles = apkConfig.additionalFiles.Count > 0;
            // Additional files go in a folder named by sas under the apks folder. A sas such as
            // "../x" resolves outside that folder, so every file for that APK is skipped and its
            // slots are passed over.
            var additionalFilesFolderpath = Path.Combine(installDestination, apkConfig.sas);
            if (hasAdditionalFiles && !IsPathInside(installDestination, additionalFilesFolderpath))
            {
                Debug.LogError($"Invalid additional files location for {apkConfig.appName}");
                apkFilesDownloadSuccess = false;
                hasAdditionalFiles = false;
                dlIndex += apkConfig.additionalFiles.Count;
            }
            if (hasAdditionalFiles)
            {
                var savedAdditionalFilesIdentifier = Scenario.GetSaveIdentifierForApkAdditionalFiles(apkConfig);
                // Only a saved folder that still exists and differs from the target is deleted,
                // recursively, before the new location is recorded.
                if (DoesSavedPathExist(additionalFilesFolderpath, savedAdditionalFilesIdentifier, isDirectory: true, out var matchesSaved) && !matchesSaved)
                {
                    //different directory that the target, so delete the old one
                    Directory.Delete(PlayerPrefs.GetString(savedAdditionalFilesIdentifier), true);
                }
                PlayerPrefs.SetString(savedAdditionalFilesIdentifier, additionalFilesFolderpath);
                PlayerPrefs.Save();
                for (int i = 0; i < apkConfig.additionalFiles.Count; i++)
                {
                    var additionalFile = apkConfig.additionalFiles[i];
                    // This is a PlayerPrefs key per file index built from the APK path, not a file
                    // on disk. The file's folder is the value it remembers.
                    savedFileIdentifier = Path.Combine(actualPath, i + "");
                    //figure out the right place to download this file
                    var targetFolderpath = Path.Combine(additionalFilesFolderpath, additionalFile.blobName ?? "");
                    var targetFilepath = Path.Combine(targetFolderpath, additionalFile.fileName ?? "");
                    //additional file config points to the original file used to move it to the right place, in case the apk needs to be uninstalled
                    var additionalFileConfigFilepath = Path.Combine(targetFolderpath, additionalFile.fileName + ".adfcfg");
                    if (!(targetFolderpath == additionalFilesFolderpath || IsPathInside(additionalFilesFolderpath, targetFolderpath))
                        || !IsPathInside(additionalFilesFolderpath, targetFilepath)
                        || !IsPathInside(additionalFilesFolderpath, additionalFileConfigFilepath))
                    {
                        Debug.LogError($"Invalid additional file location for {apkConfig.appName}");
                        apkFilesDownloadSuccess = false;
                        continue;
                    }
                    var defaultPath = additionalFile.filePath;
                    // When no target path is given, ".obb" files default to the obb folder and all
                    // other files to the app's data files folder. For example, "main.obb" for app
                    // "x" gives "/sdcard/Android/obb/x/main.obb".
                    if (string.IsNullOrEmpty(defaultPath))
                    {
                        defaultPath = !additionalFile.fileName.EndsWith(".obb") ? $"/sdcard/Android/data/{apkConfig.appName}/files/{additionalFile.fileName}" : $"/sdcard/Android/obb/{apkConfig.appName}/{additionalFile.fileName}";
                    }
                    var additionalFileConfig = new AdditionalFileConfig(additionalFile.fileName, defaultPath);

                    getSasUri = SystemConfig.current.managerDomainUrl
                        + "/api/module/file/sas?filename="
                        + additionalFile.blobName;

                    yield return GetSasUri(
                        getSasUri,
                        (url) =>
                        {
                            downloadUrl = url;
                        }
                    );

                    // The slot is captured before the yield, for the same reason as apkSlot.
                    var fileSlot = i + dlIndex;
                    yield return DownloadFileRememberPath(savedFileIdentifier, targetFilepath, downloadUrl, new Progress<float>((progress) =>
                    {
                        downloadProgresses[fileSlot] = progress;
                        downloadingFill.fillAmount = calculateTotalDownloadProgress(downloadProgresses);
                    }), (success) =>
                    {
                        if (!success)
                        {
                            apkFilesDownloadSuccess = false;
                            return;
                        }
                        // Marks the slot full on success even if the last progress report was
                        // below 1.
                        downloadProgresses[fileSlot] = 1;
                        downloadingFill.fillAmount = calculateTotalDownloadProgress(downloadProgresses);
                    }, targetFolderpath);
                    // The flag is never reset within one APK. After any earlier failure for that
                    // APK, including the APK itself, later files are still downloaded but left out
                    // of additionalFileInfos and get no config file.
                    if (apkFilesDownloadSuccess)
                    {
                        AdditionalFileInfo fileInfo = new AdditionalFileInfo(targetFilepath, additionalFileConfig);

                        //save a .cfg in the folder to tell the user where to return this if the apk is uninstalled
                        File.WriteAllText(additionalFileConfigFilepath, JsonUtility.ToJson(additionalFileConfig));
                        additionalFileInfos.Add(fileInfo);
                    }
                }
                // Advances past this APK's file slots whether or not each file succeeded, so the
                // next APK's slots line up.
                dlIndex += apkConfig.additionalFiles.Count;
            }
            var scenarioConfig = GetScenarioConfigForApk(apkConfig);
            var apkInstallInfo = new ApkInstallInfo(actualPath, apkConfig, additionalFileInfos, scenarioConfig);

            // Dictionary.Add throws if two selected configs resolve to the same APK path.
            downloadedApks.Add(actualPath, apkInstallInfo);
        }

        // Success is judged from the APK files on disk for every device type, not from the
        // additional files or the flags above.
        if (AreAllApksDownloaded())
        {
            downloadingState.SetActive(false);
            downloadComplete.gameObject.SetActive(true);
        }
        else
        {
            downloadingState.SetActive(false);
            downloadFailed.SetActive(true);
        }

        onApksDownloadComplete(downloadedApks);
    }

    /// <summary>
    /// Builds the config from the first APK whose device matches in any letter case, or returns
    /// null when none does. downloadURL is sas up to its first '?'.
    /// </summary>
    public ScenarioConfig GetScenarioConfigForDevice(string deviceType)
    {
        foreach (var apk in scenarioData.apkFiles)
        {
            if (deviceType.ToLower() == apk.device.ToLower())
            {
                return new ScenarioConfig
                {
                    name = CleanHTMLText(scenarioData.name),
                    displayBackground = scenarioData.uri,
                    downloadURL = apk.sas.Split('?')[0],
                    packagName = apk.appName,
                    description = CleanHTMLText(scenarioData.description),
                    splashImageUrl = scenarioData.bannerUri,
                    scenarioName = CleanHTMLText(scenarioData.name),
                    scenarioId = scenarioData.id.ToString(),
                    storeAppVersionName = apk.apkFileVersion,
                    changeLog = CleanHTMLText(apk.description),
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Holds the same field mapping as GetScenarioConfigForDevice, but for a given APK. videoLink,
    /// runtime and additionalFilesString stay null.
    /// </summary>
    public ScenarioConfig GetScenarioConfigForApk(GetScenarios.ApkConfig apk)
    {
        return new ScenarioConfig
        {
            name = CleanHTMLText(scenarioData.name),
            displayBackground = scenarioData.uri,
            downloadURL = apk.sas.Split('?')[0],
            packagName = apk.appName,
            description = CleanHTMLText(scenarioData.description),
            splashImageUrl = scenarioData.bannerUri,
            scenarioName = CleanHTMLText(scenarioData.name),
            scenarioId = scenarioData.id.ToString(),
            storeAppVersionName = apk.apkFileVersion,
            changeLog = CleanHTMLText(apk.description),
        };
    }


    /// <summary>
    /// Forms the PlayerPrefs key for an APK's saved path, such as appName "app.x" with device "dev"
    /// giving "app.xdev". Every scenario with the same app name and device shares this key.
    /// </summary>
    public static string GetSaveIdentifierForApkConfig(GetScenarios.ApkConfig apkConfg)
    {
        return apkConfg.appName.ToString() + apkConfg.device;
    }

    public static string GetSaveIdentifierForApkAdditionalFiles(GetScenarios.ApkConfig apkConfg)
    {
        return GetSaveIdentifierForApkConfig(apkConfg) + "additional";
    }

    /// <summary>
    /// Returns whether the previously saved path still exists on disk, not whether the given path
    /// exists. matchesSaved tells whether the saved path equals the given one, and it is set even
    /// when nothing was saved.
    /// </summary>
    public bool DoesSavedPathExist(string path, string savedFileIdentifier, bool isDirectory, out bool matchesSaved)
    {
        var oldPath = PlayerPrefs.GetString(savedFileIdentifier, "");
        matchesSaved = oldPath == path;
        if (!string.IsNullOrEmpty(oldPath))
        {
            if (isDirectory)
                return Directory.Exists(oldPath);
            else
                return File.Exists(oldPath);
        }
        return false;
    }

    /// <summary>
    /// Records where a file, or the folder it lives in, is kept, and deletes an older copy at a
    /// different location. Unless the file is already present, it downloads the file through
    /// DownloadApk and reports success or failure to onComplete.
    /// </summary>
    IEnumerator DownloadFileRememberPath(string savedFileIdentifier, string filepath, string downloadUrl, System.Progress<float> onProgress, Action<bool> onComplete, string folderPathToRemember = null)
    {
        var usedCdn = true;
        var downloadSucceeded = false;

        Debug.Log($"filepath={filepath}\nidentifier={savedFileIdentifier}\nfolderPathToRemember={folderPathToRemember}");

        // When a folder is given, the folder rather than the file is tracked, checked and deleted.
        bool deletePath = !string.IsNullOrEmpty(folderPathToRemember);

        if (DoesSavedPathExist(deletePath ? folderPathToRemember : filepath, savedFileIdentifier, isDirectory: deletePath, out var matchesSaved) && !matchesSaved)
        {
            //path is different and shouldn't exist, so delete it
            var oldFilepath = PlayerPrefs.GetString(savedFileIdentifier);
            if (deletePath)
                Directory.Delete(oldFilepath, true);
            else
                File.Delete(oldFilepath);
        }
        // The new location is saved before the download, so a later run can find and remove it if
        // the target changes.
        PlayerPrefs.SetString(savedFileIdentifier, string.IsNullOrEmpty(folderPathToRemember) ? filepath : folderPathToRemember);
        PlayerPrefs.Save();

        // An existing file at the target is taken as complete with no further check, which is why
        // partial downloads are written under the incomplete suffix. For example, "X.apk"
        // downloads to "X.apk.incdl".
        if (!File.Exists(filepath))
        {
            //append a file flag to mark file incomplete
            filepath += incompleteDownloadFlag;

            //if its missing then download again
            var parentFolder = Path.GetDirectoryName(filepath);
            if (!Directory.Exists(parentFolder))
            {
                Directory.CreateDirectory(parentFolder);
            }

            // On success, the incomplete file is renamed to its final name, and filepath is
            // updated so the checks below use the final name.
            Action<bool /*success*/, string /*file location*/> downloadCompleteAction = (success, fileLocation) =>
            {
                downloadSucceeded = success;

                if (success)
                {
                    File.Move(filepath, filepath.Replace(incompleteDownloadFlag, ""));
                    filepath = filepath.Replace(incompleteDownloadFlag, "");
                }
                Debug.Log("1");
            };

            // Only in a region whose name contains "prod" does a CDN phase run. It makes up to ten
            // tries, waiting one second before each, and stops at the first success.
            if (Config.current.region.Contains("prod"))
            {
                //sometimes the cdn fails with a 403, but retrys eventually work
                int attempt = 10;
                while (attempt-- > 0 && !downloadSucceeded)
                {
                    yield return new WaitForSeconds(1f);
                    yield return DownloadApk(downloadUrl, filepath, true, downloadCompleteAction, onProgress);
                }
            }


            // usedCdn is never set false here. Any failed or skipped CDN phase is therefore
            // followed by one direct download, after the partial file is removed.
            if (!downloadSucceeded)
            {
                File.Delete(filepath);
                if (usedCdn)
                {
                    Debug.LogError("We fallbacking on direct link");
                    yield return DownloadApk(downloadUrl, filepath, false, downloadCompleteAction, onProgress);
                }
            }
        }
        else
        {
            Debug.LogError("found on local " + filepath);
            downloadSucceeded = true;
        }
        // On final failure the incomplete file is removed, so that the next run starts over.
        if (downloadSucceeded)
        {
            onComplete(true);
        }
        else
        {
            File.Delete(filepath);
            Debug.LogError("download failed " + filepath);
            onComplete(false);
        }
    }

    /// <summary>
    /// Returns the mean of the slot values, such as [1, 0.5, 0, 0] giving 0.375. An empty array
    /// would give NaN, but it is only called from per-slot callbacks, so at least one slot exists.
    /// </summary>
    public float calculateTotalDownloadProgress(float[] progresses)
    {
        float total = 0f;

        foreach (var n in progresses)
        {
            total += n;
        }

        total /= progresses.Length;
        return total;
    }

    /// <summary>
    /// Gets an access token for the stored credentials, then asks the manager API for a signed URL.
    /// It passes data.sasUri from the JSON reply to onComplete, or an empty string when the request
    /// fails.
    /// </summary>
    public IEnumerator GetSasUri(string sasUriUrl, Action<string> onComplete)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        string accessToken = "";

        yield return ROPCLogin.GetAccessToken(
            Config.getCurrentUsername(),
            Config.getCurrentPassword(),
            (token) =>
            {
                accessToken = token;
            },
            false
        );

        // Each request sends the subscription key, the bearer token and the organization code.
        headers.Add("Ocp-Apim-Subscription-Key", SystemConfig.current.subscriptionKey);
        headers.Add("Authorization", "Bearer " + accessToken);
        headers.Add("x-ent-org-code", Config.current.orgCode);

        Debug.Log("getSasUri=" + sasUriUrl);

        var downloadUrl = "";

        yield return HTTP.Get(
            sasUriUrl,
            headers,
            (www) =>
            {
                if (www.result == UnityWebRequest.Result.Success)
                {
                    var parsedData = SimpleJSON.JSON.Parse(www.downloadHandler.text);
                    downloadUrl = parsedData["data"]["sasUri"];
                }
            }
        );

        onComplete(downloadUrl);
    }

    void OnDestroy()
    {
        HTTP.Release();
    }

    /// <summary>
    /// Downloads one file to filePath and reports whether it succeeded. In CDN mode, the listed
    /// storage hosts are swapped for the CDN host and caching headers are added before the request.
    /// </summary>
    IEnumerator DownloadApk(string downloadUrl, string filePath, bool useCdn, Action<bool, string> onComplete, System.IProgress<float> onProgress = null)
    {
        Debug.Log("downloadUrl=" + downloadUrl?.Split('?')[0]);

        Dictionary<string, string> headers = new Dictionary<string, string>();
        if (useCdn)
        {
            downloadUrl = downloadUrl.Replace("https://storage-ae.example", "https://cdn.example").Replace("https://storage-eus.example", "https://cdn.example");

            // For manager domains containing "api-anz" or "api-us", a location parameter is added
            // in front of "sv". For example, "...?sv=..." becomes "...?x-location=au&sv=..." for
            // "api-anz".
            if (SystemConfig.current.managerDomainUrl.Contains("api-anz") || SystemConfig.current.managerDomainUrl.Contains("api-us")) {
                downloadUrl = downloadUrl.Replace("?sv", SystemConfig.current.managerDomainUrl.Contains("api-anz") ? "?x-location=au&sv" : "?x-location=us&sv");
            }
            headers.Add("Cache-Control", "max-age=172800");
            headers.Add("x-sercret", "secret");
        }

        bool downloadComplete = false;
        bool downloadSuccess = false;

        yield return HTTP.DownloadAsync(
            downloadUrl,
            filePath,
            headers,
            new Progress<float>((progress) =>
            {
                if(onProgress != null)
                {
                    onProgress?.Report(progress);
                }
                // A report of 1 means success and -1 means failure. Both end the wait below, and
                // every report is also passed on to onProgress.
                if (progress == 1 || progress == -1)
                {
                    downloadComplete = true;
                    downloadSuccess = progress == 1;
                }
            })
        );


        // Waits frame by frame until one of those final reports arrives.
        while (!downloadComplete)
        {
            yield return null;
        }

        onComplete(downloadSuccess, filePath);
    }

    /// <summary>
    /// Checks each supported device type through IsApkDownloaded. With no device types, it returns
    /// true. The return inside the lambda only ends that element's check.
    /// </summary>
    public bool AreAllApksDownloaded()
    {
        bool areApksMissing = false;
        availableDeviceApks.ForEach(x =>
        {
            string fp;
            if (!IsApkDownloaded(x, out fp))
            {
                areApksMissing = true;
                return;
            }
        });
        return !areApksMissing;
    }

    /// <summary>
    /// Checks, for every supported device type, that each additional file of each matching APK
    /// exists under its final name. Files still carrying the incomplete suffix count as missing.
    /// </summary>
    public bool AreAllAdditionalFilesDownloaded()
    {
        bool additionalFilesMissing = false;
        availableDeviceApks.ForEach(x =>
        {
            foreach (var apk in scenarioData.apkFiles)
            {
                foreach (var additionalFile in apk.additionalFiles)
                {
                    if (apk.device.ToLower() == x.ToLower())
                    {
                        // The same <apks>/<sas>/<blobName>/<fileName> layout that DownloadOrGetApks saves to.
                        if (!File.Exists(Path.Combine(Application.persistentDataPath, "scenarios", "apks", apk.sas, additionalFile.blobName ?? "", additionalFile.fileName ?? "")))
                        {
                            additionalFilesMissing = true;
                        }
                    }
                }
            }
        });

        return !additionalFilesMissing;
    }

    /// <summary>
    /// Collects the APK path for each supported device type whose file is on disk, giving at most
    /// one path per type.
    /// </summary>
    public List<string> GetDownloadedApkPaths()
    {
        List<string> apks = new List<string>();
        availableDeviceApks.ForEach(x =>
        {
            string filepath;
            if (IsApkDownloaded(x, out filepath))
            {
                apks.Add(filepath);
            }
        });
        return apks;
    }

    /// <summary>
    /// Only the first APK config for the device type is checked. An unknown type logs an error and
    /// returns false with an empty path.
    /// </summary>
    public bool IsApkDownloaded(string deviceType, out string filepath)
    {
        var deviceTarget = deviceType.ToLower();
        filepath = "";
        foreach (var apk in scenarioData.apkFiles)
        {
            if (apk.device.ToLower() == deviceTarget)
            {
                filepath = Path.Combine(Application.persistentDataPath, "scenarios", "apks", Base64Encode(apk.sas) + ".apk");
                return File.Exists(filepath);
            }
        }
        Debug.LogError($"Could not find apk file for {deviceType} for {scenarioData.name}");
        return false;
    }

    /// <summary>
    /// Resolves both paths and requires the path to start with the base plus a separator and to be
    /// longer than it. For example, base "/a/b" accepts "/a/b/c" but rejects "/a/b" itself and
    /// "/a/bc".
    /// </summary>
    private static bool IsPathInside(string baseFolder, string path)
    {
        var fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.Ordinal);
    }

    /// <summary>
    /// Encodes the UTF-8 bytes of the text as standard Base64. The result is used to name cache and
    /// APK files.
    /// </summary>
    public static string Base64Encode(string plainText)
    {
        var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        return System.Convert.ToBase64String(plainTextBytes);
    }

    /// <summary>
    /// Null or empty text gives an empty string. A double-encoded ampersand such as "&amp;amp;amp;"
    /// becomes "&amp;amp;" and then "&amp;" after the second replace.
    /// </summary>
    public string CleanHTMLText(string text)
    {
        //these "amp;", "&amp;" has to be removed BEFORE replaced with "&"
        text = string.IsNullOrEmpty(text) ? string.Empty : text.Replace("&amp;", "&").Replace("amp;", string.Empty);
        // "&quot;" becomes an apostrophe, not a double quote, and "&nbsp;" is removed rather than
        // turned into a space.
        text = text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "'").Replace("&apos;", "'").Replace("&nbsp;", "");
        return text;
    }

    static bool IsUrlValid(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                var query = uri.Query;
                if (string.IsNullOrWhiteSpace(query))
                {
                    return false;
                }
                else
                {
                    return query.Contains("filename=") && query.Split(new string[] { "filename=" }, StringSplitOptions.None)[1].Length > 0;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Fetches the image into the cache path unless the file is already there, loads it from disk
    /// as a texture and wraps it in a sprite. It then passes the sprite, or null after a failure,
    /// to onComplete.
    /// </summary>
    private IEnumerator DownloadPhoto(string url, string path, string access_token, Action<Sprite> onComplete = null)
    {
        if (!IsUrlValid(url))
            yield break;

        Sprite spriteToUse = null;

        Texture2D remoteTexture = null;

        var www = UnityWebRequest.Get(url);
        www.SetRequestHeader("Ocp-Apim-Subscription-Key", SystemConfig.current.subscriptionKey);
        // The token is sent exactly as passed in, with no "Bearer " prefix added here.
        www.SetRequestHeader("Authorization", access_token);

        if (!System.IO.File.Exists(path))
        {
            // Registers the path as in flight so that StartDownloadPhoto queues later requests for
            // it. The entry is removed below after the queued requests run.
            downloadingUrls.Add(path, () => { });
            www.downloadHandler = new DownloadHandlerFile(path);
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                //handle image web request errors
                Debug.Log(www.error);
                System.IO.File.Delete(path);
            }
            else
            {
                // On success, PlayerPrefs maps the URL to its cache path.
                PlayerPrefs.SetString(url, path);
                PlayerPrefs.Save();
            }

            while (!www.isDone || !www.downloadHandler.isDone)
            {
                if (www.result != UnityWebRequest.Result.Success)
                {
                    //handle image web request errors
                    Debug.Log(www.error + " " + www.url);
                    yield break;
                }
                yield return null;
            }

            // Queued requests run whether the fetch succeeded or not. After a failure the file is
            // gone, so they fetch it again.
            if (downloadingUrls.ContainsKey(path))
            {
                downloadingUrls[path]();
                downloadingUrls.Remove(path);
            }

        }

        www.Dispose();
        // The image is always read from the cache file, whether it was just downloaded or already
        // present.
        www = UnityWebRequestTexture.GetTexture("file://" + path);
        yield return www.SendWebRequest();

        while (!www.isDone || !www.downloadHandler.isDone)
        {

            if (www.result != UnityWebRequest.Result.Success)
            {
                //handle image web request errors
                Debug.Log(www.error + " " + www.url);
                System.IO.File.Delete(path);
                www.Dispose();
                yield break;
            }
            yield return null;
        }

        try
        {
            remoteTexture = ((DownloadHandlerTexture)www.downloadHandler).texture;
            if (remoteTexture)
            {
                Rect rec = new Rect(0, 0, remoteTexture.width, remoteTexture.height);
                remoteTexture.wrapMode = TextureWrapMode.Clamp;
                remoteTexture.filterMode = FilterMode.Bilinear;
                spriteToUse = Sprite.Create(remoteTexture, rec, new Vector2(0.5f, 0.5f), 100);
            }
            else
            {
                // A texture that comes back empty yields a 100 by 100 sprite with no texture
                // instead of null.
                spriteToUse = Sprite.Create(null, new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f), 100);
            }
            www.Dispose();
        }
        catch (Exception e)
        {
            Debug.LogError($"Encountered error creating sprite {e.Message}");
            Debug.LogException(e);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // The cache file is deleted before the retry, so the retry downloads it again.
            failedDownloadAttempts++;
            if (failedDownloadAttempts < 2)
            {
                Debug.LogError($"Download failed, retrying {failedDownloadAttempts} time(s)");
                StartDownloadPhoto(url, access_token, onComplete);
            }
            else
            {
                Debug.LogError($"Download failed with {failedDownloadAttempts} attempt(s)");
            }
        }

        // onComplete runs even after a failed attempt, with a null sprite. When a retry was
        // started, it runs again when the retry finishes.
        if (onComplete != null)
        {
            onComplete(spriteToUse);
        }
    }

    /// <summary>
    /// Describes one downloaded APK: its local path, its source config, the additional files that
    /// succeeded, and the config built for it.
    /// </summary>
    public class ApkInstallInfo
    {
        public string apkPath;
        public ScenarioConfig scenarioConfig;
        public GetScenarios.ApkConfig apkConfig;
        public List<AdditionalFileInfo> additionalFileInfos;

        public ApkInstallInfo(string apkPath, GetScenarios.ApkConfig apkConfig, List<AdditionalFileInfo> additionalFileInfos, ScenarioConfig scenarioConfig)
        {
            this.apkPath = apkPath;
            this.scenarioConfig = scenarioConfig;
            this.apkConfig = apkConfig;
            this.additionalFileInfos = additionalFileInfos;
        }
    }

    /// <summary>
    /// Pairs where an additional file was downloaded with the target location it should be copied
    /// to on the device.
    /// </summary>
    public class AdditionalFileInfo
    {
        public string downloadedFilepath;
        public AdditionalFileConfig config;

        public AdditionalFileInfo(string downloadedFilepath, AdditionalFileConfig config)
        {
            this.downloadedFilepath = downloadedFilepath;
            this.config = config;
        }
    }

    /// <summary>
    /// JsonUtility serializes the public fields of this type, and DownloadOrGetApks writes them to
    /// the ".adfcfg" file.
    /// </summary>
    [Serializable]
    public class AdditionalFileConfig
    {
        public string targetFilename;
        public string targetFilepath;

        public AdditionalFileConfig(string targetFilename, string targetFilepath)
        {
            this.targetFilename = targetFilename;
            this.targetFilepath = targetFilepath;
        }
    }

    /// <summary>
    /// Describes a scenario for installing and display. The Get methods above fill every field
    /// except videoLink, runtime and additionalFilesString.
    /// </summary>
    [Serializable]
    public class ScenarioConfig
    {
        public string downloadURL;
        public string videoLink;
        public string displayBackground;
        public string packagName;
        public string name;
        public string description;
        public string splashImageUrl;
        public string scenarioName;
        public string scenarioId;
        public string storeAppVersionName;
        public string changeLog;
        public string runtime;
        public string additionalFilesString;

        /// <summary>
        /// Joins the fields as "key=value" pairs split by '|'. The packagName field is written
        /// under the key "packageName".
        /// </summary>
        public override string ToString()
        {
            return $"downloadUrl={downloadURL}" +
                $"|videoLink={videoLink}" +
                $"|displayBackground={displayBackground}" +
                $"|packageName={packagName}" +
                $"|name={name}" +
                $"|description={description}" +
                $"|splashImageUrl={splashImageUrl}" +
                $"|scenarioName={scenarioName}" +
                $"|scenarioId={scenarioId}" +
                $"|storeAppVersionName={storeAppVersionName}" +
                $"|changeLog={changeLog}" +
                $"|runtime={runtime}" +
                $"|additionalFilesString={additionalFilesString}";
        }
    }
}
