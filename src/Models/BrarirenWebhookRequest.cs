/*
 * Maps a webhook notice: an event with its action, times, sender and the ids of affected assets,
 * plus meta that names the account and webhook and marks sample events.
 */
using System;
using System.Collections.Generic;

namespace Brariren.Optimizely.Plugin.Models
{
    public sealed class BrarirenWebhookRequest
    {
        /// <summary>
        /// The @ prefix lets the keyword event serve as the property name, which matches a JSON key
        /// "event".
        /// </summary>
        public BrarirenEvent @event { get; set; }
        public BrarirenMeta meta { get; set; }
    }

    public sealed class BrarirenEvent
    {
        public string action { get; set; }
        public DateTimeOffset? occurredAt { get; set; }
        public DateTimeOffset? processedAt { get; set; }
        public BrarirenSender sender { get; set; }
        public List<BrarirenAssetPayloadItem> payload { get; set; }
    }

    public sealed class BrarirenSender { public string id { get; set; } }

    public sealed class BrarirenAssetPayloadItem
    {
        public string assetId { get; set; }
    }

    public sealed class BrarirenMeta
    {
        public string accountId { get; set; }
        public string webhookId { get; set; }
        public bool isSampleEvent { get; set; }
    }
}
