/*
 * Shows a panel asking for text about one device and passes the entered text to a callback on
 * submit. PromptInfo carries the device id, the callback and an optional character limit. While
 * the panel is enabled it enforces that limit and listens for device detachment, closing itself if
 * its device is removed. Disabling it clears the text, the limit, the device id and any error
 * message.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using System;
using UnityEngine.EventSystems;

public class PromptInfo
{
    public string deviceId;
    public Action<string> onSubmitAction;
    public int maxChars;

    /// <summary>
    /// A maxChars of 0 means no limit is enforced.
    /// </summary>
    public PromptInfo(string deviceId, Action<string> onSubmitAction, int maxChars = 0)
    {
        this.deviceId = deviceId;
        this.onSubmitAction = onSubmitAction;
        this.maxChars = maxChars;
    }
}

public class PromptDeviceForString : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI deviceSn;
    [SerializeField]
    private TMP_InputField promptInputField;
    [SerializeField]
    private TextMeshProUGUI errorInfo;
    private string currentDeviceId;
    private Action<string> onSubmitAction;
    private int maxChars;


    public void PromptForDevice(PromptInfo promptInfo)
    {
        deviceSn.text = $"Device S/N: {promptInfo.deviceId}";
        promptInputField.text = string.Empty;
        currentDeviceId = promptInfo.deviceId;
        gameObject.SetActive(true);
        // Simulates a pointer click on the field so it takes focus without the user clicking.
        promptInputField.OnPointerClick(new PointerEventData(EventSystem.current));
        onSubmitAction = promptInfo.onSubmitAction;
        maxChars = promptInfo.maxChars;
    }

    public void RepromptWithError(PromptInfo promptInfo, string errorMsg)
    {
        if (errorInfo != null)
        {
            errorInfo.text = errorMsg;
            errorInfo.gameObject.SetActive(true);
        }
        PromptForDevice(promptInfo);
    }

    /// <summary>
    /// Drops only the last character whenever the text is longer than the limit. For example, with
    /// a limit of 4, typing "abcde" leaves "abcd".
    /// </summary>
    private void EnforceMaxCharsInputField(string value)
    {
        if (maxChars > 0 && value.Length > maxChars)
        {
            promptInputField.text = value.Substring(0, value.Length - 1);
        }
    }

    public void Submit()
    {
        // The callback gets the text first, then hiding the panel runs OnDisable, which clears it.
        this.onSubmitAction?.Invoke(promptInputField.text);
        this.gameObject.SetActive(false);
    }


    private void OnEnable()
    {
        promptInputField.onValueChanged.AddListener(EnforceMaxCharsInputField);
        // Called on enable, so the field takes focus each time the panel appears.
        promptInputField.ActivateInputField();
        DeviceScanner.Instance.onDeviceDeattached.AddListener(DeviceScanner_onDeviceDeattached);
    }

    private void OnDisable()
    {
        if (errorInfo != null)
        {
            errorInfo.gameObject.SetActive(false);
        }
        // Resets the limit, so a later prompt without one is unrestricted.
        maxChars = 0;
        promptInputField.onValueChanged.RemoveListener(EnforceMaxCharsInputField);
        promptInputField.text = string.Empty;
        currentDeviceId = string.Empty;
        DeviceScanner.Instance.onDeviceDeattached.RemoveListener(DeviceScanner_onDeviceDeattached);
    }

    private void DeviceScanner_onDeviceDeattached(string deviceId)
    {
        // Closes only when the detached device is the one being prompted for.
        if (currentDeviceId == deviceId)
        {
            this.gameObject.SetActive(false);
        }
    }
}
