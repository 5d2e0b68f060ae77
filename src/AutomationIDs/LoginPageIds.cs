/*
 * Supplies the automation identifiers for the login page's controls, each built once by passing a
 * shared page prefix and a control name to AutomationIdGenerator.GenerateID.
 */
namespace Core.AutomationIDs;

public static class LoginPageIds
{
    /// <summary>
    /// Every identifier below is built from this prefix, so changing it changes all of them at
    /// once.
    /// </summary>
    private const string Prefix = "LoginPage";
    
    /// <summary>
    /// These are static readonly fields rather than constants because their values come from a
    /// method call, evaluated when the class is first initialized.
    /// </summary>
    public static readonly string Root = AutomationIdGenerator.GenerateID(Prefix, "Root");
    public static readonly string VersionLabel = AutomationIdGenerator.GenerateID(Prefix, "Version");
    public static readonly string ServerChangeButton = AutomationIdGenerator.GenerateID(Prefix, "ServerChangeButton");
    public static readonly string UsernameEntry = AutomationIdGenerator.GenerateID(Prefix, "UsernameEntry");
    public static readonly string PasswordEntry = AutomationIdGenerator.GenerateID(Prefix, "PasswordEntry");
    public static readonly string RememberMeSwitch = AutomationIdGenerator.GenerateID(Prefix, "RememberMeSwitch");
    public static readonly string LoginButton = AutomationIdGenerator.GenerateID(Prefix, "LoginButton");
    public static readonly string Auth0Button = AutomationIdGenerator.GenerateID(Prefix, "Auth0Button");
    public static readonly string LoadingIndicator = AutomationIdGenerator.GenerateID(Prefix, "LoadingIndicator");
    public static readonly string DownloadProgress = AutomationIdGenerator.GenerateID(Prefix, "DownloadProgress");
}
