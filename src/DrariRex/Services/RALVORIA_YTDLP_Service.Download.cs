/*
 * Builds yt-dlp command-line argument strings for an item's chosen video and/or audio streams and
 * runs them through Run_YTDLP to download the item. Refresh_SelectedItem_URL_YTDL fetches fresh
 * stream info for the item's page and swaps in matching new stream objects. When equality matching
 * leaves a needed stream unmatched, it falls back to item.FindFormats, and it signals failure by
 * throwing, not by returning false. Get_SelectedFormat_string asks yt-dlp to print the format ids
 * a settings-derived selector picks, and Extract_Format_ids parses the leading id pair from that
 * text.
 */
using DrariRex.Models;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using YoutubeExplode.Videos;

namespace DrariRex.Services
{
    internal static partial class RALVORIA_YTDLP_Service
    {
        /// <summary>
        /// Returns a fragment with a leading space so it can be appended straight after the -f
        /// option. It is non-empty only when both streams are selected and the pair matches a
        /// listed combination. Example: target format MP4 with an audio container named webm gives
        /// " --merge-output-format mp4", while any other unlisted pair gives "" and adds nothing.
        /// </summary>
        public static string DownloadVideo_YTDL_GetArguments_MergeOutputFormat(RALVORIA_FileDownloader_Download_Item item)
        {
            if (item.Has_SelectedStream_Video() && item.Has_SelectedStream_Audio())
            {
                string videoMergeFormatString = item.DownloadFileFormat_Video.ToString().ToLower();

                string videoFormatString = item.SelectedStream_Video.Container.Name.ToLower();
                string audioFormatString = item.SelectedStream_Audio.Container.Name.ToLower();
                // Since && binds tighter than ||, each line is one separate pair test. The mkv
                // line matches on its own, whatever the stream containers are.
                if (videoMergeFormatString == "mp4" && audioFormatString == "webm"
                    || videoMergeFormatString == "mp4" && audioFormatString == "opus"
                    || videoMergeFormatString == "webm" && videoFormatString == "mp4"
                    || videoMergeFormatString == "mp4" && videoFormatString == "webm"
                    || videoMergeFormatString == "mkv")
                {
                    return " --merge-output-format " + videoMergeFormatString;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns false when no stream is selected or an unlisted exception occurs. Cancellation
        /// and the four specific RALVORIA exceptions are rethrown so callers can react to them.
        /// True means Run_YTDLP finished without throwing, and its returned output is not
        /// inspected.
        /// </summary>
        public static async Task<bool> DownloadVideo_YTDL(RALVORIA_FileDownloader_Download_Item item, CancellationToken cancellationToken)
        {
            try
            {
                int exeID = GetNextExecutionId();

                string YouTubeDLFlags = "";
                if (item.Has_SelectedStream_Video() && item.Has_SelectedStream_Audio())
                {
                    // A "video+audio" selector makes yt-dlp fetch both streams and merge them, for
                    // example "137+140".
                    string formatString = item.SelectedStream_Video.format_id + "+" + item.SelectedStream_Audio.format_id;

                    YouTubeDLFlags += "-f \"" + formatString + "\"";
                    YouTubeDLFlags += DownloadVideo_YTDL_GetArguments_MergeOutputFormat(item);
                }
                else if (item.Has_SelectedStream_Video())
                {
                    YouTubeDLFlags += "-f \"" + item.SelectedStream_Video.format_id + "\"";
                }
                else if (item.Has_SelectedStream_Audio())
                {
                    YouTubeDLFlags += "-f \"" + item.SelectedStream_Audio.format_id + "\"";
                    // For audio-only downloads, yt-dlp extracts the audio track. A conversion
                    // target is only added when the stream's container name differs from the
                    // lowercased requested format name.
                    YouTubeDLFlags += " --extract-audio";
                    if (item.SelectedStream_Audio.Container?.Name != item.DownloadFileFormat_Audio.ToString().ToLower())
                    {
                        // MP3 and M4A pass their own lowercased name, WEBM maps to opus, and any
                        // other requested format adds no --audio-format option.
                        if (item.DownloadFileFormat_Audio == EDownloadFileFormat_Audio.MP3 || item.DownloadFileFormat_Audio == EDownloadFileFormat_Audio.M4A)
                        {
                            YouTubeDLFlags += " --audio-format " + item.DownloadFileFormat_Audio.ToString().ToLower();
                        }
                        if (item.DownloadFileFormat_Audio == EDownloadFileFormat_Audio.WEBM)
                        {
                            YouTubeDLFlags += " --audio-format opus";
                        }
                    }

                }
                else
                {
                    return false;
                }

                // Quotes are stripped from the path and URL before they are wrapped in quotes. The
                // URL comes last as the positional argument, and --continue lets yt-dlp resume a
                // partially written file.
                YouTubeDLFlags += $" -o \"{EscapeArgument(item.FileDest)}\" --continue \"{EscapeArgument(item.YouTubeVideoInfo.VideoWebPageURL)}\"";

                // This YouTube extractor argument is appended to every download call built here.
                YouTubeDLFlags += " --extractor-args \"youtube:formats=missing_pot\"";
                await Run_YTDLP(exeID, YouTubeDLFlags, cancellationToken, item);
                return true;
            }
            catch (OperationCanceledException)
            {
                // The message goes to the console, and the exception is rethrown so cancellation
                // reaches the caller instead of becoming a false result.
                Console.WriteLine("Przerwano pobieranie pliku.");
                throw;
            }
            catch (RALVORIA_HttpForbiddenException)
            {
                throw;
            }
            catch (RALVORIA_RequestedFormatIsNotAvailable)
            {
                throw;
            }
            catch (RALVORIA_CookieAuthenticationRequiredException)
            {
                throw;
            }
            catch (RALVORIA_CookieUsingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Błąd podczas pobierania pliku: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stream lists are only replaced when the new fetch returned at least one stream, so an
        /// empty result keeps the old list. Any failure to resolve, including a null info result,
        /// ends in RALVORIA_RefreshedFormatIsNotAvailable.
        /// </summary>
        public static async Task<bool> Refresh_SelectedItem_URL_YTDL(RALVORIA_FileDownloader_Download_Item item, CancellationToken cancellationToken)
        {
            RALVORIA_GlobalLogger.Logger.Information("RALVORIA_Refresh_SelectedItem_URL_YTDL {VideoWebPageURL}", item.YouTubeVideoInfo.VideoWebPageURL);
            var (videoInfoData, _, output) = await Get_VideoInfo_YTDL(item.YouTubeVideoInfo.VideoWebPageURL, cancellationToken, false);

            if (videoInfoData != null)
            {
                if (videoInfoData.Streams != null && videoInfoData.Streams.Count > 0)
                {
                    item.YouTubeVideoInfo.Streams = videoInfoData.Streams;
                }

                // Seeds each flag as already satisfied when the download type does not need that
                // stream. Example: DownloadType Audio sets isVideoFound true, so only the audio
                // stream must be matched.
                bool isVideoFound = (item.DownloadType == EDownloadType.Audio);
                bool isAudioFound = (item.DownloadType == EDownloadType.Video);


                if ((item.SelectedStream_Video != null || item.SelectedStream_Audio != null) && videoInfoData.Streams != null)
                {

                    foreach (var info in videoInfoData.Streams)
                    {
                        // Uses the stream type's == comparison to recognise the same format in the
                        // fresh list, then adopts the new object, which carries the refreshed
                        // data.
                        if (item.SelectedStream_Video != null && item.SelectedStream_Video == info)
                        {
                            RALVORIA_GlobalLogger.Logger
                                .Information(
                                "RALVORIA_Refresh_SelectedItem_URL_YTDL {VideoWebPageURL} Founded Video, OldStream: {@OldStream}, NewStream: {@NewStream}",
                                item.YouTubeVideoInfo.VideoWebPageURL, item.SelectedStream_Video, info);
                            item.SelectedStream_Video = info;
                            isVideoFound = true;
                        }
                        if (item.SelectedStream_Audio != null && item.SelectedStream_Audio == info)
                        {
                            RALVORIA_GlobalLogger.Logger
                                .ForContext("@OldStream", item.SelectedStream_Audio, true)
                                .ForContext("@NewStream", info, true)
                                .Information(
                                "RALVORIA_Refresh_SelectedItem_URL_YTDL {VideoWebPageURL} Founded Audio, OldStream: {@OldStream}, NewStream: {@NewStream}",
                                item.YouTubeVideoInfo.VideoWebPageURL, item.SelectedStream_Audio, info);
                            item.SelectedStream_Audio = info;
                            isAudioFound = true;
                        }

                        // Returns as soon as every needed stream is matched, without scanning the
                        // rest of the list.
                        if (isVideoFound && isAudioFound)  //jak mój format jest dostępny to wyjdź
                        {
                            return true;
                        }
                    }
                }

                // Szukam po jakości streamów w poszukiwaniu odświeżonego URL
                if (!isVideoFound || !isAudioFound)
                {
                    // Bit 0 marks missing video and bit 1 marks missing audio. Example: video
                    // found but audio missing gives 0b10 = 2, which succeeds only if FindFormats
                    // also returns 2.
                    int missingFormats = isVideoFound ? 0b00000000 : 0b00000001;
                    missingFormats += isAudioFound ? 0b00000000 : 0b00000010;

                    int foundFormats = item.FindFormats(output, !isVideoFound, !isAudioFound);

                    if (missingFormats == foundFormats)
                    {
                        return true;
                    }
                }

                if (isVideoFound && isAudioFound)
                {
                    return true;
                }
            }
            throw new RALVORIA_RefreshedFormatIsNotAvailable("Brak dostępnego formatu na liście dostępnych");
        }

        /// <summary>
        /// Lets yt-dlp apply the selector from Get_YtDlpFormatOption together with the output
        /// options for the download type. It returns the printed text from Run_YTDLP, which
        /// receives a null item here.
        /// </summary>
        public static async Task<string> Get_SelectedFormat_string(string videoURL, DownloadSettings settings, CancellationToken cancellationToken)
        {
            int exeID = GetNextExecutionId();

            string YouTubeFormatFlags = Get_YtDlpFormatOption(settings);

            string OutputFormatOptions = "";
            if (settings.DownloadType == EDownloadType.Audio)
            {
                OutputFormatOptions += " --extract-audio --audio-format " + settings.DownloadFileFormat_Audio.ToString().ToLower();
            }
            else if (settings.DownloadType == EDownloadType.Video)
            {
                OutputFormatOptions += "--merge-output-format " + settings.DownloadFileFormat_Video.ToString().ToLower();
            }

            string arguments = "-f \"" + YouTubeFormatFlags + "\" " + OutputFormatOptions;

            // The template prints one line per selection, such as "137+140 mp4 1234.5", and
            // Extract_Format_ids reads that shape.
            arguments += " --print \"%(format_id)s %(ext)s %(tbr)s\"";

            arguments += " \"" + EscapeArgument(videoURL) + "\"";

            return await Run_YTDLP(exeID, arguments, cancellationToken, null);
        }

        /// <summary>
        /// Combines the yt-dlp query with parsing, so the result is (null, null) when the output is
        /// empty or does not start with an id.
        /// </summary>
        public static async Task<(string video, string audio)> Get_SelectedFormat_ids(string videoURL, DownloadSettings settings, CancellationToken cancellationToken)
        {
            var output = await Get_SelectedFormat_string(videoURL, settings, cancellationToken);
            return Extract_Format_ids(output);
        }

        public static (string video, string audio) Extract_Format_ids(string Formats)
        {
            if (!string.IsNullOrEmpty(Formats))
            {
                // Dopasowanie formatu id_video+id_audio lub samego id
                // The ids end at the first space or line end, since the printed line goes on with
                // the extension and bitrate.
                Match match = Regex.Match(Formats, @"^(?<id1>[\w-]+)(?:\+(?<id2>[\w-]+))?(?:\s|$)");

                // Without RegexOptions.Multiline, ^ anchors to the start of the whole string, so
                // only the first printed line counts. Example: "251 webm 130" yields ("251",
                // null), so a lone audio id lands in the video slot.
                if (match.Success)
                {
                    string video = match.Groups["id1"].Value;
                    string audio = match.Groups["id2"].Success ? match.Groups["id2"].Value : null;

                    return (video, audio);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// A null value becomes empty. Double quotes are removed rather than escaped, so a value
        /// placed inside quotes cannot close them.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            return (value ?? "").Replace("\"", "");
        }
    }
}
