/*
 * Turns yt-dlp JSON text into a tuple holding either one video or a playlist's entries sorted by
 * view count. Empty input, a null parse result or any exception yields both parts null, and
 * exceptions are also logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using System.Media;
using System.Net.Http;
using Newtonsoft.Json;
using YoutubeExplode.Exceptions;
using System.Windows;
using YoutubeExplode.Common;
using Google.Apis.YouTube.v3.Data;
using YoutubeExplode.Channels;
using DrariRex.Models;
using YoutubeExplode;
using YoutubeExplode.Search;
using YoutubeExplode.Videos;
using DrariRex.Views;

namespace DrariRex.Services
{
    internal static partial class RALVORIA_YTDLP_Service
    {
        
        /// <summary>
        /// On success only one tuple member is filled: the video for single items, the list for
        /// playlists.
        /// </summary>
        private static (RALVORIA_VideoInfo? video, List<RALVORIA_VideoInfo>? playlistInfo) DeserializeVideoInfo_YTDL(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                
                return (null, null);
            }

            try
            {
                // Parsing to dynamic lets yt-dlp fields such as _type and entries be read by name
                // without a fixed schema.
                dynamic data = JsonConvert.DeserializeObject(json);
                if (data == null) return (null, null);

                RALVORIA_VideoInfo? videoInfo = null;
                List<RALVORIA_VideoInfo>? playlist = null;

                // SPRAWDZENIE: YT-DLP wkłada '_type': 'playlist' tylko dla list.
                // To najpewniejszy wskaźnik.
                if (data?._type == "playlist")
                {
                    // A playlist whose entries field is missing or not enumerable still returns
                    // this empty list, not null.
                    playlist = new List<RALVORIA_VideoInfo>();
                    
                    // W YT-DLP listy są w polu 'entries'
                    if (data.entries is System.Collections.IEnumerable)
                    {
                        foreach (var entry in data.entries)
                        {
                            // Konwertujemy pojedynczy wpis (JObject) na RALVORIA_VideoInfo

                            RALVORIA_VideoInfo video = DeserializeVideoInfo_YTDL(entry);
                            // Entries that convert to null are skipped, so the list can be shorter
                            // than entries.
                            if (video != null) playlist.Add(video);
                        }

                        // Sorted by most viewed first, e.g. view counts 10, 500, 30 become 500,
                        // 30, 10.
                        playlist = playlist.OrderByDescending(v => v.ViewCount).ToList();
                    }
                }
                else
                {
                    videoInfo = DeserializeVideoInfo_YTDL(data);
                }
                
                return (videoInfo, playlist);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Błąd parsowania danych wideo: {ex.Message}");
                // The full exception text goes to the logger, while the console gets only the
                // message.
                RALVORIA_GlobalLogger.Logger.Error("DeserializeVideoInfo_YTDL Błąd parsowania danych wideo: {error}", ex.ToString());
                return (null, null);
            }
        }
    }
}
