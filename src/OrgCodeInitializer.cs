/*
 * Shows and edits the organisation code held in Config. When a config finishes loading, it checks
 * the stored code and opens the entry panel if the code is blank. Otherwise it shows the code and
 * sets whether the change button is usable from lock_org. Saving a valid code writes the config,
 * updates the label and raises onCodeSaved.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class OrgCodeInitializer : MonoBehaviour
{
    [SerializeField]
    private GameObject container;

    [SerializeField]
    private InputField inputField;

    [SerializeField]
    private Text statusText;

    [SerializeField]
    private Text currentOrganizationText;

    private const string INVALID_CODE = "Invalid Organisation Code. Please try again";
    public UnityEvent onCodeSaved;

    [SerializeField] private Button orgCodeChangeButton;

    private void OnEnable()
    {
        // Subscribing only while enabled keeps the static event from calling into a disabled or
        // destroyed instance.
        ConfigUpdater.onConfigLoaded += TrySetOrgCode;
    }

    private void OnDisable()
    {
        ConfigUpdater.onConfigLoaded -= TrySetOrgCode;
    }

    private void TrySetOrgCode()
    {
        var currentOrgCode = Config.current.orgCode;
        if (!ValidateOrgCode(currentOrgCode))
        {
            PromptOrgCode();
        }
        else
        {
            currentOrganizationText.text = "Organization: " + currentOrgCode;
        }
        // Runs on both branches, so a locked org disables the change button even while the entry
        // panel is open.
        orgCodeChangeButton.interactable = !SystemConfig.current.lock_org;
    }

    public void PromptOrgCode()
    {
        // The field is cleared so the user starts from an empty entry.
        inputField.text = "";
        container.SetActive(true);
    }

    public void UpdateOrgCode(string newOrgCode)
    {
        // Any earlier error message is hidden before the new code is checked.
        statusText.gameObject.SetActive(false);
        if (!ValidateOrgCode(newOrgCode))
        {
            statusText.text = INVALID_CODE;
            statusText.gameObject.SetActive(true);
            return;
        }
        // The code is changed on Config.current and then saved through Config.SaveConfig.
        var updatedConfig = Config.current;
        updatedConfig.orgCode = newOrgCode;
        Config.SaveConfig(updatedConfig);
        currentOrganizationText.text = "Organization: " + newOrgCode;
        onCodeSaved.Invoke();
    }

    /// <summary>
    /// Changes only the label, with nothing saved and no event raised.
    /// </summary>
    public void UpdateOrgCodeVisualOnly(string newOrgCode)
    {        
        currentOrganizationText.text = "Organization: " + newOrgCode;        
    }

    public void UpdateOrgCodeFromInputField(InputField inputField)
    {
        UpdateOrgCode(inputField.text);
    }

    /// <summary>
    /// Any non-null, non-empty string passes, including one made only of spaces.
    /// </summary>
    public bool ValidateOrgCode(string code)
    {
        if (!string.IsNullOrEmpty(code))
        {
            return true;
        }
        return false;
    }
}
