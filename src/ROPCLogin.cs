using System;
using System.Collections;
using SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Signs the operator in with the resource owner password grant and keeps the credentials for the
/// later token requests.
/// </summary>
public class ROPCLogin : MonoBehaviour
{
    private const string LOGIN_FAILED = "Sign-in failed. Please check your username and password";

    [SerializeField] private GameObject container;
    [SerializeField] private TMP_InputField usernameInput;
    [SerializeField] private TMP_InputField passwordInput;
    [SerializeField] private TextMeshProUGUI errorText;

    void Start()
    {
        Config.Initialize();
    }

    /// <summary>
    /// Hands back the access token, or an empty string when the request fails.
    /// </summary>
    public static IEnumerator GetAccessToken(string username, string password, Action<string> onComplete, bool deviceManagement)
    {
        var systemConfig = SystemConfig.current;
        var form = new WWWForm();
        form.AddField("grant_type", "password");
        form.AddField("username", username);
        form.AddField("password", password);
        form.AddField("client_id", systemConfig.clientId);
        form.AddField("scope", deviceManagement ? systemConfig.ropc_deviceManagementScope : systemConfig.ropc_scope);

        UnityWebRequest response = null;
        yield return HTTP.Post(systemConfig.ropc_url, new PostData() { paramsForm = form }, null, r => response = r);

        var accessToken = "";
        if (response.result == UnityWebRequest.Result.Success)
        {
            accessToken = JSON.Parse(response.downloadHandler.text)["access_token"];
        }
        else
        {
            Debug.LogError($"GetAccessToken failed {response.error}");
        }
        onComplete(accessToken);
    }

    public void PromptLogin()
    {
        container.SetActive(true);
    }

    public void Login()
    {
        StartCoroutine(LoginWithInput(usernameInput.text, passwordInput.text));
    }

    /// <summary>
    /// On success the credentials are kept base64-encoded in Config, the panel closes and the
    /// loaded-config listeners run.
    /// </summary>
    private IEnumerator LoginWithInput(string username, string password)
    {
        errorText.gameObject.SetActive(false);
        var accessToken = "";
        yield return GetAccessToken(username, password, t => accessToken = t, false);

        if (string.IsNullOrEmpty(accessToken))
        {
            errorText.text = LOGIN_FAILED;
            errorText.gameObject.SetActive(true);
            yield break;
        }

        Config.currentUsername = Scenario.Base64Encode(username);
        Config.currentPassword = Scenario.Base64Encode(password);
        container.SetActive(false);
        ConfigUpdater.onConfigLoaded();
    }
}
