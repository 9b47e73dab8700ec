using System;
using System.Net.Http;

namespace DalviZo.AI
{
    /// <summary>
    /// One HttpClient for every provider call, so connections are reused. Each call passes its own
    /// cancellation token (I06 cancels after 5 minutes), so the client's timeout is set no shorter.
    /// </summary>
    public static class SharedHttpClient
    {
        public static HttpClient Instance { get; } = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }
}
