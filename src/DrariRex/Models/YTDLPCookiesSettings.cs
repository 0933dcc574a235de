/*
 * Tracks which browser to take cookies from and how each browser has fared. Callers report
 * outcomes through ReportSuccess, ReportNeedCookies and ReportErrorCookies, which update
 * per-browser counters and the CookiesRequired flag. GetNextBrowser then ranks the Browsers list
 * using those counters. All five public methods take the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrariRex.Models;

public class YTDLPCookiesSettings
{
    public List<string> Browsers { get; private set; } = new List<string>();
    public DateTime Browsers_Scanned;

    public Dictionary<string, BrowserStats> BrowserStatistics { get; } = new Dictionary<string, BrowserStats>();
    public string LastUsedBrowser { get; private set; }
    public string LastSuccessfulBrowser { get; private set; }
    public bool CookiesRequired { get; private set; }

    private readonly object _lock = new object();


    /// <summary>
    /// A null name turns CookiesRequired off, so GetNextBrowser returns null until cookies are
    /// reported as needed again. A named success is counted, and that browser becomes both last
    /// used and last successful.
    /// </summary>
    public void ReportSuccess(string browserName)
    {
        lock (_lock)
        {
            if (browserName != null)
            {
                var stats = GetOrCreateStats(browserName);
                stats.SuccessCount++;
                stats.LastSuccessTime = DateTime.Now;
                LastSuccessfulBrowser = browserName;
                LastUsedBrowser = browserName;
                CookiesRequired = true; // Ciasteczka zadziałały, więc są wymagane
            }
            else
            {
                CookiesRequired = false; // Nie udało się skorzystać z żadnej przeglądarki, więc ciasteczka nie były wymagane
            }
        }
    }
    public void ReportNeedCookies()
    {
        lock (_lock)
        {
            CookiesRequired = true; 
        }
    }

    /// <summary>
    /// A null name is ignored. Otherwise the failure is counted and the browser becomes
    /// LastUsedBrowser, which leaves it out of GetNextBrowser's third step.
    /// </summary>
    public void ReportErrorCookies(string browserName)
    {
        lock (_lock)
        {
            if (browserName != null)
            {
                var stats = GetOrCreateStats(browserName);
                stats.FailureCount++;
                stats.LastFailureTime = DateTime.Now;
                LastUsedBrowser = browserName;
                CookiesRequired = true; // Ciasteczka wymagane, skoro doszło do błędu
            }
        }
    }

    /// <summary>
    /// Call only with the lock held, since it can add to the shared dictionary. Ranking calls it
    /// too, so every listed browser gets an entry.
    /// </summary>
    private BrowserStats GetOrCreateStats(string browserName)
    {
        if (!BrowserStatistics.TryGetValue(browserName, out var stats))
        {
            stats = new BrowserStats();
            BrowserStatistics[browserName] = stats;
        }
        return stats;
    }
    /// <summary>
    /// Chooses in four steps, and list position breaks ties: browsers with successes and no
    /// failures, most successes first; then untried browsers; then the fewest failures, excluding
    /// LastUsedBrowser; then the first listed. For example, take A with 1 failure, B last used with
    /// 2 failures, and C with 1 success and 1 failure. The first two steps are empty, A and C tie
    /// on failures, and A is returned.
    /// </summary>
    public string? GetNextBrowser()
    {
        lock (_lock)
        {
            // Jeżeli ostatnio nie zgłoszono potzrebny ciasteczek to nie ma sensu ich używać
            if (!CookiesRequired || Browsers == null || Browsers.Count == 0)
            {
                return null;
            }

            // Przeglądarki z najwyższą liczbą sukcesów i 0 błędów
            var successfulBrowsers = Browsers
                .Where(b =>
                {
                    var stats = GetOrCreateStats(b);
                    return stats.SuccessCount > 0 && stats.FailureCount == 0;
                })
                .OrderByDescending(b => GetOrCreateStats(b).SuccessCount)
                .ThenBy(b => Browsers.IndexOf(b)) // Dodatkowe sortowanie według kolejności 'browsers'
                .ToList();

            if (successfulBrowsers.Any())
            {
                return successfulBrowsers.First();
            }

            // Przeglądarki bez informacji o powodzeniach lub niepowodzeniach
            var unknownBrowsers = Browsers
                .Where(b =>
                {
                    var stats = GetOrCreateStats(b);
                    return stats.SuccessCount + stats.FailureCount == 0;
                })
                .OrderBy(b => Browsers.IndexOf(b)) // Sortowanie według kolejności 'browsers'
                .ToList();

            if (unknownBrowsers.Any())
            {
                return unknownBrowsers.First();
            }

            // Przeglądarki z najmniejszą liczbą błędów, nie używając ostatnio użytej
            var leastFailedBrowsers = Browsers
                .Where(b => b != LastUsedBrowser)
                .OrderBy(b => GetOrCreateStats(b).FailureCount)
                .ThenBy(b => Browsers.IndexOf(b)) // Dodatkowe sortowanie według kolejności 'browsers'
                .ToList();

            if (leastFailedBrowsers.Any())
            {
                return leastFailedBrowsers.First();
            }

            // Rotacja przeglądarek - jeśli nic innego nie pasuje, wróć do listy
            return Browsers.FirstOrDefault();
        }
    }



    /// <summary>
    /// Duplicates are dropped and list order decides ties in GetNextBrowser. Statistics for
    /// browsers that are no longer listed are kept.
    /// </summary>
    public void UpdateBrowsersList(List<string> newBrowsers)
    {
        lock (_lock)
        {
            Browsers = newBrowsers.Distinct().ToList();
            Browsers_Scanned = DateTime.Now;
        }
    }

    public class BrowserStats
    {
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public DateTime LastSuccessTime { get; set; }
        public DateTime LastFailureTime { get; set; }
    }
}
