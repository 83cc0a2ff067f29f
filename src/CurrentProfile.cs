/*
 * Holds one organisation's profile: its code, region, links and credentials. The username and
 * password are stored as Base64 text and decoded to UTF-8 strings each time they are read.
 */
using System;
using System.Text;

[Serializable]
public class CurrentProfile 
{
    public string OrgCode { get; private set; }
    public string region;
    private string orglogoLink;
    private string org360Link;
    private string encoded_username;
    private string encoded_password;
    public string environment = "prod";
    public CurrentProfile(string _orgCode, string _orgLogoLink, string _org360Link, string _encoded_username, string _encoded_password)
    {
        OrgCode = _orgCode;
        orglogoLink = _orgLogoLink;
        org360Link = _org360Link;
        encoded_username = _encoded_username;
        encoded_password = _encoded_password;
    }

    /// <summary>
    /// Throws FormatException when the stored text is not valid Base64, and ArgumentNullException
    /// when the field is null.
    /// </summary>
    public string getUsername() => Encoding.UTF8.GetString(Convert.FromBase64String(encoded_username));
    public string getPassword() => Encoding.UTF8.GetString(Convert.FromBase64String(encoded_password));
}
