/*
 * Holds the tool's settings as a JSON-serializable object read from settings.json in the streaming
 * assets folder. The current property builds a new instance and rereads the file on every access,
 * so each read sees the file's latest contents. Field defaults remain for anything the file omits
 * or when reading fails. SaveSettings writes a given instance back to the same file and then
 * reloads it.
 */
using System.IO;
using UnityEngine;

public class SystemConfig
{
    public static string settingsFileName = "settings.json";
    private static SystemConfig instance = null;
    public static SystemConfig current
    {
        get
        {
            // Each access rereads and parses the file, so reading several fields through current
            // in a row does one file read per access.
            ReloadSettings();
            return instance;
        }
    }

    public static void ReloadSettings()
    {
        instance = new SystemConfig();
        try
        {
            // FromJsonOverwrite replaces only fields present in the JSON, so a partial file keeps
            // the other defaults. A missing or unreadable file is logged and all defaults stay.
            JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, settingsFileName)), instance);
        }
        catch (System.Exception e) { Debug.LogException(e); }
    }

    public string managerPackageName = "com.elnolor.svrmanager";
    public string managerServicePackageName = "com.elnolor.crossplatform";
    public string managerDeviceOwnerComponentName = "com.elnolor.svrmanager.DeviceAdmin";
    public string managerDeviceOwnerComponentPath = "com.elnolor.svrmanager/.DeviceAdmin";
    public string managerDeviceKioskApp = "com.elnolor.svrmanager/com.unity3d.player.UnityPlayerActivity";
    public string managerDeviceServiceApp = "com.elnolor.crossplatform/crc648cf1d3a5a1d1dad2.DeviceService";

    public string managerAPKStreamingAssetPath = "NORSAFENManager.apk";
    public string serviceManagerAPKStreamingAssetPath = "SVRMDMService.apk";
    public string oculusOpenNativeSettingCommand = "adb shell \"am start -n 'com.android.settings/.Settings$AccountDashboardActivity'\"";

    public string managerAzureLoginUrl = "https://login.example/oauth2/v2.0/authorize?p=B2C_1_example-spa-prod-si&client_id=YOUR_CLIENT_ID&nonce=defaultNonce&redirect_uri=https%3A%2F%2Fjwt.ms&scope=https%3A%2F%2Flogin.example%2Fexample-api-prod%2Fec-analytics.read%20https%3A%2F%2Flogin.example%2Fexample-api-prod%2Fec-scenario.read&response_type=token&prompt=login";

    public string managerDomainUrl = "https://modules-api.example";

    public string azureBlobStorageEndpointUrl = "DefaultEndpointsProtocol=https;AccountName=YOUR_ACCOUNT_NAME;AccountKey=YOUR_ACCOUNT_KEY;EndpointSuffix=core.windows.net";
    public string azureBlobStorageBucket = "staging";

    public string deviceServiceNegotiateUrl = "https://devices-management.example/negotiate/device";

    public string tenantId = "YOUR_TENANT_ID";

    public string apiPath = "enterprise-api-staging";

    public string policyName = "B2C_1_enterprise-spa-staging-si";

    public string clientId = "YOUR_CLIENT_ID";

    public string clientSecret = "YOUR_CLIENT_SECRET";

    public string subscriptionKey = "";

    public string ropc_scope = "";
    public string ropc_deviceManagementScope = "";
    public string ropc_url = "";

    public string enableKioskCommand = "com.elnolor.ACTION_KIOSK_MODE_ENABLE";
    public string disableKioskCommand = "com.elnolor.ACTION_KIOSK_MODE_DISABLE";

    /// <summary>
    /// Defaults to false when absent from the file.
    /// </summary>
    public bool lock_org;

    public static void SaveSettings(SystemConfig systemcfg)
    {
        try {
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, settingsFileName), JsonUtility.ToJson(systemcfg));
            // After a write failure the reload is skipped and the error is only logged.
            ReloadSettings();
        }
        catch (System.Exception e) { Debug.LogException(e); }
    }
}
