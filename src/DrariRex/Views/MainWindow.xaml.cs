/*
 * Main window that also serves as its own view model: it holds the observable list of download
 * items, a filtered view over that list, and the commands bound from XAML. The constructor loads
 * the saved list from a JSON file in the user's application data folder. It then hands that
 * collection to the download manager and starts it, applies the saved language, and starts a
 * background loop that polls for updates. List changes and per-item property changes become
 * PropertyChanged notifications, which refresh the status bar text and the filter. Closing cancels
 * update polling and writes the list back to the JSON file. Removing an item also deletes matching
 * .part and .ytdl temporary files next to its destination.
 */
using DrariRex.Models;
using DrariRex.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using Serilog;

namespace DrariRex.Views;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    // === Dane o elementach na liście pobierania
    public ObservableCollection<RALVORIA_FileDownloader_Download_Item> List_DownloadItems { get; set; }
    /// <summary>
    /// Created in the constructor only after the saved list has been loaded, so it is still null
    /// while List_DownloadItems_LoadFromFile runs.
    /// </summary>
    private RALVORIA_DownloadManager _downloadManager;
    /// <summary>
    /// Both saving and loading use this path, and a load failure copies the file to the same path
    /// with ".bak" appended.
    /// </summary>
    private static string List_DownloadItems_FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrariRex", "items.json");
    /// <summary>
    /// Holds the default view of List_DownloadItems from CollectionViewSource, so the filter set on
    /// it applies to every binding that uses that default view.
    /// </summary>
    private ICollectionView _list_DownloadItems_Filtered;
    public ICollectionView List_DownloadItems_Filtered
    {
        get => _list_DownloadItems_Filtered;
        set
        {
            // Raises PropertyChanged only when a different view is assigned.
            if (_list_DownloadItems_Filtered != value)
            {
                _list_DownloadItems_Filtered = value;
                OnPropertyChanged(nameof(List_DownloadItems_Filtered));
            }
        }
    }

    // === Komendy
    public ICommand Command_AddNewItem { get; }
    public ICommand Command_DownloaderStartStop { get; }
    public ICommand Command_RemoveFinished { get; }
    public ICommand Command_Settings { get; }
    public ICommand Command_About { get; }

    public ICommand Command_CloseWindow { get; }
    public ICommand Command_MinimizeWindow { get; }
    public ICommand Command_MaximizeWindow { get; }
    /// <summary>
    /// These two commands take the clicked download item as their typed command parameter.
    /// </summary>
    public ICommand Command_Item_StartStopDownloadForce { get; }
    public ICommand Command_Item_RemoveFromList { get; }


    // === Informacje wyświetlane w interfejsie (MVVM)

    public string Text_Button_StartStop
    {
        get
        {
            // Read again each time the binding asks, which OnDownloadManagerStopStart triggers
            // whenever the manager's running state changes.
            return _downloadManager.IsRunning ? RALVORIA_LocalizationManager.GetString("Main_Stop") : RALVORIA_LocalizationManager.GetString("Main_Start");
        }
    }

    public MainWindow()
    {
        try
        {
            // The order matters: the collection and its CollectionChanged handler exist before
            // loading, so every loaded item is added through the Add case and gets its
            // PropertyChanged subscription.
            InitializeComponent();
            this.List_DownloadItems = new ObservableCollection<RALVORIA_FileDownloader_Download_Item>();
            this.List_DownloadItems_Filtered = CollectionViewSource.GetDefaultView(List_DownloadItems);
            this.List_DownloadItems.CollectionChanged += List_DownloadItems_CollectionChanged;
            // Runs while _downloadManager is still null, so AddToList_DownloadItems does no
            // duplicate check for loaded items.
            this.List_DownloadItems_LoadFromFile();
            Command_AddNewItem = new RelayCommand<object>(OnButtonClick_AddNewItem);
            Command_DownloaderStartStop = new RelayCommand<object>(OnButtonClick_DownloaderStartStop);
            Command_RemoveFinished = new RelayCommand<object>(OnButtonClick_RemoveFinished, canExecute_RemoveFinished);

            Command_Settings = new RelayCommand<object>(OnButtonClick_Settings);
            Command_About = new RelayCommand<object>(OnButtonClick_About);
            Command_CloseWindow = new RelayCommand<object>(OnButtonClick_CloseWindow);
            Command_MinimizeWindow = new RelayCommand<object>(OnButtonClick_MinimizeWindow);
            Command_MaximizeWindow = new RelayCommand<object>(OnButtonClick_MaximizeWindow);

            Command_Item_StartStopDownloadForce = new RelayCommand<RALVORIA_FileDownloader_Download_Item>(HandleCommand_Item_StartStopDownloadForce);
            Command_Item_RemoveFromList = new RelayCommand<RALVORIA_FileDownloader_Download_Item>(HandleCommand_Item_RemoveFromList);

            // The manager is given the same collection the window displays and edits.
            _downloadManager = new RALVORIA_DownloadManager(List_DownloadItems);
            // Subscribed before Start() is called, so a running-state change raised by that call
            // reaches the button text.
            _downloadManager.IsRunningChanged += OnDownloadManagerStopStart;
            _downloadManager.Start();

            // Subscribed before ChangeLanguage, so the filter names and bindings follow the saved
            // language if that call raises LanguageChanged.
            RALVORIA_LocalizationManager.LanguageChanged += OnLanguageChanged;
            RALVORIA_LocalizationManager.ChangeLanguage(RALVORIA_SettingsManager.Current.UI.Language);

            // Called directly too, so the filter list is filled even if ChangeLanguage raises no
            // event.
            RefreshAvailableFilters();

            // Ustawiamy DataContext na MainWindow
            DataContext = this;
            // The license check waits until the window has rendered, so the About dialog opens
            // over a visible main window.
            ContentRendered += (_, _) => CheckUserAgreesLicense();
            RALVORIA_GlobalLogger.Logger.Information("Aplikacja została uruchomiona: DrariRex v" + RALVORIA_Update_Service.GetCurrentVersion());
            // The returned task is discarded, and errors in each loop pass are caught and logged
            // inside the loop.
            _ = RunUpdateCheckLoopAsync(); // uruchom bez await, żeby UI nie blokować!
        }
        catch (Exception)
        {
            throw;
        }
    }

    // ------------------- CLOSING WINDOW --------------------
    // Nadpisujemy (override) zdarzenie OnClose
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling first makes the pending Task.Delay in RunUpdateCheckLoopAsync end with
        // TaskCanceledException, which ends the loop.
        RALVORIA_Update_Service.Cancel();
        base.OnClosing(e);
        List_DownloadItems_SaveToFile();
    }

    // ------------- CHECKING FOR UPDATE (POLLING) --------------
    private async Task RunUpdateCheckLoopAsync()
    {
        // Timing: the first check comes 5 minutes after start. After that, each pass waits 60
        // minutes and then 5 more, so checks are 65 minutes apart. After a failed check, the
        // 5-minute wait in the catch plus the next pass's 5 minutes gives a retry 10 minutes
        // later.
        while (!RALVORIA_Update_Service.IsCanceled())
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(5), RALVORIA_Update_Service.GetCancellationToken);
                await CheckForUpdatesAsync();
                // Czekaj kolejną godzinę, chyba że anulowano
                await Task.Delay(TimeSpan.FromMinutes(60), RALVORIA_Update_Service.GetCancellationToken);
            }
            catch (TaskCanceledException)
            {
                // Cancellation during either delay stops polling for good.
                break;
            }
            catch (Exception ex)
            {
                RALVORIA_GlobalLogger.Logger.Error("Update check loop error: {Error}", ex);
                await Task.Delay(TimeSpan.FromMinutes(5), RALVORIA_Update_Service.GetCancellationToken);
            }
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        // CheckUpdate sets Status, and only Available or Mandatory_Update_Required lead on to
        // downloading and verifying the update.
        await RALVORIA_Update_Service.CheckUpdate();
        if (RALVORIA_Update_Service.Status is
            RALVORIA_Update_Service.EUpdate_Status.Available or
            RALVORIA_Update_Service.EUpdate_Status.Mandatory_Update_Required)
        {
            await RALVORIA_Update_Service.DownloadAndVerifyUpdates();
            // The prompt runs on the UI thread through the dispatcher, and only when no other
            // window of the app is focused.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (IsMainWindowActive())
                    RALVORIA_Update_Service.NotifyAndLaunchUpdate();
            });
        }
    }

    /// <summary>
    /// Returns true when every open window is inactive, hidden, or this window. For example, a
    /// focused Settings dialog makes it false, while an app with no focused window at all makes it
    /// true.
    /// </summary>
    private bool IsMainWindowActive()
    {
        // Prosta wersja: okno jest uznawane za "aktywne", jeśli nie ma aktywnego dialogu.
        return Application.Current.Windows.OfType<Window>().All(w => !w.IsActive || !w.IsVisible || w == this);
    }

    private void CheckUserAgreesLicense()
    {
        // Until the license is accepted in settings, the About dialog opens modally at every
        // start.
        if (!RALVORIA_SettingsManager.Current.UserAgreesLicense)
        {
            Dispatcher.Invoke(() =>
            {
                new AboutView().ShowDialog();
            });
        }
    }

    // ---------- SAVE AND LOAD JSON -------------
    public void List_DownloadItems_SaveToFile()
    {
        // Creates the DrariRex folder under application data on first save, before the write is
        // attempted.
        string? saveDataPath = Path.GetDirectoryName(List_DownloadItems_FileName);
        if (!Directory.Exists(saveDataPath))
        {
            Directory.CreateDirectory(saveDataPath);
        }
        // A failed save leaves the previous file, or none, in place, and is logged and shown.
        try
        {
            // Serializes the whole collection, including downloaded and stopped items, replacing
            // the file's previous content.
            string json = JsonConvert.SerializeObject(this.List_DownloadItems);
            File.WriteAllText(List_DownloadItems_FileName, json);
        }
        catch (Exception ex)
        {
            RALVORIA_GlobalLogger.Logger.Error("List_DownloadItems_SaveToFile: {message}", ex.Message);
            MessageBox.Show(RALVORIA_LocalizationManager.GetFormattedString("AddItemView_ErrorOccurred", ex.Message));
        }
    }

    public void List_DownloadItems_LoadFromFile()
    {
        if (File.Exists(List_DownloadItems_FileName))
        {
            try
            {
                // A file whose JSON deserializes to null becomes an empty list instead of failing.
                List<RALVORIA_FileDownloader_Download_Item> list_DownloadItems_Deserialized = JsonConvert.DeserializeObject<List<RALVORIA_FileDownloader_Download_Item>>(File.ReadAllText(List_DownloadItems_FileName)) ?? new List<RALVORIA_FileDownloader_Download_Item>();

                // Parsing finishes before Clear, so a file that cannot be parsed leaves the list
                // as it was.
                this.List_DownloadItems.Clear();
                foreach (RALVORIA_FileDownloader_Download_Item deserialized in list_DownloadItems_Deserialized)
                {
                    // Items caught mid-download or waiting at the last exit go back to CanStart so
                    // the manager can take them up again. Downloaded and Stopped items keep their
                    // status and StopDownloadRequested flag.
                    if (deserialized.Status != RALVORIA_FileDownloader_Download_Item.EStatus.Downloaded && deserialized.Status != RALVORIA_FileDownloader_Download_Item.EStatus.Stopped)
                    {
                        deserialized.Status = RALVORIA_FileDownloader_Download_Item.EStatus.CanStart;
                        deserialized.StopDownloadRequested = false; // nie przerywaj kolejnych pobrań jeśli ostatnie przerwano
                    }
                    AddToList_DownloadItems(deserialized);
                }
            }
            catch (Exception ex)
            {
                // The unreadable file is kept as items.json.bak, since closing writes the list anew.
                RALVORIA_GlobalLogger.Logger.Error("List_DownloadItems_LoadFromFile: {message}", ex.Message);
                try
                {
                    // Overwrites any earlier backup. A failed copy is ignored so the window still
                    // opens, with whatever items were added before the error.
                    File.Copy(List_DownloadItems_FileName, List_DownloadItems_FileName + ".bak", true);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    // ---------------- Status Description -----------------
    public string Status_Description
    {
        get
        {
            // A Downloaded item is never also counted as an error. For example, 5 items with 2
            // downloaded and 1 failed give the arguments (5, 2, 1).
            int itemsCount = 0, itemsDownloadedCount = 0, itemsErrorCount = 0;
            if (List_DownloadItems != null)
            {
                itemsCount = List_DownloadItems.Count;
                foreach (var item in List_DownloadItems)
                {
                    if (item.Status == RALVORIA_FileDownloader_Download_Item.EStatus.Downloaded) itemsDownloadedCount++;
                    else if (item.StatusHasError()) itemsErrorCount++;
                }
            }
            return RALVORIA_LocalizationManager.GetFormattedString("Main_StatusBar_Descripton", itemsCount, itemsDownloadedCount, itemsErrorCount);
        }
    }

    // ---------------- FILTERS -------------------

    // _availableFilters należy wyświetlać w ComboBox.DafaultItems w szablonie XAML
    // używam KeyValuePair aby zamiast wyświatlać kod filtra, wyświetlić jego nazwę (w stringu)
    private List<KeyValuePair<string, EFilterType>>? _availableFilters;
    /// <summary>
    /// Raises PropertyChanged on every assignment, since RefreshAvailableFilters always builds a
    /// new list.
    /// </summary>
    public List<KeyValuePair<string, EFilterType>>? AvailableFilters
    {
        get => _availableFilters;
        private set
        {
            _availableFilters = value;
            OnPropertyChanged(nameof(MainWindow.AvailableFilters));
        }
    }

    // Metodę należy wywołać również przy zmianie języka (RALVORIA_LocalizationManager.LanguageChanged)
    private void RefreshAvailableFilters()
    {
        // The list order is the order shown in the combo box. CanStart has no entry of its own;
        // such items appear under the Stopped filter.
        AvailableFilters = new List<KeyValuePair<string, EFilterType>>()
        {
            new KeyValuePair<string, EFilterType>(RALVORIA_LocalizationManager.GetString("Main_FilterItem_All"), EFilterType.All),
            new KeyValuePair<string, EFilterType>(RALVORIA_LocalizationManager.GetString("Main_FilterItem_Downloaded"), EFilterType.Downloaded),
            new KeyValuePair<string, EFilterType>(RALVORIA_LocalizationManager.GetString("Main_FilterItem_Stopped"), EFilterType.Stopped),
            new KeyValuePair<string, EFilterType>(RALVORIA_LocalizationManager.GetString("Main_FilterItem_Working"), EFilterType.Working),
            new KeyValuePair<string, EFilterType>(RALVORIA_LocalizationManager.GetString("Main_FilterItem_Error"), EFilterType.Error)
        };
    }

    // wybrany filtr na listboxie
    private EFilterType _selectedFilter;
    /// <summary>
    /// A new value reapplies the filter at once. The field starts at All, the first enum member,
    /// and no Filter is set until the first change, so every item shows at startup.
    /// </summary>
    public EFilterType SelectedFilter
    {
        get => _selectedFilter;
        set
        {
            if (_selectedFilter != value)
            {
                _selectedFilter = value;
                OnPropertyChanged(nameof(SelectedFilter));
                List_DownloadItems_ApplyFilter();
            }
        }
    }
    // Typ filtra (dodane nowe filtry powinny być w tym miejscu)
    public enum EFilterType
    {
        /// <summary>
        /// All must stay first so that the default value of _selectedFilter means no filtering.
        /// </summary>
        All, Downloaded, CanStart, Stopped, Working, Error
    }

    // Przypisanie do filtra widocznego na liscie
    // Dodanie nowego filtra należy zrobić w trzech miejscach: enum EFilterType, w RefreshAvailableFilters i w List_DownloadItems_ApplyFilter.filterMap
    private void List_DownloadItems_ApplyFilter()
    {
        // Guards calls made before the constructor has created the view.
        if (List_DownloadItems_Filtered == null)
            return;

        // The map is rebuilt on each call, and each predicate compares the item's
        // StatusSimplified.
        var filterMap = new Dictionary<EFilterType, Predicate<RALVORIA_FileDownloader_Download_Item>>
        {
            { EFilterType.All, _ => true },
            { EFilterType.Downloaded, item => item.StatusSimplified == RALVORIA_FileDownloader_Download_Item.EStatusSimplified.Downloaded },
            { EFilterType.Stopped, item => item.StatusSimplified == RALVORIA_FileDownloader_Download_Item.EStatusSimplified.Stopped || item.StatusSimplified == RALVORIA_FileDownloader_Download_Item.EStatusSimplified.CanStart },
            { EFilterType.Working, item => item.StatusSimplified == RALVORIA_FileDownloader_Download_Item.EStatusSimplified.Working },
            { EFilterType.Error, item => item.StatusSimplified == RALVORIA_FileDownloader_Download_Item.EStatusSimplified.Error }
        };

        // The lambda reads SelectedFilter at evaluation time, and any object that is not a
        // download item is hidden.
        List_DownloadItems_Filtered.Filter = item =>
            item is RALVORIA_FileDownloader_Download_Item download &&
            filterMap[SelectedFilter](download);

        // Refresh re-runs the filter over all items; changing Filter alone is not relied on here.
        List_DownloadItems_Filtered.Refresh();
    }


    // ------------------- MVVM / GUI -----------------------
    // event propertychanged, główne źródło aktualizacji GUI w MVVM
    public event PropertyChangedEventHandler? PropertyChanged;

    // pomoc do invoke propertychanged; null odświeża wszystkie powiązane właściwości
    protected void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        RefreshAvailableFilters();
        OnPropertyChanged(null); // odśwież wszystko włącznie  z MainWindow.AvailableFilters
    }

    /// <summary>
    /// Only the button text depends on the manager's running state, so only that property is
    /// raised.
    /// </summary>
    private void OnDownloadManagerStopStart(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Text_Button_StartStop));
    }

    // -------------- OBSŁUGA PRZYCISKÓW W GŁÓWNYM OKNIE ---------------
    private void OnButtonClick_AddNewItem(object commandParameter)
    {
        // The window is modeless and owned by this one. Its AddToDownload event is wired to
        // AddToList_DownloadItems, and the delegate type picks which overload handles it.
        AddItemView addItemView = new AddItemView
        {
            Owner = this
        };
        addItemView.ViewModel.AddToDownload += AddToList_DownloadItems;
        addItemView.Show();
    }

    private void OnButtonClick_DownloaderStartStop(object commandParameter)
    {
        // Toggles the manager. The button text follows through IsRunningChanged, not through this
        // method.
        if (_downloadManager.IsRunning)
        {
            _downloadManager.Stop(); // pauzuje pobieranie, nie stopuje samego wyłaczonych pobierań
        }
        else
        {
            _downloadManager.Start();
        }
    }

    private void OnButtonClick_RemoveFinished(object commandParameter)
    {
        bool bRemovedSomething = false;
        // pętla od końca, ponieważ przy foreach po usunięciu elementu kolekcja się zmieniała i się crashowało.
        int i = List_DownloadItems.Count - 1;
        while (i >= 0)
        {
            // Only Downloaded items are removed; failed and stopped ones stay.
            if (List_DownloadItems[i].Status == RALVORIA_FileDownloader_Download_Item.EStatus.Downloaded)
            {
                List_DownloadItems.RemoveAt(i);
                bRemovedSomething = true;
            }
            --i;
        }
        if (bRemovedSomething)
        {
            // The file is rewritten only when at least one item was removed.
            List_DownloadItems_SaveToFile();
        }
    }

    private void OnButtonClick_Settings(object commandParameter)
    {
        SettingsView settingsView = new SettingsView()
        {
            Owner = this
        };
        // ShowDialog blocks until Settings is closed.
        settingsView.ShowDialog();
    }

    private void OnButtonClick_About(object commandParameter)
    {
        AboutView aboutView = new AboutView()
        {
            Owner = this
        };
        aboutView.ShowDialog();
    }

    private void OnButtonClick_CloseWindow(object? parameter)
    {
        Close();
    }

    private void OnButtonClick_MinimizeWindow(object? parameter)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnButtonClick_MaximizeWindow(object? parameter)
    {
        // Each click switches between maximized and normal.
        WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
    }

    // -- sprawdza czy "Can execute" dla usuwania (button = "Remove finished")
    private bool canExecute_RemoveFinished(object arg)
    {
        // Stops at the first Downloaded item, so it costs one pass over the list at most.
        foreach (RALVORIA_FileDownloader_Download_Item item in List_DownloadItems)
        {
            if (item.Status == RALVORIA_FileDownloader_Download_Item.EStatus.Downloaded)
                return true;
        }
        return false;
    }


    // -------------- LIST DOWNLOAD ITEMS --------------

    private void List_DownloadItems_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Runs for every kind of change, before the switch.
        OnPropertyChanged(nameof(Status_Description)); // głupie, i tak będzie update na listviewitem status change
        switch (e.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                // New items get DownloadItem_PropertyChanged so that their later status changes
                // update the status bar and the filter.
                if (e.NewItems != null)
                    foreach (var item in e.NewItems)
                        if (item is RALVORIA_FileDownloader_Download_Item newItem)
                            newItem.PropertyChanged += DownloadItem_PropertyChanged;
                // Each case ends by jumping to the shared Replace/Move label, which only breaks.
                goto case System.Collections.Specialized.NotifyCollectionChangedAction.Replace;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                // Removed items are unsubscribed so that they no longer raise updates for this
                // window.
                if (e.OldItems != null)
                    foreach (var item in e.OldItems)
                        if (item is RALVORIA_FileDownloader_Download_Item oldItem)
                            oldItem.PropertyChanged -= DownloadItem_PropertyChanged;
                goto case System.Collections.Specialized.NotifyCollectionChangedAction.Replace;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                foreach (var item in List_DownloadItems)
                    item.PropertyChanged -= DownloadItem_PropertyChanged;
                goto case System.Collections.Specialized.NotifyCollectionChangedAction.Replace;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
            case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                break;
        }
    }

    /// <summary>
    /// Every property change on any item re-raises Status_Description.
    /// </summary>
    private void DownloadItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is RALVORIA_FileDownloader_Download_Item)
        {
            OnPropertyChanged(nameof(Status_Description)); // głupie, i tak będzie update na listviewitem status change
            // Only a StatusSimplified change can move an item between filter groups, so only that
            // triggers a view refresh.
            if (e.PropertyName == nameof(RALVORIA_FileDownloader_Download_Item.StatusSimplified) && Application.Current != null)
            {
                // The refresh is queued on the UI thread at Background priority, so it also works
                // when the item raises the change from another thread.
                Application.Current.Dispatcher.InvokeAsync(() => List_DownloadItems_Filtered.Refresh(),
                                                           DispatcherPriority.Background);
            }
        }
    }

    private void AddToList_DownloadItems(List<RALVORIA_FileDownloader_Download_Item>? items)
    {
        if (items != null)
        {
            // The batch is added between Pause() and Resume() on the manager, with one filter
            // refresh for the whole batch instead of one per item.
            _downloadManager.Pause();
            foreach (RALVORIA_FileDownloader_Download_Item item in items)
            {
                AddToList_DownloadItems(item);
            }
            List_DownloadItems_Filtered.Refresh();
            _downloadManager.Resume();
            OnPropertyChanged(nameof(Status_Description)); // głupie, i tak będzie update na listviewitem status change
        }
    }

    // nowy RALVORIA_FileDownloader_Download_Item
    private void AddToList_DownloadItems(RALVORIA_FileDownloader_Download_Item? item)
    {
        // Null items are ignored.
        if (item != null)
        {
            // sprawdza czy ten sam plik już istnieje na liście: ścieżka i nazwa
            RALVORIA_FileDownloader_Download_Item? existingItem = _downloadManager?.FindItem_ByFileName(item);
            // An item whose file the manager already finds is skipped without notice. While
            // loading, the manager is null, so every saved item is added.
            if (existingItem == null)
            {
                this.List_DownloadItems.Add(item);
            }
        }
    }

    // obsługa command do zablokowania automatycznego pobierania określonego elementu na liście
    private void HandleCommand_Item_StartStopDownloadForce(RALVORIA_FileDownloader_Download_Item item)
    {
        // The manager handles forcing the item's download on or off.
        this._downloadManager.StartStopDownloadItemForce(item);
    }

    // obsługa command do usuwania element na liście
    private void HandleCommand_Item_RemoveFromList(RALVORIA_FileDownloader_Download_Item item)
    {
        item.StopDownloadRequested = true; // requests stop to thread inside RALVORIA_DownloadManager
        this.List_DownloadItems.Remove(item);
        // Cleanup runs after Remove, so the removed item itself is not among the other items that
        // CleanupYTDlpPartFiles checks before adding the broad patterns.
        CleanupYTDlpPartFiles(item); // Czyszczenie plików tymczasowych
    }
        /// <summary>
        /// Czyści pliki tymczasowe pozostawione przez yt-dlp
        /// </summary>
        private void CleanupYTDlpPartFiles(RALVORIA_FileDownloader_Download_Item item)
        {
            // Without a destination path there is no folder to search.
            if (item == null || string.IsNullOrEmpty(item.FileDest))
                return;

            try
            {
                string? directory = System.IO.Path.GetDirectoryName(item.FileDest);
                string fileName = System.IO.Path.GetFileName(item.FileDest);
                
                if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
                    return;

                // Escaping makes dots, brackets and plus signs in the name match literally.
                string nameEscaped = Regex.Escape(System.IO.Path.GetFileNameWithoutExtension(fileName));
                string extensionEscaped = Regex.Escape(System.IO.Path.GetExtension(fileName));
                // An empty id means no stream of that kind is selected, and its patterns are
                // skipped.
                string videoFormatId = item.SelectedStream_Video?.format_id ?? "";
                string audioFormatId = item.SelectedStream_Audio?.format_id ?? "";

                // Wzorce nazw plików tymczasowych (np. file.f397.webm.part, file.f397+f140.webm.ytdl)
                var patterns = new List<string>();
                if (!string.IsNullOrEmpty(videoFormatId))
                {
                    string videoEscaped = Regex.Escape(videoFormatId);
                    // For FileDest "clip.webm" with video id 397, these match
                    // "clip.f397.webm.ytdl" and "clip.f397.webm.part-Frag3.part".
                    patterns.Add($@"^{nameEscaped}\.f{videoEscaped}{extensionEscaped}\.ytdl$");
                    patterns.Add($@"^{nameEscaped}\.f{videoEscaped}{extensionEscaped}\.part(-Frag\d+)?\.part$");
                }
                if (!string.IsNullOrEmpty(audioFormatId))
                {
                    string audioEscaped = Regex.Escape(audioFormatId);
                    patterns.Add($@"^{nameEscaped}\.f{audioEscaped}{extensionEscaped}\.ytdl$");
                    patterns.Add($@"^{nameEscaped}\.f{audioEscaped}{extensionEscaped}\.part(-Frag\d+)?\.part$");
                }
                if (!string.IsNullOrEmpty(videoFormatId) && !string.IsNullOrEmpty(audioFormatId))
                {
                    // With video 397 and audio 140, the escaped text "f397\+f140" matches, for
                    // example, "clip.f397+f140.webm.part".
                    string combinedEscaped = Regex.Escape("f" + videoFormatId + "+f" + audioFormatId);
                    patterns.Add($@"^{nameEscaped}\.{combinedEscaped}{extensionEscaped}\.ytdl$");
                    patterns.Add($@"^{nameEscaped}\.{combinedEscaped}{extensionEscaped}\.part(-Frag\d+)?\.part$");
                    patterns.Add($@"^{nameEscaped}\.{combinedEscaped}{extensionEscaped}\.part$");
                }
                // Names without a format id, such as "clip.webm.part", "clip.webm.part-Frag2.part"
                // and "clip.webm.ytdl".
                patterns.Add($@"^{nameEscaped}{extensionEscaped}\.part(-Frag\d+)?\.part$");
                patterns.Add($@"^{nameEscaped}{extensionEscaped}\.part$");
                patterns.Add($@"^{nameEscaped}{extensionEscaped}\.ytdl$");
                // These broad patterns match any .part or .ytdl file starting with the name and a
                // dot, covering format ids not stored on the item. They are left out while another
                // item in the folder has a name starting that way, whose files they would match.
                string namePrefix = System.IO.Path.GetFileNameWithoutExtension(fileName) + ".";
                // Folder and name are compared ignoring case, to match the IgnoreCase regex test
                // below.
                if (!List_DownloadItems.Any(other => string.Equals(other.FileDest_Dir, directory, StringComparison.OrdinalIgnoreCase)
                    && (other.FileDest_FileName ?? "").StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    // The dot after the name is required, so "clip2.webm.part" does not match
                    // while "clip.f999.mp4.part" does.
                    patterns.Add($@"^{nameEscaped}\..*\.part(-Frag\d+)?\.part$");
                    patterns.Add($@"^{nameEscaped}\..*\.part$");
                    patterns.Add($@"^{nameEscaped}\..*\.ytdl$");
                }

                // Only files directly in the destination folder are searched, not subfolders.
                foreach (var filePath in System.IO.Directory.GetFiles(directory))
                {
                    string currentFileName = System.IO.Path.GetFileName(filePath);
                    foreach (var pattern in patterns)
                    {
                        // Matching ignores case. The break after a match means each file is
                        // deleted at most once.
                        if (Regex.IsMatch(currentFileName, pattern, RegexOptions.IgnoreCase))
                        {
                            try
                            {
                                System.IO.File.Delete(filePath);
                                // Results are written to the console, not to the application
                                // logger.
                                System.Console.WriteLine($"Usunięto plik tymczasowy: {filePath}");
                            }
                            catch (Exception ex)
                            {
                                System.Console.WriteLine($"Błąd podczas usuwania pliku {filePath}: {ex.Message}");
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as the destination folder no longer existing, only ends the
                // cleanup; the item is already off the list.
                System.Console.WriteLine($"Błąd czyszczenia plików tymczasowych: {ex.Message}");
            }
        }


    // ------------ EVENTS HANDLERS --------------
    private void ChangeToEnglish(object sender, RoutedEventArgs e)
    {
        // Changing the language raises LanguageChanged, and OnLanguageChanged then rebuilds the
        // filter names and refreshes every binding.
        RALVORIA_LocalizationManager.ChangeLanguage("en");
    }

    private void ChangeToPolish(object sender, RoutedEventArgs e)
    {
        RALVORIA_LocalizationManager.ChangeLanguage("pl");
    }

    private void ChangeToSpanish(object sender, RoutedEventArgs e)
    {
        RALVORIA_LocalizationManager.ChangeLanguage("es");
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Called only from a left-button-down handler, which DragMove requires, to drag the window
        // by its custom title bar.
        DragMove();
    }
}
