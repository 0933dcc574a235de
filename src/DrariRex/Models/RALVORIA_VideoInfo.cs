/*
 * Holds metadata for one video: title, duration, streams, thumbnail candidates and a selection
 * flag. The first read of Thumbnail starts a background load. The load picks a candidate with
 * Get_VideoThumbnail using the Thumbnail_MinWidth and Thumbnail_MinHeight fields, fetches it with
 * RALVORIA_Utils.LoadImageFromUrl, and assigns it through the setter. PropertyChanged then tells
 * bound views and any subscribed download item. Get_FindVideoStream maps a format id to a stream.
 */
using DrariRex.Helpers;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DrariRex.Models;

public class RALVORIA_VideoInfo : INotifyPropertyChanged
{
    public string Title { get; set; }
    public string VideoId { get; set; }
    public string Uploader { get; set; }
    public string VideoWebPageURL { get; set; }
    public TimeSpan Duration { get; set; }
    public string Description { get; set; }
    public long ViewCount { get; set; }
    /// <summary>
    /// Hidden keeps the layout space reserved when the count is zero or below.
    /// </summary>
    public Visibility ViewCount_Visibility
    { 
        get
        {
            return ViewCount > 0 ? Visibility.Visible : Visibility.Hidden;
        }
    }

    public List<RALVORIA_VideoStream> Streams { get; set; }
    public List<RALVORIA_VideoThumbnail> Thumbnails { get; set; }


    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }


    /// <summary>
    /// Metoda znajduje najmniejszą miniaturę, której wymiary są co najmniej równe lub większe
    /// od podanych minimalnych wartości szerokości (min_Width) i wysokości (min_Height).
    /// Jeżeli takiej miniatury nie ma, wybierana jest największa dostępna miniatura.
    /// </summary>
    /// <param name="min_Width">Minimalna szerokość miniatury.</param>
    /// <param name="min_Height">Minimalna wysokość miniatury.</param>
    /// <returns>Znaleziona miniatura lub null, jeśli kolekcja jest pusta.</returns>
    public RALVORIA_VideoThumbnail? Get_VideoThumbnail(int min_Width, int min_Height)
    {
        if (Thumbnails == null || Thumbnails.Count == 0)
        {
            return null;
        }

        // One pass tracks two candidates: the smallest area among the thumbnails that meet both
        // minimums, and the largest area among the rest. Ties keep the earlier one. For example,
        // with a 200x200 minimum and sizes 120x90, 320x180 and 480x360, only 480x360 qualifies and
        // is returned. Without it, 320x180 would be returned as the largest that fails.
        RALVORIA_VideoThumbnail? smallestSuitable = null;
        RALVORIA_VideoThumbnail? largestThumbnail = null;

        foreach (var thumbnail in Thumbnails)
        {
            // Sprawdzenie, czy miniatura spełnia minimalne wymagania
            if (thumbnail.Width >= min_Width && thumbnail.Height >= min_Height)
            {
                // Wybierz najmniejszą miniaturę spełniającą wymagania
                if (smallestSuitable == null || (thumbnail.Width * thumbnail.Height < smallestSuitable.Width * smallestSuitable.Height))
                {
                    smallestSuitable = thumbnail;
                }
            }
            else
            {
                // Śledź największą z pozostałych miniatur
                if (largestThumbnail == null || (thumbnail.Width * thumbnail.Height > largestThumbnail.Width * largestThumbnail.Height))
                {
                    largestThumbnail = thumbnail;
                }
            }
        }

        // Zwróć miniaturę najbliższą żądanym wymiarom, lub największą dostępną
        return smallestSuitable ?? largestThumbnail;
    }

    #region IsSelected and Thumbnail
    private bool _isSelected;

    [Newtonsoft.Json.JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    private bool _thumbnailLoading = false;

    private BitmapImage? _thumbnail;

    [Newtonsoft.Json.JsonIgnore]
    public BitmapImage? Thumbnail
    {
        get
        {
            // Jak jeszcze nie ma załadowanej miniatury to zacznij ją ładować
            if (_thumbnail == null && _thumbnailLoading == false)
            {
                _thumbnailLoading = true;
                _ = LoadThumbnailAndSetAsync(); // Bitmapa ładuje się w tle.
            }

            return _thumbnail;
        }
        set
        {
            _thumbnail = value;
            OnPropertyChanged(nameof(Thumbnail));
        }
    }

    /// <summary>
    /// These minimums are read only when a load starts.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public int Thumbnail_MinWidth = 200;
    [Newtonsoft.Json.JsonIgnore]
    public int Thumbnail_MinHeight = 200;
    /// <summary>
    /// Exceptions are swallowed, so a failed load leaves _thumbnail null. If a candidate is found
    /// and the fetch returns null without throwing, the flag is cleared and the next Thumbnail read
    /// tries again.
    /// </summary>
    private async Task LoadThumbnailAndSetAsync()
    {
        try
        {
            // Wyszukaj miniaturę odpowiedniej wielkości
            RALVORIA_VideoThumbnail? thumbnailVideo = Get_VideoThumbnail(Thumbnail_MinWidth, Thumbnail_MinHeight);
            if (thumbnailVideo != null)
            {
                BitmapImage? bitmapImage = await RALVORIA_Utils.LoadImageFromUrl(thumbnailVideo.Url);

                // Przypisz tylko poprawnie załadowaną grafikę
                if (bitmapImage != null)
                {
                    Thumbnail = bitmapImage;
                }
                _thumbnailLoading = false;
            }

        }
        catch (Exception)
        {
        }
    }


    #endregion


    #region Metoda FindVideoStream
    /// <summary>
    /// Returns the first stream whose format_id matches, or null if none does. Streams must not be
    /// null.
    /// </summary>
    public RALVORIA_VideoStream? Get_FindVideoStream(string format_id)
    {
        foreach (RALVORIA_VideoStream iVS in Streams)
        {
            if (iVS.format_id == format_id)
            {
                return iVS;
            }
        }
        return null;
    }
    #endregion Metoda FindVideoStream


    /// <summary>
    /// Hours appear only from one hour up, and TotalHours is not wrapped at 24. For example,
    /// 1h05m09s gives 01:05:09, 26h00m03s gives 26:00:03 and 4m07s gives 04:07.
    /// </summary>
    public string DurationToString()
    {
        if(Duration.TotalHours >= 1)
        {
            return $"{(int)Duration.TotalHours:D2}:{Duration.Minutes:D2}:{Duration.Seconds:D2}";
        }
        else
        {
            return $"{Duration.Minutes:D2}:{Duration.Seconds:D2}";
        }
    }
}
