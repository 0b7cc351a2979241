// Stand-in for JaldetiaConnect.Regions, the maker's region library, which no registry here serves:
// only the member this project calls.
using System.Globalization;

namespace JaldetiaConnect.Regions;

public static class Names
{
    /// <summary>
    /// The two-letter ISO country code of a region code ("AT") or a culture name ("de-AT"); an
    /// unknown name throws ArgumentException.
    /// </summary>
    public static string ToCountryCode(string region)
    {
        return new RegionInfo(region).TwoLetterISORegionName;
    }
}
