/*
 * Runs the yt-dlp tool as a child process and turns its output into video metadata or download
 * progress. Get_VideoInfo_YTDL builds the command-line arguments and calls Run_YTDLP, which
 * retries cookie-related failures and hands each attempt to Run_YTDLP_Core. Run_YTDLP_Core starts
 * the process, reads stdout and stderr at the same time, updates a download item's Progress from
 * progress lines, and turns known stderr messages into typed exceptions. Each call gets an
 * execution id from a shared counter, so log lines from overlapping runs can be told apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DrariRex.Models;
using YoutubeExplode;

namespace DrariRex.Services {
    internal static partial class RALVORIA_YTDLP_Service {
        private static int GetNextExecutionId() {
            // Interlocked makes the increment atomic, so concurrent callers each get a distinct id
            // even when they start at the same moment.
            return Interlocked.Increment(ref _lastExecutionId);
        }

        private static string QuoteArgument(string value) {
            // Quotes inside the value become %22 so they cannot close the wrapping quotes early.
            // Trailing backslashes are dropped so none sits directly before the closing quote,
            // where command-line parsing would read it as escaping that quote.
            return "\"" + value.Replace("\"", "%22").TrimEnd('\\') + "\"";
        }

        private static async Task<string?> Run_YTDLP(int executionId, string arguments, CancellationToken cancellationToken, RALVORIA_FileDownloader_Download_Item? item = null) {
            RALVORIA_GlobalLogger.Logger.Information("[ID:{ExecutionId}] Run_YTDLP starting with arguments: {arguments}", executionId, arguments);
            int repeat = 0;

            string? cookies_browser = null;
            string? cookies_param = null;
            Exception? last_ex = null;
            // Allows three attempts. The cookie parameter is read again on each pass, after the
            // Report calls made for the previous failure, and its text is appended to the caller's
            // arguments.
            while (repeat++ < 3) {
                try {
                    (cookies_browser, cookies_param) = Get_YtDlp_ParamCookie();

                    RALVORIA_GlobalLogger.Logger.Debug("[ID:{ExecutionId}] Attempt {Attempt}, using browser: {Browser}",
                        executionId, repeat, cookies_browser ?? "none");
                    var ret = await Run_YTDLP_Core(executionId, arguments + cookies_param, cancellationToken, item);
                    // Reports success for the browser that was used only after the core run
                    // returned without throwing.
                    RALVORIA_SettingsManager.Current.YTDLPCookies.ReportSuccess(cookies_browser);
                    RALVORIA_GlobalLogger.Logger.Information("[ID:{ExecutionId}] Run_YTDLP completed successfully", executionId);
                    return ret;
                } catch (RALVORIA_CookieAuthenticationRequiredException ex1) {
                    RALVORIA_GlobalLogger.Logger.Warning("[ID:{ExecutionId}] Cookie authentication required", executionId);
                    RALVORIA_SettingsManager.Current.YTDLPCookies.ReportNeedCookies();
                    last_ex = ex1;
                    // Waits one second before the next attempt. The delay runs inside the catch
                    // handler, so if cancellation fires during it, the resulting exception leaves
                    // the method instead of being retried.
                    await Task.Delay(1000, cancellationToken);
                } catch (RALVORIA_CookieUsingException ex2) {
                    RALVORIA_GlobalLogger.Logger.Warning("[ID:{ExecutionId}] Error using cookies from browser: {Browser}",
                        executionId, cookies_browser);
                    RALVORIA_SettingsManager.Current.YTDLPCookies.ReportErrorCookies(cookies_browser);
                    // A cookie-use error is recorded against that browser and retried at once,
                    // with no delay.
                    last_ex = ex2;
                } catch (Exception ex) {
                    RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Unexpected error", executionId);
                    // Every other failure, including cancellation, HTTP 403 and an unavailable
                    // format, is rethrown at once without retry.
                    throw;
                }
            }

            // The loop exits only after the check fails with repeat at 3, and the post-increment
            // leaves it at 4, so this logs 4 - 1 = 3 attempts.
            RALVORIA_GlobalLogger.Logger.Error("[ID:{ExecutionId}] Run_YTDLP failed after {Attempts} attempts", executionId, repeat - 1);
            // The loop can only end this way after three caught cookie exceptions, so last_ex is
            // always set here.
            throw last_ex!;
        }

        private static async Task<string?> Run_YTDLP_Core(int executionId, string arguments, CancellationToken cancellationToken, RALVORIA_FileDownloader_Download_Item? item = null) {
            string? item_url = item?.YouTubeVideoInfo.VideoWebPageURL;
            RALVORIA_GlobalLogger.Logger.Debug("[ID:{ExecutionId}] Run_YTDLP_Core starting with arguments: {arguments}", executionId, arguments);

            try {
                using var process = new Process {
                    StartInfo = new ProcessStartInfo {
                        FileName = _youTubeDL_Path,
                        Arguments = arguments,
                        WorkingDirectory = RALVORIA_Update_Service.AppDir,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    },
                };

                var output = new StringBuilder();
                var errorOutput = new StringBuilder();

                using var registration = cancellationToken.Register(() => {
                    try {
                        if (!process.HasExited) {
                            RALVORIA_GlobalLogger.Logger.Warning("[ID:{ExecutionId}] Cancellation requested - killing process", executionId);
                            // Kills the whole process tree, so any child processes the tool
                            // started are stopped as well.
                            process.Kill(entireProcessTree: true);
                            process.WaitForExit();
                        }
                    } catch (InvalidOperationException) {
                        // Proces już zakończony - ignoruj
                    } catch (Exception ex) {
                        RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Error while stopping process: {Exception}", executionId, ex.Message);
                    }
                });

                // If the token is already canceled, Register has already run the callback;
                // HasExited throws on the unstarted process and the InvalidOperationException
                // catch absorbs it. This check then ends the call before anything is launched.
                cancellationToken.ThrowIfCancellationRequested();
                process.Start();
                RALVORIA_GlobalLogger.Logger.Debug("[ID:{ExecutionId}] Process started (PID: {ProcessId})", executionId, process.Id);

                // Obsługa standardowego wyjścia
                Task outputTask = Task.Run(async () => {
                    // stdout and stderr are drained by separate tasks at the same time, so a full
                    // pipe on one stream cannot stall the process while the other is being read.
                    while (!cancellationToken.IsCancellationRequested && !process.StandardOutput.EndOfStream) {
                        var outputLine = await process.StandardOutput.ReadLineAsync(cancellationToken);
                        output.AppendLine(outputLine);

                        // ReadLineAsync returns null only at end of stream, which the loop
                        // condition normally catches first. Only lines that have both a [download]
                        // tag and a percent sign are parsed, and only when an item was passed.
                        if (item != null && outputLine!.Contains("[download]") && outputLine.Contains("%")) {
                            // Captures the number before a percent sign that is followed by
                            // whitespace. In "[download]  42.7% of 10MiB", the group is 42.7.
                            var progressMatch = Regex.Match(outputLine, @"(\d+(\.\d+)?)%\s");
                            if (progressMatch.Success &&
                                double.TryParse(progressMatch.Groups[1].Value,
                                    NumberStyles.Any,
                                    CultureInfo.InvariantCulture,
                                    out double progress)) {
                                if (progress == 100.0)
                                   progress = 99.0;//Blokada aby nigdy nie było setnej, wolę 99.99 niż 100.00
                                item.Progress = progress;
                            }
                        }
                    }
                });

                // Obsługa stderr
                Task errorTask = Task.Run(async () => {
                    while (!cancellationToken.IsCancellationRequested && !process.StandardError.EndOfStream) {
                        string? errorLine = await process.StandardError.ReadLineAsync(cancellationToken);
                        if (errorLine != null) {
                            errorOutput.AppendLine(errorLine);
                            // Every stderr line is logged at error level, including warnings from
                            // the tool.
                            RALVORIA_GlobalLogger.Logger.Error("[ID:{ExecutionId}] Error: {Error}", executionId, errorLine);

                            // Sprawdzanie specyficznych błędów
                            if (errorLine.Contains("HTTP Error 403: Forbidden")) {
                                // Throwing here faults errorTask and stops stderr reading. The
                                // exception comes out of the Task.WhenAll await and lands in the
                                // matching catch below. The checks run in order and the first
                                // match wins.
                                throw new RALVORIA_HttpForbiddenException("Dostęp zabroniony: HTTP 403 Forbidden");
                            }
                            if (errorLine.Contains("Requested format is not available") ||
                                errorLine.Contains("Use --list-formats for a list of available formats")) {
                                throw new RALVORIA_RequestedFormatIsNotAvailable("Żądany format jest niedostępny");
                            }
                            if (errorLine.Contains("--cookies-from-browser")) {
                                // Any stderr line that mentions --cookies-from-browser raises
                                // this, and Run_YTDLP answers it by reporting that cookies are
                                // needed and retrying.
                                throw new RALVORIA_CookieAuthenticationRequiredException("Sign in to confirm you're not a bot. Use --cookies-from-browser or --cookies for the authentication.");
                            }
                            if (errorLine.Contains("Could not copy Chrome cookie database")) {
                                throw new RALVORIA_CookieUsingException("Could not copy Chrome cookie database");
                            }

                            if (errorLine.Contains("ffmpeg is not installed")) {
                                // A missing ffmpeg is only logged; the run goes on and its exit
                                // code decides the result.
                                RALVORIA_GlobalLogger.Logger.Warning("[ID:{ExecutionId}] ffmpeg is not installed", executionId);
                            }
                        }
                    }
                });

                // Czekaj na zakończenie wszystkich zadań
                await Task.WhenAll(
                    outputTask,
                    errorTask,
                    Task.Run(() => {
                        // Waiting for exit on a pool thread lets the await finish only after both
                        // readers and the process itself are done.
                        process.WaitForExit();
                    })
                );


                process.WaitForExit();
                process.WaitForExitAsync(cancellationToken);
                
                RALVORIA_GlobalLogger.Logger.Debug("[ID:{ExecutionId}] Process exited with code {ExitCode}", executionId, process.ExitCode);

                // Uses the exit code only; typed errors from stderr have already been thrown
                // before this point.
                if (process.ExitCode != 0) {
                    RALVORIA_GlobalLogger.Logger.Error("[ID:{ExecutionId}] Process failed with exit code {ExitCode}. Error output: {ErrorOutput}",
                        executionId, process.ExitCode, errorOutput.ToString());
                    // A process killed by cancellation usually exits non-zero, so cancellation is
                    // reported as OperationCanceledException rather than as a generic yt-dlp
                    // error.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new Exception("yt-dlp error: " + errorOutput.ToString());
                }
                else {
                    if (item != null) {
                        var fileInfo = new FileInfo(item.FileDest);
                        // Success requires a non-empty file at FileDest. A missing or empty file
                        // is only logged: Progress stays below 100 and stdout is still returned.
                        if (fileInfo.Exists && fileInfo.Length > 0) {
                            item.Progress = 100;
                            RALVORIA_GlobalLogger.Logger.Information("[ID:{ExecutionId}] Download completed successfully", executionId);
                        } else {
                            RALVORIA_GlobalLogger.Logger.Error("[ID:{ExecutionId}] Download finished but file doesn't exist or is empty", executionId);
                        }
                    }
                }
                // Returns all captured stdout. For the --dump-json calls this is the JSON text
                // that the caller deserializes.
                return output.ToString();
            } catch (OperationCanceledException ex) {
                // item_url is null when no item was passed. Each catch in this chain logs and then
                // rethrows the same exception unchanged.
                RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Error for URL: {Url}, Exception:{Exception}\"", executionId, item_url, ex.Message);
                System.Console.WriteLine("Run_YTDLP Przerwano");
                throw;
            } catch (RALVORIA_HttpForbiddenException ex) {
                RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Error for URL: {Url}, Exception:{Exception}\"", executionId, item_url, ex.Message);
                System.Console.WriteLine("Run_YTDLP Exception: " + ex.Message);
                throw;
            } catch (RALVORIA_RequestedFormatIsNotAvailable ex) {
                RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Error for URL: {Url}, Exception:{Exception}\"", executionId, item_url, ex.Message);
                System.Console.WriteLine("Run_YTDLP Exception: " + ex.Message);
                throw;
            } catch (RALVORIA_CookieAuthenticationRequiredException ex) {
                RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Error for URL: {Url}, Exception:{Exception}\"", executionId, item_url, ex.Message);
                System.Console.WriteLine("Run_YTDLP Exception: " + ex.Message);
                throw;
            } catch (RALVORIA_CookieUsingException ex) {
                RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Error for URL: {Url}, Exception:{Exception}\"", executionId, item_url, ex.Message);
                System.Console.WriteLine("Run_YTDLP Exception: " + ex.Message);
                throw;
            } catch (Exception ex) {
                RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Error for URL: {Url}, Exception:{Exception}\"", executionId, item_url, ex.Message);
                System.Console.WriteLine("Run_YTDLP Exception: " + ex.Message);
                throw;
            }
        }

        public static async Task<(RALVORIA_VideoInfo? videoInfo, List<RALVORIA_VideoInfo>? listVideoInfo, string? JSON)> Get_VideoInfo_YTDL(string videoURL, CancellationToken cancellationToken, bool CheckPlaylist = false) {
            if (string.IsNullOrEmpty(videoURL)) {
                // An empty or null URL returns three nulls without starting the tool.
                return (null, null, null);
            }

            int executionId = GetNextExecutionId();
            RALVORIA_GlobalLogger.Logger.Information("[ID:{ExecutionId}] Get_VideoInfo_YTDL for URL: {VideoURL}", executionId, videoURL);

            try {
                cancellationToken.ThrowIfCancellationRequested();

                string? arguments = null;
                string? json = null;
                RALVORIA_VideoInfo? videoInfo = null;
                List<RALVORIA_VideoInfo>? listVideoInfo = null;

                if (CheckPlaylist)//Automatycznie ignoruje playlistę jeżeli to nie jest właściwy ulr odnośnie pojedynczego video
                {
                    // --flat-playlist lists playlist entries without resolving each one, and
                    // --ignore-errors keeps a single bad entry from failing the whole list. A
                    // search string is a ready argument list and goes to the tool as it was built.
                    arguments = "--flat-playlist --dump-single-json --ignore-errors " + (Helpers.RALVORIA_Utils.IsUrl(videoURL) ? QuoteArgument(videoURL) : videoURL);
                    json = await Run_YTDLP(executionId, arguments, cancellationToken);
                    (videoInfo, listVideoInfo) = DeserializeVideoInfo_YTDL(json);
                }

                // Falls back to a single-video query when the playlist pass was skipped or
                // produced no video. Search text that is not a URL never reaches this call, so it
                // can end with all nulls.
                if (videoInfo == null && Helpers.RALVORIA_Utils.IsUrl(videoURL)) {
                    arguments = "--dump-json --no-playlist " + QuoteArgument(videoURL);
                    json = await Run_YTDLP(executionId, arguments, cancellationToken);
                    (videoInfo, _) = DeserializeVideoInfo_YTDL(json);
                }

                RALVORIA_GlobalLogger.Logger.Information("[ID:{ExecutionId}] Get_VideoInfo_YTDL completed for URL: {VideoURL}", executionId, videoURL);
                // json holds the output of the last call that ran, so after a fallback it is the
                // single-video JSON rather than the playlist JSON.
                return (videoInfo, listVideoInfo, json);
            } catch (OperationCanceledException) {
                RALVORIA_GlobalLogger.Logger.Information("[ID:{ExecutionId}] Operation canceled", executionId);
                throw;
            } catch (RALVORIA_CookieAuthenticationRequiredException) {
                // Cookie exceptions are rethrown so the caller can react to them. Every other
                // failure, such as HTTP 403 or an unavailable format, is logged below and ends as
                // three nulls.
                throw;
            } catch (RALVORIA_CookieUsingException) {
                throw;
            } catch (Exception ex) {
                RALVORIA_GlobalLogger.Logger.Error(ex, "[ID:{ExecutionId}] Get_VideoInfo_YTDL Exception {videoURL}, {Exception}", executionId, videoURL, ex.Message);
                System.Console.WriteLine("Wystąpił wyjątek: " + ex.Message);
            }

            return (null, null, null);
        }
    }
}
