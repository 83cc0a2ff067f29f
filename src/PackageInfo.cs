/// <summary>
/// Holds an app's package name, installer and version name; ToString prints all three.
/// </summary>
public class PackageInfo
{
    public string packageName;
    public string installer;
    public string versionName;

    public override string ToString()
    {
        return string.Format("package:{0} installer={1} versionName={2}", packageName, installer, versionName);
    }
}
