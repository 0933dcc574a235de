/*
 * Runs a background loop that cycles through the shared download item list and hands each item to
 * ProcessItemAsync; the loop dispatches only while a shared counter of refreshes and downloads in
 * flight is below its limit. ProcessItemAsync decides from the item's state: refresh the stream
 * URLs when none is selected, download when the item can start, or refresh again after a 403 or
 * unavailable-format error. The work goes through RALVORIA_YTDLP_Service, is polled every 500 ms,
 * and ends by mapping results and exceptions onto the item's Status. Start, Stop, Pause and Resume
 * steer the loop through a cancellation token and a pause flag. A timer rescans the installed
 * browsers that yt-dlp can use for cookies.
 */
using DrariRex.Helpers;
using DrariRex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DrariRex.Services
{
    using static DrariRex.Models.RALVORIA_FileDownloader_Download_Item;

    // Zarządza procesem pobierania za pomocą yt-dlp
    // logika uruchamia max 2 pobierania
    class RALVORIA_DownloadManager
    {
        // from Download Items View
        private readonly IList<RALVORIA_FileDownloader_Download_Item> _downloadItemsList;

        // only yt-dlp downloader
        private CancellationTokenSource _cancellationTokenSource;

        private bool _isRunning;
        /// <summary>
        /// Read by the loop on each pass; while it is true, no new items are dispatched, but
        /// refreshes and downloads already under way continue.
        /// </summary>
        private bool _isPause;

        // Counter for downloading items - downloading can take a long time
        private int _maxDownloading_Counter = 2;
        /// <summary>
        /// Incremented when each refresh or download starts and decremented when it ends, using
        /// Interlocked because these run on thread-pool continuations. The loop dispatches only
        /// while this is below _maxDownloading_Counter (2).
        /// </summary>
        private int _currentDownloading_Counter = 0;

        // Timer for the periodic rescan of installed browsers used for yt-dlp cookies
        private System.Threading.Timer? _periodicTaskTimer;
        /// <summary>
        /// The timer first fires five minutes after construction and then every hour, but
        /// ExecutePeriodicTask rescans only when the last scan is more than three hours old. For
        /// example, after a scan at hour 0, the ticks at hours 1, 2 and 3 do nothing and the tick
        /// near hour 4 rescans.
        /// </summary>
        private readonly TimeSpan _periodicTaskTimer_InitialDelay = TimeSpan.FromMinutes(5);
        private readonly TimeSpan _periodicTaskTimer_PeriodicInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// The list is held by reference and shared with the caller; the loop locks on the list
        /// object itself while indexing it. The constructor does not start the loop, so Start must
        /// be called.
        /// </summary>
        public RALVORIA_DownloadManager(IList<RALVORIA_FileDownloader_Download_Item> downloadItemsList)
        {
            _downloadItemsList = downloadItemsList;
            newCancellationTokenSource();

            // Initialize the periodic task timer
            _periodicTaskTimer = new System.Threading.Timer(ExecutePeriodicTask, null, _periodicTaskTimer_InitialDelay, _periodicTaskTimer_PeriodicInterval);
        }

        /// <summary>
        /// Cancels the loop and any refresh that uses the shared token, then releases the token
        /// source and stops the browser timer.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _periodicTaskTimer?.Dispose();
        }

        /// <summary>
        /// Cancels and disposes any previous source before replacing it, so a loop still holding
        /// the old token stops instead of running alongside the new one.
        /// </summary>
        private void newCancellationTokenSource()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }
            _cancellationTokenSource = new CancellationTokenSource();
        }


        /// <summary>
        /// Runs on a thread-pool thread, and exceptions are logged here because no caller exists to
        /// catch them. Example: if Browsers_Scanned was 3.5 hours ago, the list is rebuilt and the
        /// timestamp is set to now; if it was 2 hours ago, nothing happens.
        /// </summary>
        private void ExecutePeriodicTask(object state)
        {
            try
            {
                var now = DateTime.Now;
                var timeSinceLastScan = now - RALVORIA_SettingsManager.Current.YTDLPCookies.Browsers_Scanned;
                if (timeSinceLastScan.TotalHours > 3)
                {
                    var newBrowsers = RALVORIA_WebBrowsers.GetInstalledBrowsersForYtDlp();

                    RALVORIA_SettingsManager.Current.YTDLPCookies.UpdateBrowsersList(newBrowsers);
                    RALVORIA_SettingsManager.Current.YTDLPCookies.Browsers_Scanned = now;

                    // Logs NONE when the scan returns null or an empty list.
                    string browserList = newBrowsers != null && newBrowsers.Any() ? string.Join(", ", newBrowsers) : "NONE";
                    RALVORIA_GlobalLogger.Logger.Information($"UpdateBrowsersList: {browserList}");
                }

            }
            catch (Exception ex)
            {
                RALVORIA_GlobalLogger.Logger.Error("GetInstalledBrowsersForYtDlp Exception:" + ex?.ToString());
            }
        }


        #region running

        /// <summary>
        /// The setter raises IsRunningChanged only on a real change, so DownloadLoop setting true
        /// again after Start fires no second event.
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
            private set
            {
                if (IsRunning != value)
                {
                    _isRunning = value;
                    OnIsRunningChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsRunningChanged;

        protected virtual void OnIsRunningChanged(EventArgs e)
        {
            IsRunningChanged?.Invoke(this, e);
        }
        #endregion

        /// <summary>
        /// Does nothing if the manager is already running. IsRunning is set before the loop task is
        /// queued, so a second Start right afterwards returns without starting another loop.
        /// </summary>
        public void Start()
        {
            if (!IsRunning)
            {
                // Re-initialize the token if previously canceled
                newCancellationTokenSource();

                IsRunning = true;
                Task.Run(() => DownloadLoop(_cancellationTokenSource.Token));
            }
        }

        /// <summary>
        /// Only cancels. IsRunning turns false once DownloadLoop leaves its current delay, and
        /// running downloads see that during their polling and cancel their own token.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
        }
        /// <summary>
        /// Pause and Resume only toggle the flag the loop checks; work already under way is not
        /// touched.
        /// </summary>
        public void Pause()
        {
            _isPause = true;
        }

        public void Resume()
        {
            _isPause = false;
        }

        /// <summary>
        /// Toggles a single item, and does nothing unless the loop is running. A running item gets
        /// StopDownloadRequested, which DownloadItemAsync polls to cancel its token. Otherwise the
        /// flag is cleared, a Stopped item is reset to CanStart, and ProcessItemAsync is called at
        /// once, without waiting for the loop or checking the concurrency limit.
        /// </summary>
        public void StartStopDownloadItemForce(RALVORIA_FileDownloader_Download_Item item)
        {
            try
            {
                if (!IsRunning)
                {
                    return;
                }

                if (item.IsRunning)
                {
                    // przerwanie
                    item.StopDownloadRequested = true;
                }
                else
                {
                    // ciągi dalszego pobierania
                    item.StopDownloadRequested = false;

                    if (item.Status == RALVORIA_FileDownloader_Download_Item.EStatus.Stopped)
                    {
                        item.Status = RALVORIA_FileDownloader_Download_Item.EStatus.CanStart;
                    }


                    // Loop should be running now, but we cn start it now
                    ProcessItemAsync(item);
                }
            }
            catch (Exception ex)
            {
                RALVORIA_GlobalLogger.Logger.Error("StartStopDownloadItemForce: {message}", ex.Message);
            }
        }
        


        /// <summary>
        /// Round-robin dispatcher: pos advances after each dispatch and wraps to 0 once it reaches
        /// the list's count. For example, with 3 items, pos 3 wraps back to item 0.
        /// ProcessItemAsync is not awaited, so the next pass follows after 100 ms; when the loop
        /// has no free slot, is paused or finds the list empty, it waits 1000 ms. Cancellation
        /// surfaces as an exception from Task.Delay, which the outer catch logs before IsRunning is
        /// cleared.
        /// </summary>
        private async Task DownloadLoop(CancellationToken cancellationToken)
        {
            int pos = 0;
            IsRunning = true;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (!_isPause)
                    {
                        // The count and the counter are checked here without the lock, and the
                        // count is checked again under the lock because the list can change in
                        // between.
                        if (_downloadItemsList.Count > 0 && _currentDownloading_Counter < _maxDownloading_Counter)
                        {
                            try
                            {
                                RALVORIA_FileDownloader_Download_Item? item;
                                lock (_downloadItemsList)
                                {
                                    if (_downloadItemsList.Count <= 0)
                                        continue;
                                    if (_downloadItemsList.Count <= pos)
                                        pos = 0;
                                    item = _downloadItemsList[pos];
                                }
                                ProcessItemAsync(item);
                            }
                            catch (Exception ex)
                            {
                                RALVORIA_GlobalLogger.Logger.Error("DownloadLoop: {message}", ex.ToString());
                            }
                            pos++;
                            await Task.Delay(100, cancellationToken);
                            continue;
                        }
                    }
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                RALVORIA_GlobalLogger.Logger.Error("DownloadLoop Exception: {message}", ex.ToString());
            }

            IsRunning = false;
        }

        /// <summary>
        /// The StartedRefreshing check stops an item whose refresh is already under way from
        /// getting a second refresh on a later loop pass. After a 403 or unavailable-format error,
        /// only a refresh starts here; the download waits for a later call, after the refresh has
        /// set Status to CanStart.
        /// </summary>
        private async Task ProcessItemAsync(RALVORIA_FileDownloader_Download_Item item)
        {
            // jeżeli nie ma adresu streams to należy je odświeżyć i ustawić najlepszą jakość
            if (!item.Has_SelectedStream_Video() && !item.Has_SelectedStream_Audio()
                && item.Status != EStatus.StartedRefreshing)
            {
                item.Status = EStatus.StartedRefreshing;
                RefreshItemAndTryDownloadAsync(item);
            }

            if (item.CanStart())
            {
                item.Status = EStatus.StartingRunningNow;
                DownloadItemAsync(item);
            }
            else if (item.Status == RALVORIA_FileDownloader_Download_Item.EStatus.Error403
                || item.Status == EStatus.ErrorRequestedFormatIsNotAvailable)
            {
                item.Status = EStatus.StartedRefreshing;
                RefreshItemAsync(item);
            }
        }


        /// <summary>
        /// Takes a slot against the limit before doing anything else, so every exit must release
        /// it: the early return after a destination error and the end of the method both decrement.
        /// </summary>
        private async Task DownloadItemAsync(RALVORIA_FileDownloader_Download_Item item)
        {
            // na początek potrzebujemy miejsca docelowego
            Interlocked.Increment(ref _currentDownloading_Counter);

            try
            {
                // The target file's folder, for example C:\Videos for C:\Videos\a.mp4, is created
                // if it is missing; any failure marks the item ErrorDestDir and stops.
                var destinationDir = System.IO.Path.GetDirectoryName(item.FileDest);
                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }
            }
            catch (Exception ex)
            {
                item.Status = EStatus.ErrorDestDir;
                Interlocked.Decrement(ref _currentDownloading_Counter);
                RALVORIA_GlobalLogger.Logger.Error("DownloadItemAsync: {message}", ex.Message);
                return;
            }

            try
            {
                item.Status = EStatus.StartedRunningNow;

                Console.WriteLine($"Pobieranie pliku: {item.Title}");

                // A token private to this download, so one item can be cancelled without affecting
                // others. It is cancelled when the item asks to stop or when the manager is no
                // longer running.
                using var local_cancellationTokenSource = new CancellationTokenSource();

                var task = RALVORIA_YTDLP_Service.DownloadVideo_YTDL(item, local_cancellationTokenSource.Token);
                // Polls instead of awaiting so the stop conditions are checked every 500 ms while
                // yt-dlp runs.
                while (!task.IsCompleted)
                {
                    if (item.StopDownloadRequested || !IsRunning)
                    {
                        local_cancellationTokenSource.Cancel();
                    }
                    await Task.Delay(500);      // yt-dlp need it
                }

                // Reading Result on a faulted task throws an AggregateException. That lands in the
                // general catch below, which classifies it by its InnerException; the typed
                // catches handle exceptions thrown directly.
                if (task.Result)
                {
                    Console.WriteLine($"Pobieranie zakończone: {item.Title}");
                    item.Status = EStatus.Downloaded;
                }
                else
                {
                    item.Status = EStatus.Error;
                    RALVORIA_GlobalLogger.Logger.Error("DownloadItemAsync {VideoWebPageURL}, Destination: {FileDest}",
                        item.YouTubeVideoInfo.VideoWebPageURL, item.FileDest);
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Przerwano pobieranie pliku.");
            }
            catch (RALVORIA_HttpForbiddenException ex)
            {
                item.Status = EStatus.Error403;
                RALVORIA_GlobalLogger.Logger.Error("DownloadItemAsync: {message}", ex.Message);
            }
            catch (RALVORIA_RequestedFormatIsNotAvailable ex)
            {
                item.Status = EStatus.ErrorRequestedFormatIsNotAvailable;
                RALVORIA_GlobalLogger.Logger.Error("DownloadItemAsync: {message}", ex.Message);

            }
            catch (RALVORIA_CookieAuthenticationRequiredException ex)
            {
                item.Status = EStatus.ErrorCookieAuthenticationRequired;
                RALVORIA_GlobalLogger.Logger.Error("DownloadItemAsync: {message}", ex.Message);
            }
            catch (RALVORIA_CookieUsingException ex)
            {
                item.Status = EStatus.ErrorCookieUsing;
                RALVORIA_GlobalLogger.Logger.Error("DownloadItemAsync: {message}", ex.Message);
            }
            catch (Exception ex)
            {
                // Mapping of the inner exception: a cancellation while the manager is still
                // running came from the item's own stop request and becomes Stopped. If the whole
                // manager stopped, it becomes CanStart so the item is picked up again after the
                // next Start.
                RALVORIA_GlobalLogger.Logger.Error("DownloadItemAsync Exception: {message}", ex.Message);
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is OperationCanceledException)
                    {
                        if (IsRunning) // przerwanie StopDownloadRequested
                        {
                            item.Status = EStatus.Stopped;
                        }
                        else // zatrzymano cały proces
                        {
                            item.Status = EStatus.CanStart;
                        }
                    }
                    else if (ex.InnerException is RALVORIA_HttpForbiddenException)
                    {
                        item.Status = EStatus.Error403;
                    }
                    else if (ex.InnerException is RALVORIA_RequestedFormatIsNotAvailable)
                    {
                        item.Status = EStatus.ErrorRequestedFormatIsNotAvailable;
                    }
                    else if (ex.InnerException is RALVORIA_CookieAuthenticationRequiredException)
                    {
                        item.Status = EStatus.ErrorCookieAuthenticationRequired;
                    }
                    else if (ex.InnerException is RALVORIA_CookieUsingException)
                    {
                        item.Status = EStatus.ErrorCookieUsing;
                    }
                    else
                    {
                        item.Status = EStatus.Error;
                    }
                }
                else
                {
                    item.Status = EStatus.Error;
                    Console.WriteLine($"Błąd podczas pobierania pliku: {ex.Message}");
                }
            }

            Interlocked.Decrement(ref _currentDownloading_Counter);
        }

        /// <summary>
        /// Runs a refresh and, if the item can then start, downloads it straight away instead of
        /// waiting for the loop. The refresh releases its slot when it finishes, and the download
        /// takes a slot again.
        /// </summary>
        private async Task RefreshItemAndTryDownloadAsync(RALVORIA_FileDownloader_Download_Item item)
        {
            await RefreshItemAsync(item);

            if (item.CanStart())
            {
                item.Status = EStatus.StartingRunningNow;
                await DownloadItemAsync(item);
            }
        }

        /// <summary>
        /// Uses the manager's shared token rather than a per-item one, so only Stop or Dispose
        /// cancels a refresh; StopDownloadRequested is not checked here. Success sets Status to
        /// CanStart.
        /// </summary>
        private async Task RefreshItemAsync(RALVORIA_FileDownloader_Download_Item item)
        {
            Interlocked.Increment(ref _currentDownloading_Counter);

            try
            {
                item.Status = EStatus.StartedRefreshing;

                Console.WriteLine($"Odświeżanie URL: {item.Title}");

                var task = RALVORIA_YTDLP_Service.Refresh_SelectedItem_URL_YTDL(item, _cancellationTokenSource.Token);
                // Polled like a download; a faulted task makes Result throw an AggregateException,
                // which the general catch classifies by its inner exception.
                while (!task.IsCompleted)
                {
                    await Task.Delay(500);      // yt-dlp need it
                }

                if (task.Result)
                {
                    Console.WriteLine($"Odświeżanie URL zakończone: {item.Title}");
                    item.Status = EStatus.CanStart;
                }
                else
                {
                    item.Status = EStatus.ErrorRefreshing;
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Przerwano odświeżanie URL.");
            }
            catch (RALVORIA_RefreshedFormatIsNotAvailable ex)
            {
                item.Status = EStatus.ErrorRefreshedFormatIsNotAvailable;
                Console.WriteLine($"Błąd podczas odświeżania URL: {ex.Message}");
                RALVORIA_GlobalLogger.Logger.Error("RefreshItemAsync: {message}", ex.Message);
            }
            catch (Exception ex)
            {
                RALVORIA_GlobalLogger.Logger.Error("RefreshItemAsync Exception: {message}", ex.Message);
                // A cancelled refresh becomes Stopped, so StartStopDownloadItemForce resets it to
                // CanStart when the item is started again.
                if (ex.InnerException != null && ex.InnerException is OperationCanceledException)
                {
                    item.Status = EStatus.Stopped;
                }
                else if (ex.InnerException != null && ex.InnerException is RALVORIA_RefreshedFormatIsNotAvailable)
                {
                    item.Status = EStatus.ErrorRefreshedFormatIsNotAvailable;
                }
                else
                {
                    item.Status = EStatus.ErrorRefreshing;
                    Console.WriteLine($"Błąd podczas odświeżania URL: {ex.Message}");
                }
            }

            Interlocked.Decrement(ref _currentDownloading_Counter);

        }

        /// <summary>
        /// Linear search by FileDest only, using exact, case-sensitive string equality; the first
        /// match wins, and null is returned when nothing matches.
        /// </summary>
        public RALVORIA_FileDownloader_Download_Item? FindItem_ByFileName(RALVORIA_FileDownloader_Download_Item Item_Pattern)
        {
            foreach (var item in _downloadItemsList)
            {
                if (item.FileDest == Item_Pattern.FileDest)
                    return item;
            }
            return null;
        }
    }
}
