namespace RalreVik
{
    using System;
    using System.Net;

    /// <summary>
    /// WebClient, каждый запрос которого несет код против кэширования, чтобы ответ не брался из кэша по пути.
    /// </summary>
    public class WebClientEx : WebClient
    {
        private readonly string antiCacheCode;

        public WebClientEx(string antiCacheCode)
        {
            this.antiCacheCode = antiCacheCode;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            return base.GetWebRequest(new Uri(address.AbsoluteUri + (string.IsNullOrEmpty(address.Query) ? "?" : "&") + "nocache=" + antiCacheCode));
        }
    }
}
