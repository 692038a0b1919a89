namespace BriveLix;

/// <summary>One Windows client: its exe, whether it takes --play, its site and its install folder.</summary>
internal sealed record ClientProfile(string DisplayName, string ExeName, bool PlayFlag, string BaseUrl, string Folder)
{
    /// <summary>The text of the client's AppSettings.xml.</summary>
    public string AppSettings =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Settings>\r\n\t<BaseUrl>" + BaseUrl + "</BaseUrl>\r\n</Settings>\r\n";
}

internal static class ClientCatalog
{
    /// <summary>
    /// 2016 and 2018 have one client each and ignore dev; every other year gets the 2020 client.
    /// </summary>
    public static ClientProfile Select(string year, bool dev) => year switch
    {
        "2016" => new ClientProfile("Dalratra 2016 Client", "DalratraPlayer2016.exe", true, "http://www.playsite.example/", "2016"),
        "2018" => new ClientProfile("Dalratra 2018 Client", "DalratraPlayer2018.exe", false, "https://www.playsite.example/", "2018"),
        _ when dev => new ClientProfile("Dalratra 2020 Dev Client", "DevDalratraPlayerBeta.exe", true, "https://www.playsite.example/", "2020dev"),
        _ => new ClientProfile("Dalratra 2020 Client", "DalratraPlayer.exe", true, "https://www.playsite.example/", "2020"),
    };
}
