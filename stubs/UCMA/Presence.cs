// Stand-in for the UCMA (Lync) presence types that ZALDETIXService's LyncUserEndpoint uses.
// Presence is kept in memory, per SIP address, in one store for the whole process: publishing stores
// an endpoint's categories for its owner (a category replaces the owner's earlier one of the same name),
// deleting removes them, and a query answers Online for an address with something published, else Offline.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Rtc.Collaboration.Presence
{
    public enum PresenceAvailability { Online, Offline }

    public enum PhoneCallType { Mobile }

    public class LocalizedString
    {
        public LocalizedString(string value) : this(0, value) { }

        public LocalizedString(int lcid, string value)
        {
            Lcid = lcid;
            Value = value;
        }

        internal int Lcid { get; }
        internal string Value { get; }
    }

    public class PresenceActivity
    {
        public PresenceActivity(LocalizedString[] customTokens)
        {
            CustomTokens = (LocalizedString[])customTokens.Clone();
        }

        public string ActivityToken { get; set; }

        public void SetAvailabilityRange(int minimum, int maximum)
        {
            MinimumAvailability = minimum;
            MaximumAvailability = maximum;
            HasAvailabilityRange = true;
        }

        internal LocalizedString[] CustomTokens { get; }
        internal bool HasAvailabilityRange { get; private set; }
        internal int MinimumAvailability { get; private set; }
        internal int MaximumAvailability { get; private set; }
    }

    /// <summary>A piece of presence an endpoint publishes; its name decides which earlier publication it replaces.</summary>
    public abstract class PresenceCategory
    {
        internal PresenceCategory(string name) { Name = name; }
        internal string Name { get; }
    }

    public class PresenceState : PresenceCategory
    {
        internal const string CategoryName = "state";

        public PresenceState(int availability, PresenceActivity activity, PhoneCallType phoneCallType, string phoneLine) : base(CategoryName)
        {
            Availability = availability;
            Activity = activity;
            PhoneCallType = phoneCallType;
            PhoneLine = phoneLine;
        }

        public bool IsManual { get; set; }

        internal int Availability { get; }
        internal PresenceActivity Activity { get; }
        internal PhoneCallType PhoneCallType { get; }
        internal string PhoneLine { get; }
    }

    public class AggregatedPresenceState
    {
        internal AggregatedPresenceState(PresenceAvailability availability) { Availability = availability; }
        public PresenceAvailability Availability { get; }
    }

    public class RemotePresentityNotification
    {
        internal RemotePresentityNotification(AggregatedPresenceState state) { AggregatedPresenceState = state; }
        /// <summary>Null when the query did not ask for the "state" category.</summary>
        public AggregatedPresenceState AggregatedPresenceState { get; }
    }

    public class LocalPresentityNotificationEventArgs : EventArgs
    {
        internal LocalPresentityNotificationEventArgs() { }
    }

    public class PublishSubscribeException : Exception
    {
        internal PublishSubscribeException(string message, string faultCode) : base(message) { FaultCode = faultCode; }
        public string FaultCode { get; }
    }

    /// <summary>The presence of the endpoint's owner: publish, delete, and notifications while subscribed.</summary>
    public class LocalOwnerPresence
    {
        private readonly UserEndpoint _endpoint;
        private readonly object _gate = new object();
        private bool _subscribed;

        internal LocalOwnerPresence(UserEndpoint endpoint) { _endpoint = endpoint; }

        public event EventHandler<LocalPresentityNotificationEventArgs> PresenceNotificationReceived;

        public IAsyncResult BeginSubscribe(AsyncCallback userCallback, object state) => Operation.Start(this, "Subscribe", Subscribe, userCallback, state);
        public void EndSubscribe(IAsyncResult result) => Operation.End(this, "Subscribe", result);

        public IAsyncResult BeginPublishPresence(IEnumerable<PresenceCategory> categories, AsyncCallback userCallback, object state)
        {
            var list = Checked(categories);
            return Operation.Start(this, "PublishPresence", () =>
            {
                _endpoint.RequireEstablished("PublishPresence");
                foreach (var displaced in PresenceStore.Publish(_endpoint, list))
                    displaced.OnRepublishingRequired();
            }, userCallback, state);
        }
        public void EndPublishPresence(IAsyncResult result) => Operation.End(this, "PublishPresence", result);

        public IAsyncResult BeginDeletePresence(IEnumerable<PresenceCategory> categories, AsyncCallback userCallback, object state)
        {
            var list = Checked(categories);
            return Operation.Start(this, "DeletePresence", () =>
            {
                _endpoint.RequireEstablished("DeletePresence");
                PresenceStore.Delete(_endpoint, list);
            }, userCallback, state);
        }
        public void EndDeletePresence(IAsyncResult result) => Operation.End(this, "DeletePresence", result);

        private static PresenceCategory[] Checked(IEnumerable<PresenceCategory> categories)
        {
            return categories.ToArray();
        }

        private void Subscribe()
        {
            _endpoint.RequireEstablished("Subscribe");
            lock (_gate)
            {
                if (!_subscribed) PresenceStore.Changed += OnStoreChanged;
                _subscribed = true;
            }
            PresenceNotificationReceived?.Invoke(this, new LocalPresentityNotificationEventArgs());
        }

        internal void Unsubscribe()
        {
            lock (_gate)
            {
                if (_subscribed) PresenceStore.Changed -= OnStoreChanged;
                _subscribed = false;
            }
        }

        private void OnStoreChanged(string key)
        {
            if (key == PresenceStore.Key(_endpoint.OwnerUri))
                PresenceNotificationReceived?.Invoke(this, new LocalPresentityNotificationEventArgs());
        }
    }

    public class PresenceServices
    {
        private readonly UserEndpoint _endpoint;

        internal PresenceServices(UserEndpoint endpoint) { _endpoint = endpoint; }

        /// <summary>Answers one notification per target, in the targets' order; <paramref name="queryResultsCallback"/>, when given, also gets each.</summary>
        public IAsyncResult BeginPresenceQuery(IEnumerable<string> targets, string[] categories, Action<RemotePresentityNotification> queryResultsCallback,
            AsyncCallback userCallback, object state)
        {
            var uris = targets.ToArray();
            bool wantsState = categories.Contains(PresenceState.CategoryName, StringComparer.OrdinalIgnoreCase);
            return Operation.Start(this, "PresenceQuery", () =>
            {
                _endpoint.RequireEstablished("PresenceQuery");
                var answers = new List<RemotePresentityNotification>();
                foreach (var uri in uris)
                {
                    var availability = PresenceStore.HasPublications(uri) ? PresenceAvailability.Online : PresenceAvailability.Offline;
                    var notification = new RemotePresentityNotification(wantsState ? new AggregatedPresenceState(availability) : null);
                    answers.Add(notification);
                    queryResultsCallback?.Invoke(notification);
                }
                return answers;
            }, userCallback, state);
        }

        public IEnumerable<RemotePresentityNotification> EndPresenceQuery(IAsyncResult result)
            => (IEnumerable<RemotePresentityNotification>)Operation.End(this, "PresenceQuery", result);
    }

    /// <summary>The process-wide presence: per SIP address (without "sip:", lower case), what endpoints published.</summary>
    internal static class PresenceStore
    {
        private sealed class Publication
        {
            internal UserEndpoint Publisher;
            internal PresenceCategory Category;
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, List<Publication>> ByOwner = new Dictionary<string, List<Publication>>();

        /// <summary>Raised with the owner's key after its presence changed.</summary>
        internal static event Action<string> Changed;

        internal static string Key(string uri)
        {
            var key = (uri ?? string.Empty).Trim().ToLowerInvariant();
            return key.StartsWith("sip:", StringComparison.Ordinal) ? key.Substring(4) : key;
        }

        internal static bool IsSipAddress(string uri)
        {
            var key = Key(uri);
            int at = key.IndexOf('@');
            return at > 0 && at < key.Length - 1 && key.IndexOf('@', at + 1) < 0 && !key.Any(char.IsWhiteSpace);
        }

        /// <summary>Stores the categories for the publisher's owner; answers the other endpoints whose publications were replaced.</summary>
        internal static List<UserEndpoint> Publish(UserEndpoint publisher, IEnumerable<PresenceCategory> categories)
        {
            var key = Key(publisher.OwnerUri);
            var displaced = new List<UserEndpoint>();
            lock (Gate)
            {
                if (!ByOwner.TryGetValue(key, out var list)) ByOwner[key] = list = new List<Publication>();
                foreach (var category in categories)
                {
                    foreach (var old in list.Where(p => p.Category.Name == category.Name).ToList())
                    {
                        list.Remove(old);
                        if (old.Publisher != publisher && !displaced.Contains(old.Publisher)) displaced.Add(old.Publisher);
                    }
                    list.Add(new Publication { Publisher = publisher, Category = category });
                }
            }
            Changed?.Invoke(key);
            return displaced;
        }

        /// <summary>Removes the categories (the very objects published) for the endpoint's owner, all or none.</summary>
        internal static void Delete(UserEndpoint endpoint, IEnumerable<PresenceCategory> categories)
        {
            var key = Key(endpoint.OwnerUri);
            lock (Gate)
            {
                ByOwner.TryGetValue(key, out var list);
                var found = categories.Select(c => list?.FirstOrDefault(p => ReferenceEquals(p.Category, c))).ToList();
                if (found.Contains(null))
                    throw new PublishSubscribeException("Nothing to delete: the category is not published for " + endpoint.OwnerUri + ".", "NotPublished");
                foreach (var publication in found) list.Remove(publication);
                if (list.Count == 0) ByOwner.Remove(key);
            }
            Changed?.Invoke(key);
        }

        internal static bool HasPublications(string uri)
        {
            lock (Gate) return ByOwner.TryGetValue(Key(uri), out var list) && list.Count > 0;
        }
    }
}
