using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Common.Caching.Synchronization
{
    /// <summary>
    /// A change made on the device that waits in an Outbox until it has reached the server.
    /// It is stored as JSON (its public properties), so a subclass must round-trip through
    /// Newtonsoft.Json.
    /// </summary>
    public abstract class OutboxAction
    {
        /// <summary>The action's row in the outbox store; 0 until added.</summary>
        [JsonIgnore]
        public int OutboxID { get; set; }

        public DateTime Created { get; set; } = DateTime.Now;

        /// <summary>The message of the last failed send, or null.</summary>
        public string LastError { get; set; }

        /// <summary>The id of the object the action changes.</summary>
        [JsonIgnore]
        public abstract int MasterID { get; }

        /// <summary>What the action does, as shown in the outbox list.</summary>
        [JsonIgnore]
        public abstract string Description { get; }

        /// <summary>
        /// Sends the action to the server. Throws on failure; a connection failure
        /// (HttpRequestException) keeps it for when the device is online again.
        /// </summary>
        public abstract Task SendAsync();
    }
}
