using UnityEngine;

public class RegionUpdater : MonoBehaviour
{
    public const string REGION_PREF = "REGION";

    /// <summary>
    /// Region enum is converted to a lower case string
    /// to match the name of the file e.g. au.cfg
    /// </summary>
    public void UpdateRegion(Region newDefault)
    {
        // Saved right away, so the region survives a crash before Unity's usual save at quit.
        PlayerPrefs.SetString(REGION_PREF, newDefault.ToString().ToLower());
        PlayerPrefs.Save();
    }

    public void UpdateRegionViaDropdown(int newDefault)
    {
        // Dropdown indexes follow enum order: 0 is US and 1 is AU, so reordering either one
        // changes the mapping.
        UpdateRegion((Region)newDefault);
    }

    /// <summary>
    /// Names must stay as they are, since their lower-case forms are stored as the region value.
    /// </summary>
    public enum Region { US, AU };

}
