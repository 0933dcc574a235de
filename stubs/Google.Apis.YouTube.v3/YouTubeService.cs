// Stand-in for Google.Apis.YouTube.v3, which NuGet doesn't serve here: only the members
// RALVORIA_YouTube_Service calls. It asks the YouTube Data API v3 over HTTP with the
// initializer's ApiKey and reads its JSON.
using System.Net.Http;
using Google.Apis.Services;
using Google.Apis.YouTube.v3.Data;
using Newtonsoft.Json;

namespace Google.Apis.YouTube.v3
{
    public class YouTubeService
    {
        public YouTubeService(BaseClientService.Initializer initializer)
        {
            Search = new SearchResource(initializer.ApiKey);
            Videos = new VideosResource(initializer.ApiKey);
        }

        public SearchResource Search { get; }
        public VideosResource Videos { get; }
    }

    /// <summary>
    /// A list call on one resource of the API: its part and the key go with every request.
    /// </summary>
    public abstract class ListRequestBase
    {
        private const string BaseUri = "https://www.googleapis.com/youtube/v3/";
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly string _apiKey;
        private readonly string _part;

        protected ListRequestBase(string apiKey, string part)
        {
            _apiKey = apiKey;
            _part = part;
        }

        /// <summary>
        /// A failed request throws HttpRequestException from GetStringAsync in this stub, while the
        /// real library throws GoogleApiException.
        /// </summary>
        protected async Task<T> GetAsync<T>(string resource, params (string name, object? value)[] parameters)
        {
            string query = string.Join("&", parameters.Where(p => p.value != null)
                .Append((name: "part", value: (object?)_part))
                .Append((name: "key", value: (object?)_apiKey))
                .Select(p => p.name + "=" + Uri.EscapeDataString(p.value!.ToString()!)));
            string json = await HttpClient.GetStringAsync(BaseUri + resource + "?" + query);
            return JsonConvert.DeserializeObject<T>(json)!;
        }
    }

    public class SearchResource
    {
        private readonly string _apiKey;

        internal SearchResource(string apiKey) => _apiKey = apiKey;

        public ListRequest List(string part) => new ListRequest(_apiKey, part);

        public class ListRequest : ListRequestBase
        {
            internal ListRequest(string apiKey, string part) : base(apiKey, part) { }

            public string? Q { get; set; }
            public long? MaxResults { get; set; }

            public Task<SearchListResponse> ExecuteAsync() =>
                GetAsync<SearchListResponse>("search", ("q", Q), ("maxResults", MaxResults));
        }
    }

    public class VideosResource
    {
        private readonly string _apiKey;

        internal VideosResource(string apiKey) => _apiKey = apiKey;

        public ListRequest List(string part) => new ListRequest(_apiKey, part);

        public class ListRequest : ListRequestBase
        {
            internal ListRequest(string apiKey, string part) : base(apiKey, part) { }

            public string? Id { get; set; }

            public Task<VideoListResponse> ExecuteAsync() =>
                GetAsync<VideoListResponse>("videos", ("id", Id));
        }
    }
}

namespace Google.Apis.YouTube.v3.Data
{
    public class SearchListResponse
    {
        /// <summary>
        /// An absent items field leaves an empty list in this stub; the real generated data class
        /// leaves it null.
        /// </summary>
        public IList<SearchResult> Items { get; set; } = new List<SearchResult>();
    }

    public class SearchResult
    {
        public ResourceId Id { get; set; } = new ResourceId();
    }

    public class ResourceId
    {
        public string? VideoId { get; set; }
    }

    public class VideoListResponse
    {
        public IList<Video> Items { get; set; } = new List<Video>();
    }

    public class Video
    {
        public string? Id { get; set; }
        public VideoSnippet Snippet { get; set; } = new VideoSnippet();
        public VideoContentDetails ContentDetails { get; set; } = new VideoContentDetails();
    }

    public class VideoSnippet
    {
        public string? Title { get; set; }
    }

    public class VideoContentDetails
    {
        public string? Duration { get; set; }
    }
}
