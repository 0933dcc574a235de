/*
 * Wraps two YouTube clients: the Data API service handles search and video metadata, and the
 * YoutubeExplode client handles stream manifests and downloads. A search runs the API query and
 * then, one hit at a time, builds a video-info object through Get_VideoInfo_YTExplode. That method
 * joins the API's title and duration with the manifest's streams, mapped into RALVORIA_VideoStream
 * by RALVORIA_GetVideoStreams. RALVORIA_DownloadVideo later takes a stream chosen from that mapped
 * list, fetches a fresh manifest and matches the choice against it field by field. It then
 * downloads the matching stream to the item's destination and reports progress on the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Services;
using Google.Apis.YouTube.v3;
using YoutubeExplode;
using System.Xml;
using System.Threading;
using DrariRex.Models;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;

namespace DrariRex.Services
{
    class RALVORIA_YouTube_Service
    {
        /// <summary>
        /// The Data API client needs the key given to the constructor; it is used only for search
        /// and for reading video metadata.
        /// </summary>
        private readonly YouTubeService _youTubeAPIService;
        /// <summary>
        /// Stream manifests and the download itself go through this client, which the constructor
        /// creates with no key.
        /// </summary>
        private readonly YoutubeClient _youTubeExplode;

        /// <summary>
        /// Both clients are built once here and shared by every call on this instance.
        /// </summary>
        public RALVORIA_YouTube_Service(String apiKey)
        {
            _youTubeAPIService = new YouTubeService(new Google.Apis.Services.BaseClientService.Initializer
            {
                ApiKey = apiKey, //Moja API do YouTube - wystarczy jakies presety - dokumenacja API YT  https://developers.google.com/youtube/v3
                ApplicationName = "VideoDownloader" // Nazwa aplikacji
            });
            _youTubeExplode = new YoutubeClient();
        }

        /// <summary>
        /// Produces up to maxResults videos; the list can be shorter, because hits whose details
        /// could not be loaded are left out.
        /// </summary>
        public async Task<List<RALVORIA_VideoInfo?>> SearchVideosAsync(String query, int maxResults = 5)
        {
            // Przygotowanie zapytania do API YouTube
            var searchRequest = _youTubeAPIService.Search.List("snippet");
            searchRequest.Q = query; // Szukane wideo
            searchRequest.MaxResults = maxResults; // Maksymalna liczba wyników

            // Only one page of results is read, and no cancellation token reaches this search or
            // the per-hit lookups below.
            var response = await searchRequest.ExecuteAsync();


            var results = new List<RALVORIA_VideoInfo?>();

            // For each search results -> get video info object
            foreach (var result in response.Items)
            {
                // Hits are handled one after another, and each makes a manifest request plus a
                // Data API request, so total time grows with maxResults.
                RALVORIA_VideoInfo? videoInfo = await Get_VideoInfo_YTExplode(result.Id.VideoId, CancellationToken.None);

                //null control
                if (videoInfo != null)
                {
                    // Only non-null infos are added, so callers never receive null entries from
                    // this method even though the list type allows them.
                    results.Add(videoInfo);
                }
            }

            return results;
        }

        //Overload with cancellation token usage
        public async Task<RALVORIA_VideoInfo?> Get_VideoInfo_YTExplode(String videoId, CancellationToken cancellationToken)
        {
            // Any failure other than cancellation is printed to the console and turns into a null
            // result, which SearchVideosAsync then skips.
            try
            {
                // Sprawdzenie czy zadanie nie zostało anulowane
                cancellationToken.ThrowIfCancellationRequested();

                // Załadowanie strumieni
                var streamManifest = await _youTubeExplode.Videos.Streams.GetManifestAsync(videoId);

                // The token is not passed into the library calls, so cancellation is only noticed
                // at these checks between steps.
                cancellationToken.ThrowIfCancellationRequested();

                // Załadowanie danych video
                var videoRequest = _youTubeAPIService.Videos.List("snippet,contentDetails");
                // The request asks for the single id given, so the response holds at most that one
                // video.
                videoRequest.Id = videoId;

                cancellationToken.ThrowIfCancellationRequested();

                var videoResponse = await videoRequest.ExecuteAsync();

                cancellationToken.ThrowIfCancellationRequested();

                // An empty response, for example for an unknown id, leaves video null and the
                // method returns null.
                var video = videoResponse.Items.FirstOrDefault();
                if (video != null)
                {
                    // The API reports duration as an ISO 8601 string, which this converts; for
                    // example "PT4M13S" becomes 00:04:13.
                    TimeSpan duration = XmlConvert.ToTimeSpan(video.ContentDetails.Duration);
                    //Typing video info object and returning value
                    return new RALVORIA_VideoInfo
                    {
                        Title = video.Snippet.Title,
                        VideoId = video.Id,
                        Duration = duration,
                        Streams = RALVORIA_GetVideoStreams(streamManifest)
                    };
                }
            }
            catch (OperationCanceledException)
            {
                //Ignores Cancel exceptions on thread altering
                throw;
            }
            catch (Exception ex)
            {
                // The error is swallowed here; the caller only sees the null returned below.
                Console.WriteLine("Wystąpił wyjątek: " + ex.Message);
            }

            // Reached when the API returned no video or when a non-cancellation exception was
            // caught.
            return null;
        }

        //Mapping streams manifest to video stream class
        private List<RALVORIA_VideoStream> RALVORIA_GetVideoStreams(StreamManifest streamManifest)
        {
            // Builds one entry per manifest stream in manifest order; later code that reuses these
            // entries depends on the fields filled in here.
            var streams = new List<RALVORIA_VideoStream>();
            foreach (var stream in streamManifest.Streams)
            {
                var ralvoriaVideoStream = new RALVORIA_VideoStream();
                // Url, container, size and bitrate are copied for every stream, whatever its kind.
                ralvoriaVideoStream.Url = stream.Url;
                ralvoriaVideoStream.Container = new RALVORIA_VideoStream.RALVORIA_VideoStream_Container
                {
                    Name = stream.Container.Name
                };
                ralvoriaVideoStream.Size = new RALVORIA_VideoStream.RALVORIA_VideoStream_FileSize
                {
                    Bytes = stream.Size.Bytes
                };
                // The bitrate stored as tbr is one of the keys RALVORIA_DownloadVideo compares
                // when it looks for the selected stream again.
                ralvoriaVideoStream.tbr = new RALVORIA_VideoStream.RALVORIA_VideoStream_Bitrate
                {
                    BitsPerSecond = stream.Bitrate.BitsPerSecond // Załóżmy, że to tbr (total bitrate)
                };

                // Obsługa strumieni audio
                if (stream is AudioOnlyStreamInfo audioStream)
                {
                    // Audio-only streams get just a codec; their video fields are left at their
                    // defaults.
                    ralvoriaVideoStream.StreamType = RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioOnly;
                    ralvoriaVideoStream.AudioCodec = audioStream.AudioCodec;
                }
                // Obsługa strumieni wideo
                else if (stream is VideoOnlyStreamInfo videoStream)
                {
                    // Video-only streams carry quality and resolution but no audio codec.
                    ralvoriaVideoStream.StreamType = RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.VideoOnly;
                    ralvoriaVideoStream.VideoCodec = videoStream.VideoCodec;
                    ralvoriaVideoStream.VideoQuality = new RALVORIA_VideoStream.RALVORIA_VideoStream_VideoQuality
                    {
                        Label = videoStream.VideoQuality.Label,
                        MaxHeight = videoStream.VideoQuality.MaxHeight,
                        Framerate = videoStream.VideoQuality.Framerate,
                    };
                    ralvoriaVideoStream.VideoResolution = new RALVORIA_VideoStream.RALVORIA_VideoStream_Resolution
                    {
                        Width = videoStream.VideoResolution.Width,
                        Height = videoStream.VideoResolution.Height
                    };
                }
                // Obsługa strumieni muxed (audio + wideo)
                else if (stream is MuxedStreamInfo muxedStream)
                {
                    // Muxed streams fill both codecs plus quality and resolution, the same fields
                    // the muxed branch of the download match compares.
                    ralvoriaVideoStream.StreamType = RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioVideo;
                    ralvoriaVideoStream.AudioCodec = muxedStream.AudioCodec;
                    ralvoriaVideoStream.VideoCodec = muxedStream.VideoCodec;
                    ralvoriaVideoStream.VideoQuality = new RALVORIA_VideoStream.RALVORIA_VideoStream_VideoQuality
                    {
                        Label = muxedStream.VideoQuality.Label,
                        MaxHeight = muxedStream.VideoQuality.MaxHeight,
                        Framerate = muxedStream.VideoQuality.Framerate,
                    };
                    ralvoriaVideoStream.VideoResolution = new RALVORIA_VideoStream.RALVORIA_VideoStream_Resolution
                    {
                        Width = muxedStream.VideoResolution.Width,
                        Height = muxedStream.VideoResolution.Height
                    };
                }

                // A stream that fits none of the three kinds is still added, with StreamType and
                // the kind-specific fields left at their defaults.
                streams.Add(ralvoriaVideoStream);
            }

            return streams;
        }


        //Downloads a video with YoutubeExplode
        public async Task<bool> RALVORIA_DownloadVideo(RALVORIA_FileDownloader_Download_Item item, CancellationToken cancellationToken)
        {
            // A new manifest is fetched here, and the selection is matched against it by value
            // rather than by reusing the stored Url.
            try
            {
                // Pobierz wszystkie dostępne strumienie (manifest)
                var streamManifest = await _youTubeExplode.Videos.Streams.GetManifestAsync(item.YouTubeVideoInfo.VideoId);

                if (streamManifest != null)
                {
                    // Stays null when nothing matches, which leads to the false at the end of the
                    // method.
                    IStreamInfo streamToDownload = null;

                    foreach (var stream in streamManifest.Streams)
                    {
                        // Container name and bitrate must match first; only then are the
                        // kind-specific fields compared.
                        if (stream.Container.Name == item.SelectedStream_Video.Container.Name)
                        {
                            if (stream.Bitrate.BitsPerSecond == item.SelectedStream_Video.tbr.BitsPerSecond)
                            {
                                // A stream is considered only if its runtime type agrees with the
                                // selected StreamType; otherwise no branch runs and the loop moves
                                // on.
                                if (stream is AudioOnlyStreamInfo audioStream && item.SelectedStream_Video.StreamType == RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioOnly)
                                {
                                    // For audio-only streams, codec is the only extra field
                                    // compared, and the first stream that passes is taken.
                                    if (audioStream.AudioCodec != item.SelectedStream_Video.AudioCodec)
                                    {
                                        continue;
                                    }

                                    // Wybieramy pierwszy dostępny strumień audio
                                    streamToDownload = stream;
                                    break;
                                }
                                else if (stream is VideoOnlyStreamInfo videoStream && item.SelectedStream_Video.StreamType == RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.VideoOnly)
                                {
                                    // Each mismatch skips to the next manifest stream; all six
                                    // checks must pass before this stream is accepted.
                                    if (videoStream.VideoCodec != item.SelectedStream_Video.VideoCodec)
                                    {
                                        continue;
                                    }
                                    if (videoStream.VideoQuality.Label != item.SelectedStream_Video.VideoQuality.Label)
                                    {
                                        continue;
                                    }
                                    if (videoStream.VideoQuality.MaxHeight != item.SelectedStream_Video.VideoQuality.MaxHeight)
                                    {
                                        continue;
                                    }
                                    if (videoStream.VideoQuality.Framerate != item.SelectedStream_Video.VideoQuality.Framerate)
                                    {
                                        continue;
                                    }
                                    if (videoStream.VideoResolution.Width != item.SelectedStream_Video.VideoResolution.Width)
                                    {
                                        continue;
                                    }
                                    if (videoStream.VideoResolution.Height != item.SelectedStream_Video.VideoResolution.Height)
                                    {
                                        continue;
                                    }
                                    // The first stream passing every check wins, so an earlier
                                    // duplicate would be chosen over a later one.
                                    streamToDownload = stream;
                                    break;
                                }
                                else if (stream is MuxedStreamInfo muxedStream && item.SelectedStream_Video.StreamType == RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioVideo)
                                {
                                    // Muxed streams are compared on both codecs as well as the
                                    // same quality and resolution fields used for video-only
                                    // streams.
                                    if (muxedStream.AudioCodec != item.SelectedStream_Video.AudioCodec)
                                    {
                                        continue;
                                    }
                                    if (muxedStream.VideoCodec != item.SelectedStream_Video.VideoCodec)
                                    {
                                        continue;
                                    }
                                    if (muxedStream.VideoQuality.Label != item.SelectedStream_Video.VideoQuality.Label)
                                    {
                                        continue;
                                    }
                                    if (muxedStream.VideoQuality.MaxHeight != item.SelectedStream_Video.VideoQuality.MaxHeight)
                                    {
                                        continue;
                                    }
                                    if (muxedStream.VideoQuality.Framerate != item.SelectedStream_Video.VideoQuality.Framerate)
                                    {
                                        continue;
                                    }
                                    if (muxedStream.VideoResolution.Width != item.SelectedStream_Video.VideoResolution.Width)
                                    {
                                        continue;
                                    }
                                    if (muxedStream.VideoResolution.Height != item.SelectedStream_Video.VideoResolution.Height)
                                    {
                                        continue;
                                    }
                                    streamToDownload = stream;
                                    break;
                                }
                            }
                        }
                    }

                    // Sprawdzenie, czy dostępne strumienie są puste
                    if (streamToDownload != null)
                    {
                        // Progress bar
                        var progress = new Progress<double>();

                        // Obserwuj postęp
                        progress.ProgressChanged += (sender, progressValue) =>
                        {
                            // The library reports progress as a fraction from 0 to 1, so 0.42 is
                            // stored as 42. Progress<T> raises this handler on the synchronization
                            // context captured when it was created.
                            item.Progress = progressValue * 100;
                        };

                        (await _youTubeExplode.Videos.Streams.GetAsync(streamToDownload, cancellationToken)).Dispose();

                        // Pobierz wideo do podanej ścieżki
                        await _youTubeExplode.Videos.Streams.DownloadAsync(streamToDownload, item.FileDest, progress, cancellationToken);
                        // True is returned only after DownloadAsync finishes writing
                        // item.FileDest.
                        return true;
                    }

                    
                }
                else
                {
                    // A null manifest returns false before any stream is matched.
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                //rethrow for cancel button use.
                Console.WriteLine("Przerwano pobieranie pliku.");
                // Cancellation is rethrown after the message is printed, so the caller can tell a
                // cancelled download from a failed one.
                throw;
            }
            catch (Exception ex)
            {
                // Other errors are logged with their message and reported only as false.
                RALVORIA_GlobalLogger.Logger.Error("RALVORIA_DownloadVideo Exception: {message}", ex.Message);
                return false;
            }

            // Reached when the manifest loaded but no stream matched the selection.
            return false;
        }

    }
}
