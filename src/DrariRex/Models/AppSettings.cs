namespace DrariRex.Models;

public class UISettings
{
    public string Language { get; set; } = "en";
}

/// <summary>
/// Everything kept in settings.json. The cookie statistics are live state that running downloads
/// report into, so a copy shares them.
/// </summary>
public class AppSettings
{
    public DownloadSettings Download { get; set; } = new DownloadSettings();
    public UISettings UI { get; set; } = new UISettings();
    public YTDLPCookiesSettings YTDLPCookies { get; set; } = new YTDLPCookiesSettings();
    public bool UserAgreesLicense { get; set; }
    public string UID { get; set; } = Guid.NewGuid().ToString();

    public AppSettings Clone()
    {
        AppSettings copy = (AppSettings)MemberwiseClone();
        copy.Download = Download.Clone();
        copy.UI = new UISettings { Language = UI.Language };
        return copy;
    }
}
