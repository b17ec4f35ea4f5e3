using System.Collections.Generic;

namespace ZenveTro
{
    internal sealed class WebShareListResult
    {
        public string Today { get; set; } = string.Empty;
        public List<WebShareItem> Shares { get; } = new();
    }

    internal sealed class WebShareItem
    {
        public string Token { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
        public string ExpiresDate { get; set; } = string.Empty;
        public bool Expired { get; set; }
        public string Url { get; set; } = string.Empty;
    }

    internal sealed class WebShareCreatedLink
    {
        public string Name { get; set; } = string.Empty;
        public string ExpiresDate { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }
}
