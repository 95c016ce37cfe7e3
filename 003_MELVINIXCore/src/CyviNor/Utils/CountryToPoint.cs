/*
 * Maps a country code string to a fixed System.Windows.Point by looking it up in a built-in table.
 * The constructor fills a private list with 170 entries, each holding a name, a code and a point.
 * PtFromCountryCode scans that list for the first entry whose code equals the argument under an
 * invariant-culture, case-sensitive comparison. When nothing matches, including for null or empty
 * input, it returns the current DefaultPoint instead, so every call yields a point. The list is
 * private and is filled only during construction, and each instance builds its own copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CyviNor.Utils;

/// <summary>
/// Lookups cost a linear scan of the table, and a miss falls back to a caller-settable point. An
/// instance is usable as soon as the constructor returns because the table is already filled by
/// then.
/// </summary>
public class CountryToPoint
{
    /// <summary>
    /// Holds the lookup table in insertion order. Order matters because the lookup returns the
    /// first match, so an earlier entry would shadow any later one with the same code. The field is
    /// readonly, but the list itself is mutable; only InitList adds to it, and InitList runs once
    /// per instance from the constructor.
    /// </summary>
    private readonly List<CountryCenter> _countries = [];

    /// <summary>
    /// Fills the table eagerly, so the first PtFromCountryCode call does not pay any setup cost and
    /// never sees an empty list.
    /// </summary>
    public CountryToPoint()
    {
        // Runs once per instance. Calling InitList a second time would append all 170 entries
        // again; lookups would still return the first copies, but each miss would scan twice as
        // far.
        InitList();
    }

    /// <summary>
    /// Fallback for codes the table does not contain. Point is a struct, so until it is set this is
    /// (0,0). It is read at the moment of each lookup, so setting it later changes the result of
    /// every later miss but leaves the stored table untouched.
    /// </summary>
    public Point DefaultPoint { get; set; }

    /// <summary>
    /// Resolves a code to its stored point, or to DefaultPoint on a miss. For example, "FR" finds
    /// the France entry and returns (2021.5643756050338, 1244.5614714424007). "fr" returns
    /// DefaultPoint because the comparison is case-sensitive, and so do " FR" and "FR " because no
    /// trimming is done. The code must match the stored string exactly, including the entries whose
    /// codes are not two letters.
    /// </summary>
    public Point PtFromCountryCode(string countryCode)
    {
        // Calls Equals on the stored code, not on the argument, so a null countryCode does not
        // throw: string.Equals(string, StringComparison) returns false for a null value, and the
        // scan ends without a match. An empty string also matches nothing here. InvariantCulture
        // compares with culture-aware rules that do not depend on the machine's current culture,
        // and it still distinguishes upper and lower case.
        var coutryCenter = _countries.FirstOrDefault(cc => cc.CountryCode.Equals(countryCode, StringComparison.InvariantCulture));
        // FirstOrDefault yields null for a class type when nothing matched, and that null selects
        // the fallback. The returned Point is a struct, so changing the returned value does not
        // alter the stored entry or DefaultPoint.
        return coutryCenter == null ? DefaultPoint : coutryCenter.Point;
    }

    /// <summary>
    /// Adds every entry with a literal name, code and point. Nothing is computed or scaled: each
    /// point is returned exactly as written below. Because lookups stop at the first match, any new
    /// entry whose code already exists would never be found.
    /// </summary>
    private void InitList()
    {
        // Each entry sets all three properties. The lookup dereferences CountryCode on every entry
        // it reaches, so an entry added without a code would throw a NullReferenceException once a
        // scan got that far.
        _countries.Add(new CountryCenter { Country = "New Zealand", CountryCode = "NZ", Point = new Point(3919.7715392061964, 2366.1723136495643) });
        _countries.Add(new CountryCenter { Country = "Australia", CountryCode = "AU", Point = new Point(3498.2265246853826, 2130.3078412391096) });
        _countries.Add(new CountryCenter { Country = "Papua New Guinea", CountryCode = "PG", Point = new Point(3607.376573088093, 1918.2807357212005) });
        _countries.Add(new CountryCenter { Country = "New Caledonia", CountryCode = "NC", Point = new Point(3843.2410454985475, 2082.633107454017) });
        _countries.Add(new CountryCenter { Country = "Fiji", CountryCode = "FJ", Point = new Point(3982.5014520813165, 2042.48596321394) });
        _countries.Add(new CountryCenter { Country = "Vanuatu", CountryCode = "VU", Point = new Point(3859.55082284608, 2011.1210067763793) });
        _countries.Add(new CountryCenter { Country = "Solomon Is.", CountryCode = "SB", Point = new Point(3801.839303000968, 1959.6824782187803) });
        _countries.Add(new CountryCenter { Country = "Indonesia", CountryCode = "ID", Point = new Point(3287.454017424976, 1865.5876089060987) });
        _countries.Add(new CountryCenter { Country = "Malaysia", CountryCode = "MY", Point = new Point(3276.1626331074544, 1805.3668925459826) });
        _countries.Add(new CountryCenter { Country = "Philippines", CountryCode = "PH", Point = new Point(3400.367860600194, 1753.9283639883836) });
        _countries.Add(new CountryCenter { Country = "Thailand", CountryCode = "TH", Point = new Point(3126.865440464666, 1662.3426911907068) });
        _countries.Add(new CountryCenter { Country = "Cambodia", CountryCode = "KH", Point = new Point(3164.5033881897384, 1698.726040658277) });
        _countries.Add(new CountryCenter { Country = "Vietnam", CountryCode = "VN", Point = new Point(3207.159728944821, 1698.726040658277) });
        _countries.Add(new CountryCenter { Country = "Lao PDR", CountryCode = "LA", Point = new Point(3156.975798644724, 1624.704743465634) });
        _countries.Add(new CountryCenter { Country = "Myanmar", CountryCode = "MM", Point = new Point(3074.1723136495643, 1588.321393998064) });
        _countries.Add(new CountryCenter { Country = "India", CountryCode = "IN", Point = new Point(2869.67279767667, 1588.321393998064) });
        _countries.Add(new CountryCenter { Country = "Bangladesh", CountryCode = "BD", Point = new Point(3008.9332042594388, 1563.2294288480155) });
        _countries.Add(new CountryCenter { Country = "Bhutan", CountryCode = "BT", Point = new Point(3006.4240077444338, 1525.591481122943) });
        _countries.Add(new CountryCenter { Country = "Nepal", CountryCode = "NP", Point = new Point(2934.9119070667957, 1515.5546950629234) });
        _countries.Add(new CountryCenter { Country = "China", CountryCode = "CN", Point = new Point(3168.267182962246, 1441.5333978702809) });
        _countries.Add(new CountryCenter { Country = "Mongolia", CountryCode = "MN", Point = new Point(3151.957405614715, 1243.3068731848984) });
        _countries.Add(new CountryCenter { Country = "Japan", CountryCode = "JP", Point = new Point(3549.6650532429812, 1401.3862536302033) });
        _countries.Add(new CountryCenter { Country = "Korea", CountryCode = "KR", Point = new Point(3429.2236205227496, 1402.6408518877056) });
        _countries.Add(new CountryCenter { Country = "Dem. Rep. Korea", CountryCode = "KP", Point = new Point(3415.423039690223, 1352.456921587609) });
        _countries.Add(new CountryCenter { Country = "Russia", CountryCode = "RU", Point = new Point(3168.0969305331178, 879.3537964458804) });
        _countries.Add(new CountryCenter { Country = "Kazakhstan", CountryCode = "KZ", Point = new Point(2779.3417231364956, 1219.4695062923524) });
        _countries.Add(new CountryCenter { Country = "Kyrgyzstan", CountryCode = "KG", Point = new Point(2833.2894482090996, 1326.110358180058) });
        _countries.Add(new CountryCenter { Country = "Uzbekistan", CountryCode = "UZ", Point = new Point(2714.10261374637, 1331.1287512100678) });
        _countries.Add(new CountryCenter { Country = "Turkmenistan", CountryCode = "TM", Point = new Point(2677.7192642788, 1363.7483059051308) });
        _countries.Add(new CountryCenter { Country = "Afghanistan", CountryCode = "AF", Point = new Point(2734.1761858664086, 1426.4782187802518) });
        _countries.Add(new CountryCenter { Country = "Tajikistan", CountryCode = "TJ", Point = new Point(2810.706679574056, 1381.3126815101648) });
        _countries.Add(new CountryCenter { Country = "Pakistan", CountryCode = "PK", Point = new Point(2794.396902226525, 1470.3891577928364) });
        _countries.Add(new CountryCenter { Country = "Iran", CountryCode = "IR", Point = new Point(2609.970958373669, 1449.0609874152954) });
        _countries.Add(new CountryCenter { Country = "Oman", CountryCode = "OM", Point = new Point(2635.0629235237175, 1604.6311713455955) });
        _countries.Add(new CountryCenter { Country = "United Arab Emirates", CountryCode = "AE", Point = new Point(2609.970958373669, 1564.484027105518) });
        _countries.Add(new CountryCenter { Country = "Saudi Arabia", CountryCode = "SA", Point = new Point(2499.566311713456, 1563.2294288480155) });
        _countries.Add(new CountryCenter { Country = "Yemen", CountryCode = "RY", Point = new Point(2533.4404646660214, 1662.3426911907068) });
        _countries.Add(new CountryCenter { Country = "Iraq", CountryCode = "IQ", Point = new Point(2478.238141335915, 1447.8063891577929) });
        _countries.Add(new CountryCenter { Country = "Syria", CountryCode = "SY", Point = new Point(2433.072604065828, 1412.677637947725) });
        _countries.Add(new CountryCenter { Country = "Jordan", CountryCode = "JO", Point = new Point(2430.563407550823, 1460.3523717328171) });
        _countries.Add(new CountryCenter { Country = "Israel", CountryCode = "IL", Point = new Point(2394.180058083253, 1482.9351403678606) });
        _countries.Add(new CountryCenter { Country = "Lebanon", CountryCode = "LB", Point = new Point(2397.94385285576, 1440.2787996127784) });
        _countries.Add(new CountryCenter { Country = "Palestine", CountryCode = "GZ", Point = new Point(2394.180058083253, 1461.6069699903196) });
        _countries.Add(new CountryCenter { Country = "Egypt", CountryCode = "EG", Point = new Point(2332.704743465634, 1530.6098741529524) });
        _countries.Add(new CountryCenter { Country = "Libya", CountryCode = "LY", Point = new Point(2207.244917715392, 1523.082284607938) });
        _countries.Add(new CountryCenter { Country = "Tunisia", CountryCode = "TN", Point = new Point(2115.6592449177156, 1427.732817037754) });
        _countries.Add(new CountryCenter { Country = "Algeria", CountryCode = "DZ", Point = new Point(2040.38334946757, 1496.7357212003872) });
        _countries.Add(new CountryCenter { Country = "Morocco", CountryCode = "MA", Point = new Point(1932.4878993223622, 1459.0977734753146) });
        // This code is not a two-letter string. Lookup treats it like any other value, so only the
        // exact text "-993" finds this entry.
        _countries.Add(new CountryCenter { Country = "W. Sahara", CountryCode = "-993", Point = new Point(1886.0677637947724, 1534.37366892546) });
        _countries.Add(new CountryCenter { Country = "Mauritania", CountryCode = "MR", Point = new Point(1896.1045498547917, 1595.8489835430785) });
        _countries.Add(new CountryCenter { Country = "Mali", CountryCode = "ML", Point = new Point(1982.6718296224587, 1633.4869312681512) });
        _countries.Add(new CountryCenter { Country = "Senegal", CountryCode = "SN", Point = new Point(1823.3378509196516, 1679.9070667957405) });
        _countries.Add(new CountryCenter { Country = "Guinea", CountryCode = "GN", Point = new Point(1864.7395934172314, 1716.2904162633108) });
        _countries.Add(new CountryCenter { Country = "Guinea-Bissau", CountryCode = "GW", Point = new Point(1832.1200387221681, 1710.0174249757988) });
        _countries.Add(new CountryCenter { Country = "Ivory Coast", CountryCode = "CI", Point = new Point(1938.7608906098742, 1755.1829622458858) });
        _countries.Add(new CountryCenter { Country = "Liberia", CountryCode = "LR", Point = new Point(1896.1045498547917, 1767.7289448209099) });
        _countries.Add(new CountryCenter { Country = "Sierra Leone", CountryCode = "SL", Point = new Point(1863.484995159729, 1737.6185866408518) });
        _countries.Add(new CountryCenter { Country = "Burkina Faso", CountryCode = "BF", Point = new Point(1990.1994191674733, 1697.4714424007745) });
        _countries.Add(new CountryCenter { Country = "Niger", CountryCode = "NE", Point = new Point(2105.622458857696, 1642.269119070668) });
        _countries.Add(new CountryCenter { Country = "Nigeria", CountryCode = "NG", Point = new Point(2076.76669893514, 1740.1277831558568) });
        _countries.Add(new CountryCenter { Country = "Benin", CountryCode = "BJ", Point = new Point(2030.346563407551, 1723.8180058083253) });
        _countries.Add(new CountryCenter { Country = "Togo", CountryCode = "TG", Point = new Point(2019.0551790900292, 1750.1645692158763) });
        _countries.Add(new CountryCenter { Country = "Ghana", CountryCode = "GH", Point = new Point(1983.9264278799612, 1751.4191674733786) });
        _countries.Add(new CountryCenter { Country = "Chad", CountryCode = "TD", Point = new Point(2204.735721200387, 1669.8702807357213) });
        _countries.Add(new CountryCenter { Country = "Sudan", CountryCode = "SD", Point = new Point(2330.1955469506293, 1648.5421103581803) });
        _countries.Add(new CountryCenter { Country = "Ethiopia", CountryCode = "ET", Point = new Point(2440.6001936108423, 1722.5634075508228) });
        // As with "-993", only a caller passing exactly "-994" reaches this entry. It is a
        // distinct string from "-99" and "-993" under the ordinal-free but exact comparison used
        // by the lookup.
        _countries.Add(new CountryCenter { Country = "Somaliland", CountryCode = "-994", Point = new Point(2504.584704743466, 1730.0909970958373) });
        _countries.Add(new CountryCenter { Country = "Somalia", CountryCode = "SO", Point = new Point(2512.1122942884804, 1786.5479186834464) });
        _countries.Add(new CountryCenter { Country = "Kenya", CountryCode = "KE", Point = new Point(2423.0358180058083, 1830.4588576960311) });
        _countries.Add(new CountryCenter { Country = "Eritrea", CountryCode = "ER", Point = new Point(2433.072604065828, 1666.106485963214) });
        _countries.Add(new CountryCenter { Country = "Qatar", CountryCode = "QA", Point = new Point(2572.3330106485964, 1543.155856727977) });
        _countries.Add(new CountryCenter { Country = "Kuwait", CountryCode = "KW", Point = new Point(2532.185866408519, 1494.2265246853824) });
        _countries.Add(new CountryCenter { Country = "Djibouti", CountryCode = "DJ", Point = new Point(2478.238141335915, 1712.5266214908036) });
        _countries.Add(new CountryCenter { Country = "Cameroon", CountryCode = "CM", Point = new Point(2134.4782187802516, 1781.5295256534366) });
        _countries.Add(new CountryCenter { Country = "Central African Rep.", CountryCode = "CF", Point = new Point(2227.3184898354307, 1756.437560503388) });
        _countries.Add(new CountryCenter { Country = "S. Sudan", CountryCode = "SS", Point = new Point(2341.486931268151, 1758.946757018393) });
        _countries.Add(new CountryCenter { Country = "Dem. Rep. Congo", CountryCode = "ZR", Point = new Point(2263.701839303001, 1871.860600193611) });
        _countries.Add(new CountryCenter { Country = "Congo", CountryCode = "CG", Point = new Point(2182.1529525653436, 1839.241045498548) });
        _countries.Add(new CountryCenter { Country = "Gabon", CountryCode = "GA", Point = new Point(2126.950629235237, 1859.314617618587) });
        _countries.Add(new CountryCenter { Country = "Eq. Guinea", CountryCode = "GQ", Point = new Point(2119.4230396902226, 1824.185866408519) });
        _countries.Add(new CountryCenter { Country = "Uganda", CountryCode = "UG", Point = new Point(2335.213939980639, 1860.5692158760892) });
        _countries.Add(new CountryCenter { Country = "Tanzania", CountryCode = "TZ", Point = new Point(2385.397870280736, 1895.697967086157) });
        _countries.Add(new CountryCenter { Country = "Burundi", CountryCode = "BI", Point = new Point(2335.213939980639, 1884.406582768635) });
        _countries.Add(new CountryCenter { Country = "Mozambique", CountryCode = "MZ", Point = new Point(2424.290416263311, 2012.375605033882) });
        _countries.Add(new CountryCenter { Country = "Madagascar", CountryCode = "MG", Point = new Point(2510.857696030978, 2068.8325266214906) });
        _countries.Add(new CountryCenter { Country = "Rwanda", CountryCode = "RW", Point = new Point(2338.9777347531463, 1863.0784123910942) });
        _countries.Add(new CountryCenter { Country = "Angola", CountryCode = "AO", Point = new Point(2192.189738625363, 1977.246853823814) });
        _countries.Add(new CountryCenter { Country = "Zambia", CountryCode = "ZM", Point = new Point(2301.3397870280737, 2003.5934172313648) });
        _countries.Add(new CountryCenter { Country = "Zimbabwe", CountryCode = "ZW", Point = new Point(2331.4501452081317, 2058.7957405614716) });
        _countries.Add(new CountryCenter { Country = "Botswana", CountryCode = "BW", Point = new Point(2263.701839303001, 2085.1423039690226) });
        _countries.Add(new CountryCenter { Country = "Namibia", CountryCode = "NA", Point = new Point(2184.6621490803486, 2076.3601161665056) });
        _countries.Add(new CountryCenter { Country = "South Africa", CountryCode = "ZA", Point = new Point(2285.030009680542, 2160.4181994191676) });
        _countries.Add(new CountryCenter { Country = "Malawi", CountryCode = "MW", Point = new Point(2386.6524685382383, 2001.08422071636) });
        _countries.Add(new CountryCenter { Country = "Swaziland", CountryCode = "SZ", Point = new Point(2355.2875121006773, 2147.872216844143) });
        // "-99" is a prefix of "-993", "-994" and "-992", but Equals compares whole strings. So
        // "-99" resolves only to this entry, and a longer code never matches it.
        _countries.Add(new CountryCenter { Country = "Fr. S. Antarctic Lands", CountryCode = "-99", Point = new Point(2780.596321393998, 2470.3039690222654) });
        _countries.Add(new CountryCenter { Country = "Finland", CountryCode = "FI", Point = new Point(2293.812197483059, 924.6389157792837) });
        _countries.Add(new CountryCenter { Country = "Norway", CountryCode = "NO", Point = new Point(2272.4840271055177, 732.6853823814134) });
        _countries.Add(new CountryCenter { Country = "Sweden", CountryCode = "SE", Point = new Point(2183.407550822846, 895.7831558567281) });
        _countries.Add(new CountryCenter { Country = "Ireland", CountryCode = "IE", Point = new Point(1902.3775411423042, 1144.1936108422074) });
        // This entry and the next share the same name and point under two different codes. As a
        // result, "GB" and "UK" both resolve to (1980.162633107454, 1135.4114230396901).
        _countries.Add(new CountryCenter { Country = "United Kingdom", CountryCode = "GB", Point = new Point(1980.162633107454, 1135.4114230396901) });
        // Both this entry and the one above must stay in the table for both codes to resolve.
        // Removing either one turns lookups for its code into misses that return DefaultPoint.
        _countries.Add(new CountryCenter { Country = "United Kingdom", CountryCode = "UK", Point = new Point(1980.162633107454, 1135.4114230396901) });
        _countries.Add(new CountryCenter { Country = "Azerbaijan", CountryCode = "AZ", Point = new Point(2539.7134559535334, 1343.674733785092) });
        _countries.Add(new CountryCenter { Country = "Armenia", CountryCode = "AM", Point = new Point(2500.8209099709584, 1346.1839303000968) });
        _countries.Add(new CountryCenter { Country = "Georgia", CountryCode = "GE", Point = new Point(2470.7105517909004, 1316.0735721200388) });
        _countries.Add(new CountryCenter { Country = "Turkey", CountryCode = "TR", Point = new Point(2391.670861568248, 1357.4753146176186) });
        _countries.Add(new CountryCenter { Country = "Cyprus", CountryCode = "CY", Point = new Point(2374.106485963214, 1425.2236205227493) });
        _countries.Add(new CountryCenter { Country = "Greece", CountryCode = "GR", Point = new Point(2256.1742497579867, 1385.076476282672) });
        _countries.Add(new CountryCenter { Country = "Spain", CountryCode = "ES", Point = new Point(1961.3436592449177, 1346.1839303000968) });
        _countries.Add(new CountryCenter { Country = "Portugal", CountryCode = "PT", Point = new Point(1913.668925459826, 1362.4937076476283) });
        _countries.Add(new CountryCenter { Country = "France", CountryCode = "FR", Point = new Point(2021.5643756050338, 1244.5614714424007) });
        _countries.Add(new CountryCenter { Country = "Belgium", CountryCode = "BE", Point = new Point(2049.165537270087, 1181.83155856728) });
        _countries.Add(new CountryCenter { Country = "Netherlands", CountryCode = "NL", Point = new Point(2065.4753146176186, 1155.4849951597291) });
        _countries.Add(new CountryCenter { Country = "Germany", CountryCode = "DE", Point = new Point(2121.932236205227, 1170.5401742497581) });
        _countries.Add(new CountryCenter { Country = "Denmark", CountryCode = "DK", Point = new Point(2103.113262342691, 1077.6999031945788) });
        _countries.Add(new CountryCenter { Country = "Luxembourg", CountryCode = "LU", Point = new Point(2067.9845111326235, 1199.3959341723137) });
        _countries.Add(new CountryCenter { Country = "Poland", CountryCode = "PL", Point = new Point(2219.790900290416, 1150.4666021297191) });
        _countries.Add(new CountryCenter { Country = "Lithuania", CountryCode = "LT", Point = new Point(2267.465634075508, 1106.5556631171346) });
        _countries.Add(new CountryCenter { Country = "Latvia", CountryCode = "LV", Point = new Point(2283.7754114230397, 1066.408518877057) });
        _countries.Add(new CountryCenter { Country = "Estonia", CountryCode = "EE", Point = new Point(2290.0484027105517, 1026.2613746369796) });
        _countries.Add(new CountryCenter { Country = "Belarus", CountryCode = "BY", Point = new Point(2305.1035818005807, 1126.6292352371734) });
        _countries.Add(new CountryCenter { Country = "Ukraine", CountryCode = "UA", Point = new Point(2357.7967086156827, 1191.8683446272992) });
        _countries.Add(new CountryCenter { Country = "Moldova", CountryCode = "MD", Point = new Point(2325.1771539206193, 1245.8160696999032) });
        _countries.Add(new CountryCenter { Country = "Romania", CountryCode = "RO", Point = new Point(2276.247821878025, 1259.6166505324297) });
        _countries.Add(new CountryCenter { Country = "Hungary", CountryCode = "HU", Point = new Point(2208.499515972894, 1242.052274927396) });
        _countries.Add(new CountryCenter { Country = "Slovakia", CountryCode = "SK", Point = new Point(2221.0454985479187, 1213.1965150048402) });
        _countries.Add(new CountryCenter { Country = "Czech Rep.", CountryCode = "CZ", Point = new Point(2178.389157792836, 1199.3959341723137) });
        _countries.Add(new CountryCenter { Country = "Austria", CountryCode = "AT", Point = new Point(2173.3707647628266, 1237.0338818973862) });
        _countries.Add(new CountryCenter { Country = "Switzerland", CountryCode = "CH", Point = new Point(2091.821878025169, 1247.0706679574057) });
        _countries.Add(new CountryCenter { Country = "Italy", CountryCode = "IT", Point = new Point(2145.7696030977736, 1313.564375605034) });
        _countries.Add(new CountryCenter { Country = "Bosnia and Herz.", CountryCode = "BA", Point = new Point(2202.226524685382, 1294.7454017424977) });
        _countries.Add(new CountryCenter { Country = "Croatia", CountryCode = "HR", Point = new Point(2189.680542110358, 1263.380445304937) });
        _countries.Add(new CountryCenter { Country = "Slovenia", CountryCode = "SI", Point = new Point(2158.3155856727976, 1259.6166505324297) });
        _countries.Add(new CountryCenter { Country = "Bulgaria", CountryCode = "BG", Point = new Point(2290.0484027105517, 1317.3281703775413) });
        // The lookup matches on the code alone, so this entry is reached by "YF" and not by any
        // other string, whatever its name says.
        _countries.Add(new CountryCenter { Country = "Serbia", CountryCode = "YF", Point = new Point(2244.8828654404647, 1292.2362052274927) });
        _countries.Add(new CountryCenter { Country = "Macedonia", CountryCode = "MK", Point = new Point(2242.3736689254597, 1332.3833494675703) });
        _countries.Add(new CountryCenter { Country = "Sri Lanka", CountryCode = "LK", Point = new Point(2899.783155856728, 1757.6921587608908) });
        _countries.Add(new CountryCenter { Country = "Albania", CountryCode = "AL", Point = new Point(2223.554695062923, 1341.1655372700873) });
        _countries.Add(new CountryCenter { Country = "Kosovo", CountryCode = "KV", Point = new Point(2233.591481122943, 1316.0735721200388) });
        _countries.Add(new CountryCenter { Country = "Brazil", CountryCode = "BR", Point = new Point(1492.1239109390126, 1986.029041626331) });
        _countries.Add(new CountryCenter { Country = "Montenegro", CountryCode = "ME", Point = new Point(2216.0271055179087, 1316.0735721200388) });
        // Another non-letter code. As with the other negative-looking codes, it is stored and
        // compared as plain text, never parsed as a number, so "-992" and "-0992" are different
        // keys.
        _countries.Add(new CountryCenter { Country = "Falkland Is.", CountryCode = "-992", Point = new Point(1334.0445304937077, 2522.997095837367) });
        _countries.Add(new CountryCenter { Country = "Argentina", CountryCode = "AR", Point = new Point(1262.5324298160697, 2309.7153920619553) });
        _countries.Add(new CountryCenter { Country = "Chile", CountryCode = "CL", Point = new Point(1192.2749273959341, 2407.5740561471443) });
        _countries.Add(new CountryCenter { Country = "Uruguay", CountryCode = "UY", Point = new Point(1381.7192642787995, 2223.1481122942887) });
        _countries.Add(new CountryCenter { Country = "Paraguay", CountryCode = "PY", Point = new Point(1351.6089060987415, 2112.7434656340756) });
        _countries.Add(new CountryCenter { Country = "Bolivia", CountryCode = "BO", Point = new Point(1276.3330106485962, 2024.9215876089063) });
        _countries.Add(new CountryCenter { Country = "Peru", CountryCode = "PE", Point = new Point(1167.1829622458856, 1944.6272991287512) });
        _countries.Add(new CountryCenter { Country = "Ecuador", CountryCode = "EC", Point = new Point(1130.7996127783156, 1860.5692158760892) });
        _countries.Add(new CountryCenter { Country = "Colombia", CountryCode = "CO", Point = new Point(1188.5111326234269, 1801.6030977734754) });
        _countries.Add(new CountryCenter { Country = "Venezuela", CountryCode = "VE", Point = new Point(1282.6060019361084, 1765.2197483059053) });
        _countries.Add(new CountryCenter { Country = "Guyana", CountryCode = "GY", Point = new Point(1339.0629235237172, 1792.8209099709584) });
        _countries.Add(new CountryCenter { Country = "Suriname", CountryCode = "SR", Point = new Point(1379.2100677637948, 1795.3301064859634) });
        _countries.Add(new CountryCenter { Country = "Iceland", CountryCode = "IS", Point = new Point(1796.9912875121008, 883.2371732817038) });
        _countries.Add(new CountryCenter { Country = "Greenland", CountryCode = "GL", Point = new Point(1551.0900290416262, 455.41916747337854) });
        _countries.Add(new CountryCenter { Country = "Puerto Rico", CountryCode = "PR", Point = new Point(1263.7870280735722, 1634.7415295256535) });
        _countries.Add(new CountryCenter { Country = "Dominican Rep.", CountryCode = "DO", Point = new Point(1218.621490803485, 1620.9409486931268) });
        _countries.Add(new CountryCenter { Country = "Haiti", CountryCode = "HT", Point = new Point(1193.5295256534364, 1618.4317521781222) });
        _countries.Add(new CountryCenter { Country = "Cuba", CountryCode = "CU", Point = new Point(1125.7812197483058, 1593.3397870280737) });
        _countries.Add(new CountryCenter { Country = "Jamaica", CountryCode = "JM", Point = new Point(1138.32720232333, 1632.2323330106485) });
        _countries.Add(new CountryCenter { Country = "Bahamas", CountryCode = "BS", Point = new Point(1133.3088092933203, 1549.428848015489) });
        _countries.Add(new CountryCenter { Country = "United States", CountryCode = "US", Point = new Point(909.9903194578895, 1370.0212971926428) });
        _countries.Add(new CountryCenter { Country = "Mexico", CountryCode = "MX", Point = new Point(867.3339787028074, 1579.539206195547) });
        _countries.Add(new CountryCenter { Country = "Guatemala", CountryCode = "GT", Point = new Point(1004.0851887705711, 1667.3610842207165) });
        _countries.Add(new CountryCenter { Country = "Panama", CountryCode = "PA", Point = new Point(1114.489835430784, 1741.382381413359) });
        _countries.Add(new CountryCenter { Country = "Nicaragua", CountryCode = "NI", Point = new Point(1059.2875121006778, 1702.4898354307843) });
        _countries.Add(new CountryCenter { Country = "Costa Rica", CountryCode = "CR", Point = new Point(1063.051306873185, 1730.0909970958373) });
        _countries.Add(new CountryCenter { Country = "Belize", CountryCode = "BZ", Point = new Point(1016.6311713455952, 1653.5605033881898) });
        _countries.Add(new CountryCenter { Country = "Honduras", CountryCode = "HN", Point = new Point(1053.0145208131655, 1662.3426911907068) });
        _countries.Add(new CountryCenter { Country = "El Salvador", CountryCode = "SV", Point = new Point(1011.6127783155856, 1688.6892545982575) });
        // This is the last entry, so a miss scans all 170 entries before falling back to
        // DefaultPoint. Codes near the end cost the most to find, though at this size the
        // difference is small.
        _countries.Add(new CountryCenter { Country = "Canada", CountryCode = "CA", Point = new Point(774.4937076476282, 998.6602129719264) });
    }

    /// <summary>
    /// Holds one table row. It is a mutable class, and the lookup copies only its Point out, so
    /// nothing outside this class ever holds a reference to a row.
    /// </summary>
    internal class CountryCenter
    {
        /// <summary>
        /// A label for the entry. The lookup never compares it, so two rows may share a name, as
        /// the two United Kingdom rows do.
        /// </summary>
        public string Country { get; set; }
        /// <summary>
        /// The key the lookup compares against. It must not be null for any row that a scan can
        /// reach, and it should be unique, because only the first row with a given code is ever
        /// returned.
        /// </summary>
        public string CountryCode { get; set; }
        /// <summary>
        /// The value handed back on a match. It is stored as given and not scaled, clamped or
        /// validated.
        /// </summary>
        public Point Point { get; set; }
    }
}
