using System;
using ZALDETIX.MPGW.AppGateway.RestEndpoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALDETIX.MPGW.AppGateway
{
    /// <summary>
    /// Application Status class
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [System.Diagnostics.DebuggerDisplay("Operation={Operation},Progress={Progress},TargetUri={TargetUri},Status={Status}")]
    public class StatusBean
    {
        /// <summary>
        /// operation
        /// </summary>
        [JsonProperty("op")]
        public string Operation;

        /// <summary>
        /// target uri for task
        /// </summary>
        [JsonProperty("targetUri")]
        public string TargetUri;

        /// <summary>
        /// progress value (0-100)
        /// </summary>
        [JsonProperty("progress")]
        public int? Progress = null;

        /// <summary>
        /// status value
        /// </summary>
        [JsonProperty("status")]
        public int? Status = null;
    }
}
