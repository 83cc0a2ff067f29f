/*
 * Wraps the device-management endpoints as Unity coroutines that register and delete devices and
 * create device tokens. Each call first runs GetAuthenticationHeaders, which logs in and builds
 * the subscription, bearer and org-code headers. It then sends JSON through the HTTP helper and
 * hands the raw request, plus any parsed result, to a caller callback. Base URLs, keys and
 * credentials come from SystemConfig.current and Config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public static class EnterpriseAPI
{
    public const int DEVICE_ROOT_GROUP_ID = 2;
    /// <summary>
    /// One shared generator, so successive asset tags come from a single random sequence.
    /// </summary>
    private static System.Random random = new System.Random();

    /// <summary>
    /// Yields the login coroutine, so the token is known before the headers are built. The callback
    /// receives a fresh dictionary that callers may add to.
    /// </summary>
    public static IEnumerator GetAuthenticationHeaders(string username, string password,
        Action<Dictionary<string, string>> onComplete)
    {
        var accessToken = "";
        // The empty default stays if the callback never runs, which still yields a "Bearer "
        // header.
        yield return ROPCLogin.GetAccessToken(username, password, t => accessToken = t, true);

        var headers = new Dictionary<string, string>
        {
            { "Ocp-Apim-Subscription-Key", SystemConfig.current.subscriptionKey },
            { "Authorization", $"Bearer {accessToken}" },
            { "x-ent-org-code", Config.current.orgCode }
        };
        // Only header names are logged, never their values.
        foreach (var key in headers.Keys)
        {
            Debug.Log($"header key={key}");
        }
        onComplete(headers);
    }

    public static IEnumerator DeleteDevice(string serialNumber, Action<UnityWebRequest> onDeleteResult)
    {
        var deleteDeviceUrl = $"{SystemConfig.current.managerDomainUrl}/mdm/devices";
        Dictionary<string, string> headers = null;
        // The yield runs the header coroutine to its end, so headers is set by the time the next
        // line adds Content-Type.
        yield return GetAuthenticationHeaders(Config.getCurrentUsername(), Config.getCurrentPassword(), h => headers = h);
        headers.Add("Content-Type", "application/json");

        var deviceDeleteRequest = new DeviceDeleteRequest()
        {
            SerialNumbers = new List<string> { serialNumber }
        };


        // JsonUtility writes null string fields as empty strings, and this replaces every "" pair
        // with null. For example, {"Name":""} becomes {"Name":null}.
        var deviceDeleteRequestJson = JsonUtility.ToJson(deviceDeleteRequest).Replace("\"\"", "null");
        Debug.Log($"RegisterDevice body={deviceDeleteRequestJson}");
        var postData = new PostData()
        {
            data = System.Text.Encoding.UTF8.GetBytes(deviceDeleteRequestJson)
        };
        UnityWebRequest uwr = null;
        // The serial list travels as a JSON body on a DELETE request.
        yield return HTTP.Delete(deleteDeviceUrl, postData, headers, u => uwr = u);
        // The request goes back whatever its result, so the caller must check the status itself.
        onDeleteResult(uwr);
    }

    public static IEnumerator RegisterDevice(DeviceInfo deviceInfo, Action<UnityWebRequest, DeviceRegisterResponse> onRegisterResult)
    {
        var registerDeviceUrl = $"{SystemConfig.current.managerDomainUrl}/mdm/devices";
        Dictionary<string, string> headers = null;
        yield return GetAuthenticationHeaders(Config.getCurrentUsername(), Config.getCurrentPassword(), h => headers = h);
        headers.Add("Content-Type", "application/json");


        var deviceRegisterRequest = new DeviceRegisterRequest()
        {
            Devices = new List<DeviceInfo>() { deviceInfo }
        };


        var deviceRegisterRequestJson = JsonUtility.ToJson(deviceRegisterRequest).Replace("\"\"", "null");
        Debug.Log($"RegisterDevice body={deviceRegisterRequestJson}");
        var postData = new PostData()
        {
            data = System.Text.Encoding.UTF8.GetBytes(deviceRegisterRequestJson)
        };
        UnityWebRequest uwr = null;
        yield return HTTP.Post(registerDeviceUrl, postData, headers, u => uwr = u);
        DeviceRegisterResponse registerResponse = null;
        // There are three outcomes. A success whose body has a "devices": key is parsed with
        // Newtonsoft. A success whose body never mentions devices gets a made-up response holding
        // one device with the submitted serial. Anything else, including any failure, leaves
        // registerResponse null.
        if (uwr.result == UnityWebRequest.Result.Success && uwr.downloadHandler.text.Contains("\"devices\":"))
        {
            registerResponse = JsonConvert.DeserializeObject<DeviceRegisterResponse>(uwr.downloadHandler.text);
        }
        else if (!uwr.downloadHandler.text.Contains("devices") && uwr.result == UnityWebRequest.Result.Success)
        {
            registerResponse = new DeviceRegisterResponse() { devices = new List<Device>() { new Device() { serialNumber = deviceInfo.SerialNumber } } };
        }
        onRegisterResult(uwr, registerResponse);
    }

    public static IEnumerator GenerateDeviceToken(string deviceSerial, Action<string> onGenerateToken)
    {
        var createTokenUrl = $"{SystemConfig.current.managerDomainUrl}/mdm/devices/{deviceSerial}/token";
        Dictionary<string, string> headers = null;
        yield return GetAuthenticationHeaders(Config.getCurrentUsername(), Config.getCurrentPassword(), h => headers = h);

        UnityWebRequest request = null;
        // No PostData is given, so the POST carries no form or body.
        yield return HTTP.Post(createTokenUrl, null, headers, www => request = www);

        // Failure yields an empty string rather than null, and that is what the callback receives.
        var token = string.Empty;
        if (request.result == UnityWebRequest.Result.Success)
        {
            token = request.downloadHandler.text;
        }
        else
        {
            Debug.LogError($"request.responseCode={request.responseCode} request.error={request.error}");
        }
        if (string.IsNullOrEmpty(token))
        {
            Debug.LogError($"Unable to generate devicetoken for {deviceSerial}");
        }
        onGenerateToken(token);
    }

    /// <summary>
    /// Builds three random uppercase letters and then a number from 0 to 999, padded to three
    /// digits. For example, letters "QXA" with Next returning 7 give "QXA007".
    /// </summary>
    public static string GenerateRandomAssetTag()
    {
        var letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var prefix = new string(Enumerable.Range(0, 3).Select(_ => letters[random.Next(letters.Length)]).ToArray());
        var suffix = random.Next(1000).ToString("D3");
        return $"{prefix}{suffix}";
    }

    [Serializable]
    public class DeviceRegisterRequest
    {
        public List<DeviceInfo> Devices;
    }
    [Serializable]
    public class DeviceRegisterResponse
    {
        /// <summary>
        /// Every collection starts empty, so a key missing from the response JSON leaves an empty
        /// collection rather than null.
        /// </summary>
        public Dictionary<string, string> validationFailedInfo = new Dictionary<string, string>();
        public List<Device> devices = new List<Device>();
        public Dictionary<string, string> createDevicesFailedInfo = new Dictionary<string, string>();
    }
    [Serializable]
    public class Device
    {
        public string serialNumber;
    }

    [Serializable]
    public class DeviceDeleteRequest
    {
        public List<string> SerialNumbers;
    }


    /// <summary>
    /// See: https://portal.esper.io/docs/guides/developer/generateToken/
    /// </summary>
    [Serializable]
    public class DeviceInfo
    {
        /// <summary>
        /// Every field is a string, so any field left empty is sent as null by the "" replacement
        /// above.
        /// </summary>
        public string Type;
        public string Model;
        public string SerialNumber;
        public string Name;
        public string Notes;
        public string Location;
        public string UserAssignedLocation;
        public string TotalStorage;
        public string FreeStorage;
        public string State;
        public string GroupId;
        public string AdminPin;
        public string AssetTag;
        public string LifecycleState;
    }
}
