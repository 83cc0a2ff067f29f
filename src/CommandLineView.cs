/*
 * Runs a typed command line when input editing ends and appends its output lines to the on-screen
 * text. Commands starting with adb or aapt go to their own runners; all others go to the general
 * one.
 */
using UnityEngine;
using UnityEngine.UI;

public class CommandLineView : MonoBehaviour
{
    public Text outputText;
    public InputField inputField;
    public ScrollRect scrollView;

    void OnEnable()
    {
        inputField.onEndEdit.AddListener(OnInputFieldEndEdit);
    }

    void OnDisable()
    {
        inputField.onEndEdit.RemoveListener(OnInputFieldEndEdit);
    }


    void OnInputFieldEndEdit(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        var command = value.TrimStart(' ');

        // Prefix checks use plain StartsWith, so a line like adbx also goes to the adb runner.
        if (command.StartsWith("adb"))
            outputText.text += string.Join("\r\n", AdbCommand.Exec(command, null)) + "\r\n";
        else if (command.StartsWith("aapt"))
            outputText.text += string.Join("\r\n", AAPTCommand.Exec(command)) + "\r\n";
        else
            outputText.text += string.Join("\r\n", CommandUtil.Exec(command)) + "\r\n";

        scrollView.verticalNormalizedPosition = 0;
    }
}
