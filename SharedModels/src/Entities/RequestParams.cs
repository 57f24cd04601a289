/*
 * Holds the identifiers that a reply and its log entries refer back to, with a fluent builder that
 * fills them one at a time. Each setter writes onto a single instance and returns the builder for
 * chaining, and Build hands back that same instance, so using a builder again after Build changes
 * an object already returned.
 */
namespace SharedModels.Entities
{
    /// <summary>
    /// What a reply needs to know about its request.
    /// </summary>
    public class RequestParams
    {
        /// <summary>
        /// Written into each reply's requestID and passed as the request ID of the log entries.
        /// </summary>
        public string RequestId { get; set; }
        /// <summary>
        /// The reply queue given to the data sender; when it is null, SendRequest falls back to the
        /// configured send queue.
        /// </summary>
        public string QueueName { get; set; }
        public string TypeID { get; set; }
        /// <summary>
        /// Copied onto each reply's correlation ID.
        /// </summary>
        public string CorrelationID { get; set; }
        public string ApplicationID { get; set; }
        public string IdentityValue { get; set; }
        public string ObjType { get; set; }
        public string ManagedSystemId { get; set; }
        public string ParentAuditLogId { get; set; }
        public string ProvisionRequestId { get; set; }
        public string RequestCreatedForSyncId { get; set; }

        public class RequestParamsBuilder
        {
            /// <summary>
            /// Made once with the builder, so every Build call from one builder returns this same
            /// object.
            /// </summary>
            private readonly RequestParams _params = new RequestParams();

            /// <summary>
            /// The setters accept null and may run in any order; the last call for a field wins.
            /// </summary>
            public RequestParamsBuilder SetRequestId(string value) { _params.RequestId = value; return this; }
            public RequestParamsBuilder SetQueueName(string value) { _params.QueueName = value; return this; }
            public RequestParamsBuilder SetTypeID(string value) { _params.TypeID = value; return this; }
            public RequestParamsBuilder SetCorrelationID(string value) { _params.CorrelationID = value; return this; }
            public RequestParamsBuilder SetApplicationID(string value) { _params.ApplicationID = value; return this; }
            public RequestParamsBuilder SetIdentityValue(string value) { _params.IdentityValue = value; return this; }
            public RequestParamsBuilder SetObjType(string value) { _params.ObjType = value; return this; }
            public RequestParamsBuilder SetManagedSystemId(string value) { _params.ManagedSystemId = value; return this; }
            public RequestParamsBuilder SetParentAuditLogId(string value) { _params.ParentAuditLogId = value; return this; }
            public RequestParamsBuilder SetProvisionRequestId(string value) { _params.ProvisionRequestId = value; return this; }
            public RequestParamsBuilder SetRequestCreatedForSyncId(string value) { _params.RequestCreatedForSyncId = value; return this; }

            /// <summary>
            /// Returns no copy, and a field that was never set stays null.
            /// </summary>
            public RequestParams Build()
            {
                return _params;
            }
        }
    }
}
