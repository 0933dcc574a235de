/*
 * Converts one video's dynamic JSON metadata from the downloader into a RALVORIA_VideoInfo. It
 * returns null when the input is null or an unexpected error is thrown. Scalar fields are read
 * first and the duration is parsed and trimmed to whole seconds. Then each entry in formats
 * becomes a stream, classified by which codecs it reports, and finally thumbnails with complete
 * data are copied. The duration must exist before the formats loop, because streams with no
 * reported file size get a size estimated from their bitrate and that duration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using DrariRex.Models;
using Google.Apis.Download;
using Google.Apis.Requests;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace DrariRex.Services
{
    internal static partial class RALVORIA_YTDLP_Service
    {
        /// <summary>
        /// Maps the downloader's metadata for one video into RALVORIA_VideoInfo. It fills in the
        /// basic fields, the streams with their type, codec, quality and size, and the thumbnails.
        /// </summary>
        private static RALVORIA_VideoInfo DeserializeVideoInfo_YTDL(dynamic videoData)
        {
            // A null input returns null without logging, the same value the outer catch returns on
            // failure, so a caller cannot tell the two cases apart by the result.
            if (videoData == null)
            {
                return null;
            }
            RALVORIA_VideoInfo videoInfo;

            try
            {
                string title = videoData.title;
                string videoId = videoData.id;
                string uploader = videoData.uploader;
                // The duration is read as text so it can be parsed with the invariant culture
                // below, which means a value like "95.7" always uses a dot as the decimal
                // separator, whatever the system locale.
                string duration = videoData.duration;
                string description = videoData.description;
                // A missing or null view_count gives 0.
                long viewCount = videoData.Value<long?>("view_count") ?? 0;

                TimeSpan convertedDuration = TimeSpan.Zero;
                try
                {
                    // An empty or missing duration yields zero, while text that is not a number
                    // throws and is caught below, leaving the duration at zero and the rest of the
                    // parsing unaffected.
                    convertedDuration = TimeSpan.FromSeconds(string.IsNullOrEmpty(duration) ? 0 : double.Parse(duration, CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    RALVORIA_GlobalLogger.Logger.Error("DeserializeVideoInfo_YTDL Błąd parsowania danych wideo duration:{duration}, error: {error}", duration, ex.ToString());
                }
                // Keeps only days, hours, minutes and whole seconds, so fractions of a second are
                // dropped. For example, a duration of "95.7" becomes 00:01:35.
                convertedDuration = new(convertedDuration.Days, convertedDuration.Hours, convertedDuration.Minutes, convertedDuration.Seconds);

                // The page link falls back to url when webpage_url is absent, and Streams starts
                // empty so the loop below can only append to it.
                videoInfo = new RALVORIA_VideoInfo
                {
                    Title = title,
                    VideoId = videoId,
                    Uploader = uploader,
                    VideoWebPageURL = videoData.webpage_url ?? videoData.url,
                    Duration = convertedDuration,
                    Streams = [],
                    Description = description,
                    ViewCount = viewCount,
                };

                // A missing formats entry becomes an empty list, so the loop runs zero times and
                // the video is returned with no streams.
                dynamic videoFormats = videoData.formats ?? new List<dynamic>();
                // If reading the formats fails partway, the error is logged, the streams added so far
                // are kept and processing moves on to the thumbnails.
                try
                {
                    if (videoFormats != null && videoFormats is System.Collections.IEnumerable)
                    {
                        foreach (var stream in videoFormats)
                        {

                            if (stream != null)
                            {
                                RALVORIA_VideoStream newStream = new()
                                {
                                    Url = stream.url,
                                    Container = new()
                                    {
                                        Name = stream.ext
                                    }
                                };

                                // Size is set here only when filesize is present, and otherwise it
                                // is filled by the estimate further down.
                                if (stream.filesize != null)
                                {
                                    newStream.Size = new()
                                    {
                                        Bytes = stream.filesize ?? 0
                                    };
                                }

                                newStream.format_id = stream.format_id;

                                if (stream.vbr != null)
                                {
                                    // Each bitrate is multiplied by 1024 before it is stored, so,
                                    // for example, a tbr of 128 is kept as 131072 BitsPerSecond.
                                    newStream.vbr = new RALVORIA_VideoStream.RALVORIA_VideoStream_Bitrate
                                    {
                                        BitsPerSecond = (long)stream.vbr * 1024
                                    };
                                }
                                if (stream.abr != null)
                                {
                                    newStream.abr = new RALVORIA_VideoStream.RALVORIA_VideoStream_Bitrate
                                    {
                                        BitsPerSecond = (long)stream.abr * 1024
                                    };
                                }
                                if (stream.tbr != null)
                                {
                                    newStream.tbr = new RALVORIA_VideoStream.RALVORIA_VideoStream_Bitrate
                                    {
                                        BitsPerSecond = (long)stream.tbr * 1024
                                    };
                                }

                                int height = 0;
                                int width = 0;
                                int fps = 0;

                                // The type depends on which codecs are present and not "none":
                                // both gives AudioVideo, only video gives VideoOnly and only audio
                                // gives AudioOnly.
                                if (stream.vcodec != null && stream.vcodec != "none" && stream.acodec != null && stream.acodec != "none")
                                {
                                    newStream.StreamType = RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioVideo;
                                    newStream.VideoCodec = stream.vcodec;
                                    newStream.AudioCodec = stream.acodec;

                                    if (stream.format_note != null)
                                    {
                                        newStream.VideoQuality.Label = stream.format_note;
                                    }
                                    // Values are parsed from their text form, so a fractional fps
                                    // such as 29.97 fails TryParse and Framerate stays unset.
                                    if (stream.height != null && int.TryParse(stream.height.ToString(), out height))
                                    {
                                        newStream.VideoQuality.MaxHeight = height;
                                    }
                                    if (stream.fps != null && int.TryParse(stream.fps.ToString(), out fps))
                                    {
                                        newStream.VideoQuality.Framerate = fps;
                                    }
                                    // The resolution reuses height from the check above, so if
                                    // height was missing or not a whole number, Height is 0 here
                                    // while Width is still set.
                                    if (stream.width != null && int.TryParse(stream.width.ToString(), out width))
                                    {
                                        newStream.VideoResolution = new()
                                        {
                                            Width = width,
                                            Height = height,
                                        };
                                    }
                                }
                                else if (stream.vcodec != null && stream.vcodec != "none" && (stream.acodec == null || stream.acodec == "none"))
                                {
                                    newStream.StreamType = RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.VideoOnly;
                                    newStream.VideoCodec = stream.vcodec;

                                    if (stream.format_note != null)
                                    {
                                        newStream.VideoQuality.Label = stream.format_note;
                                    }
                                    if (stream.height != null && int.TryParse(stream.height.ToString(), out height))
                                    {
                                        newStream.VideoQuality.MaxHeight = height;
                                    }
                                    if (stream.fps != null && int.TryParse(stream.fps.ToString(), out fps))
                                    {
                                        newStream.VideoQuality.Framerate = fps;
                                    }
                                    if (stream.width != null && int.TryParse(stream.width.ToString(), out width))
                                    {
                                        newStream.VideoResolution = new()
                                        {
                                            Width = width,
                                            Height = height,
                                        };
                                    }
                                }
                                else if ((stream.vcodec == null || stream.vcodec == "none") && stream.acodec != null && stream.acodec != "none")
                                {
                                    // Audio-only streams get no video codec, quality or
                                    // resolution.
                                    newStream.StreamType = RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioOnly;
                                    newStream.AudioCodec = stream.acodec;
                                }
                                else
                                {
                                    // An entry where neither codec is usable is skipped and never
                                    // added to Streams.
                                    continue;
                                }

                                // When no file size was given, or it was 0, the size is estimated
                                // from tbr, or from vbr plus abr when tbr is absent or not
                                // positive. For example, a tbr of 128, stored as 131072, over 95
                                // seconds gives 131072 × 95 / 8 = 1,556,480 bytes. A zero duration
                                // always makes the estimate 0.
                                if (newStream.Size.Bytes == 0)
                                {
                                    // Despite its name, kbps holds the BitsPerSecond value that
                                    // was already multiplied by 1024 above.
                                    long kbps = newStream.tbr?.BitsPerSecond ?? 0;
                                    if (kbps <= 0)
                                    {
                                        kbps = (newStream.vbr?.BitsPerSecond ?? 0) + (newStream.abr?.BitsPerSecond ?? 0);
                                    }
                                    newStream.Size.Bytes = (long)((kbps * videoInfo.Duration.TotalSeconds) / 8.0);
                                } 

                                videoInfo.Streams.Add(newStream);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RALVORIA_GlobalLogger.Logger.Error("DeserializeVideoInfo_YTDL Błąd parsowania formatów: {error}", ex.ToString());
                }

                dynamic thumbnails = videoData.thumbnails;
                // Thumbnails is set to an empty list before the check, so a video with no
                // thumbnail data gets an empty list rather than null.
                videoInfo.Thumbnails = [];

                if (thumbnails != null && thumbnails is System.Collections.IEnumerable)
                {
                    foreach (var thumbnail in thumbnails)
                    {
                        // Entries missing any of width, height or url are dropped.
                        if (thumbnail != null && thumbnail.width != null && thumbnail.height != null && thumbnail.url != null)
                        {
                            RALVORIA_VideoThumbnail newThumbnail = new()
                            {
                                Width = thumbnail.width,
                                Height = thumbnail.height,
                                Url = thumbnail.url,
                            };

                            videoInfo.Thumbnails.Add(newThumbnail);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception from the scalar fields or the thumbnails ends up here, unlike one
                // inside the formats loop, so the partly built videoInfo is thrown away.
                Console.WriteLine("Błąd parsowania danych wideo: " + ex.Message);
                RALVORIA_GlobalLogger.Logger.Error("DeserializeVideoInfo_YTDL Błąd parsowania danych wideo: {error}", ex.ToString());
                return null; // Return null if deserialization fails
            }

            return videoInfo;
        }
    }
}
