/*
 * Wraps an Application Insights TelemetryClient behind a lazy singleton that gates sending on
 * IsEnabled. Callers build events or exceptions with the extension factories, fill in properties
 * and metrics on the returned object, then call Track, which hands the filled dictionaries back to
 * the singleton. ZalbevanTelemetryProcessor sits in the Application Insights processing chain. For
 * each item it clears identifying context unless personal-data consent is set, optionally writes
 * the item to a JSON file, then passes it on. Failures throughout are written to Tracer and
 * swallowed rather than thrown to callers.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using BelraNix;
    using Microsoft.ApplicationInsights;
    using Microsoft.ApplicationInsights.Channel;
    using Microsoft.ApplicationInsights.DataContracts;
    using Microsoft.ApplicationInsights.Extensibility;

    /// <summary>
    /// The factories never throw. On failure they return an object built with no telemetry, which
    /// is disabled, so chained AddProperty and Track calls become no-ops.
    /// </summary>
    public static class ZalbevanTelemetryExtensions
    {
        public static ZalbevanTelemetryEvent CreateEvent(this ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType)
        {
            try
            {
                return new ZalbevanTelemetryEvent(zalbevanTelemetry, telemetryEventType);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed creating Zalbevan telemetry event");
                return new ZalbevanTelemetryEvent();
            }
        }

        public static ZalbevanTelemetryException CreateException(this ZalbevanTelemetry zalbevanTelemetry, Exception exception)
        {
            try
            {
                return new ZalbevanTelemetryException(zalbevanTelemetry, exception);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed creating Zalbevan telemetry event");
                return new ZalbevanTelemetryException();
            }
        }
    }

    /// <summary>
    /// The enabled state is captured once, at construction. The dictionaries are only allocated
    /// when enabled, so null dictionaries mark a disabled object, and later calls to
    /// EnableTelemetry do not change objects that already exist.
    /// </summary>
    public abstract class ZalbevanTelemetryObject
    {
        private readonly Boolean _isEnabled;
        private readonly Dictionary<String, String> _properties;
        private readonly Dictionary<String, Double> _metrics;

        protected ZalbevanTelemetryObject(ZalbevanTelemetry zalbevanTelemetry)
        {
            // A null telemetry argument, as passed by the parameterless subclass constructors,
            // gives false.
            this._isEnabled = zalbevanTelemetry?.IsEnabled == true;
            if (this._isEnabled)
            {
                this._properties = new Dictionary<String, String>();
                this._metrics = new Dictionary<String, Double>();
            }
        }

        /// <summary>
        /// A repeated name overwrites the earlier value. The method returns the object itself so
        /// calls can be chained.
        /// </summary>
        public ZalbevanTelemetryObject AddProperty(String name, String value)
        {
            if (this._properties != null)
            {
                this._properties[name] = value;
            }
            return this;
        }

        public ZalbevanTelemetryObject AddMetric(String name, Double value)
        {
            if (this._metrics != null)
            {
                this._metrics[name] = value;
            }
            return this;
        }

        public ZalbevanTelemetryObject Track()
        {
            if (this._isEnabled)
            {
                // Empty collections are passed on as null rather than as empty dictionaries.
                var properties = this._properties.Count != 0 ? this._properties : null;
                var metrics = this._metrics.Count != 0 ? this._metrics : null;

                this.TrackObject(properties, metrics);
            }

            return this;
        }

        public void Flush()
        {
            if (this._isEnabled)
            {
                // This flushes the singleton, not the telemetry object given to the constructor.
                ZalbevanTelemetry.Instance.Flush();
            }
        }

        protected abstract void TrackObject(IDictionary<String, String> properties, IDictionary<String, Double> metrics);
    }

    public class ZalbevanTelemetryException : ZalbevanTelemetryObject
    {
        public Exception Exception { get; }

        public ZalbevanTelemetryException()
            : base(null)
        {
        }

        public ZalbevanTelemetryException(ZalbevanTelemetry zalbevanTelemetry, Exception exception)
            : base(zalbevanTelemetry)
            => this.Exception = exception;

        /// <summary>
        /// Sends through the singleton's TrackException, which does not check IsEnabled itself. The
        /// captured flag in Track is the only gate on this path.
        /// </summary>
        protected override void TrackObject(IDictionary<String, String> properties, IDictionary<String, Double> metrics) => ZalbevanTelemetry.Instance.TrackException(this.Exception, properties, metrics);
    }

    public class ZalbevanTelemetryEvent : ZalbevanTelemetryObject
    {
        public ZalbevanTelemetryEventType EventType { get; }

        public ZalbevanTelemetryEvent()
            : base(null)
        {
        }

        public ZalbevanTelemetryEvent(ZalbevanTelemetry zalbevanTelemetry, ZalbevanTelemetryEventType telemetryEventType) : base(zalbevanTelemetry) => this.EventType = telemetryEventType;

        /// <summary>
        /// Goes through the enum overload, so the event types filtered out there are dropped here
        /// too.
        /// </summary>
        protected override void TrackObject(IDictionary<String, String> properties, IDictionary<String, Double> metrics) => ZalbevanTelemetry.Instance.TrackEvent(this.EventType, properties, metrics);
    }

    /// <summary>
    /// A chain element: each item is cleaned, logged and then forwarded to _next. Because clearing
    /// happens before logging, the JSON files also lack the cleared fields.
    /// </summary>
    public class ZalbevanTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly ZalbevanTelemetry _zalbevanTelemetry;

        public ZalbevanTelemetryProcessor(ITelemetryProcessor next, ZalbevanTelemetry zalbevanTelemetry)
        {
            this._next = next;
            this._zalbevanTelemetry = zalbevanTelemetry;
        }

        public void Process(ITelemetry telemetryItem)
        {
            // Consent is read for every item, so a change made through SetPersonalDataConsent
            // applies to the next item processed.
            if (!this._zalbevanTelemetry.PersonalDataConsent)
            {
                // Strip location and PC info
                telemetryItem.Context.Cloud.RoleInstance = null;
                telemetryItem.Context.Cloud.RoleName = null;
                telemetryItem.Context.Location.Ip = null;
                telemetryItem.Context.User.AccountId = null;
                telemetryItem.Context.User.AuthenticatedUserId = null;
                telemetryItem.Context.User.Id = null;
                telemetryItem.Context.User.UserAgent = null;
            }

            this._zalbevanTelemetry.LogTelemetryItem(telemetryItem);

            this._next.Process(telemetryItem);
        }
    }

    public partial class ZalbevanTelemetry
    {
        private static readonly Lazy<ZalbevanTelemetry> _lazy = new Lazy<ZalbevanTelemetry>(() => new ZalbevanTelemetry());

        private TelemetryClient _telemetryClient;
        private String _logDirectoryPath;
        public static ZalbevanTelemetry Instance => _lazy.Value;

        public Boolean IsEnabled { get; private set; }
        public Boolean PersonalDataConsent { get; private set; }

        /// <summary>
        /// A case-insensitive set of usage event IDs already reported in this process. The Byte
        /// value is never read.
        /// </summary>
        private readonly ConcurrentDictionary<String, Byte> _dailyUsageEvents = new ConcurrentDictionary<String, Byte>(StringExtensions.StringComparerNoCase);
        /// <summary>
        /// If InitializeTelemetry throws, the error is only logged. _telemetryClient may then stay
        /// null, which the ?. calls in the send paths tolerate.
        /// </summary>
        private ZalbevanTelemetry()
        {
            try
            {
                this.InitializeTelemetry();
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "Failed initializing application insights");
            }
        }

        /// <summary>
        /// Changes the in-memory flag and also persists it through ZalbevanSettings, so the choice
        /// is stored as a setting.
        /// </summary>
        public void EnableTelemetry(Boolean enable)
        {
            Tracer.Trace($"{nameof(ZalbevanTelemetry)} {nameof(this.EnableTelemetry)}({enable})");
            this.IsEnabled = enable;
            ZalbevanSettings.Instance.Set(ZalbevanSettingsProperties.TelemetryEnabled, this.IsEnabled);
        }

        public void SetPersonalDataConsent(Boolean set)
        {
            Tracer.Trace($"{nameof(ZalbevanTelemetry)} {nameof(this.SetPersonalDataConsent)}({set})");
            this.PersonalDataConsent = set;
            ZalbevanSettings.Instance.Set(ZalbevanSettingsProperties.TelemetryPersonalDataConsent, this.PersonalDataConsent);
        }

        /// <summary>
        /// Does nothing while disabled, and any exception from the client's Flush is logged and
        /// swallowed.
        /// </summary>
        public void Flush()
        {
            try
            {
                if (this.IsEnabled)
                {
                    this.FlushInternal();
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "Failed flushing telemetry");
            }
        }

        private void FlushInternal()
        {
            Tracer.Verbose($"{nameof(ZalbevanTelemetry)} {nameof(this.Flush)}()");
            this._telemetryClient?.Flush();
        }

        /// <summary>
        /// Turns every readable, non-indexed public instance or static property of the object into
        /// a string property of one event. Null values are stored as null entries. A null object
        /// throws inside the try, so the error is only logged.
        /// </summary>
        public void TrackObjectEvent(ZalbevanTelemetryEventType telemetryEventType, Object propertiesObject, String prefix = null)
        {
            try
            {
                if (!this.IsEnabled)
                {
                    return;
                }

                var properties = new Dictionary<String, String>();

                var propertyInfos = propertiesObject.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);

                // Iterate properties of the object
                for (var i = 0; i < propertyInfos.Length;)
                {
                    var propertyInfo = propertyInfos[i];

                    // Must be readable
                    if (!propertyInfo.CanRead || (propertyInfo.GetIndexParameters().Length > 0))
                    {
                        ++i;
                        continue;
                    }

                    // The prefix is added unless the name already starts with it, ignoring case.
                    // With prefix "Dev", "Name" becomes "DevName" while "DeviceId" stays
                    // "DeviceId".
                    var propertyName = (String.IsNullOrEmpty(prefix) || propertyInfo.Name.StartsWithNoCase(prefix)) ? propertyInfo.Name : (prefix + propertyInfo.Name);

                    properties[propertyName] = propertyInfo.GetValue(propertiesObject, null)?.ToString();

                    i++;
                }

                // Sent through the enum overload, so ignored event types are dropped, and no
                // metrics are attached.
                this.TrackEvent(telemetryEventType, properties);
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "Failed tracking telemetry");
            }
        }

        public void TrackEvent(ZalbevanTelemetryEventType telemetryEventType, IDictionary<String, String> properties = null, IDictionary<String, Double> metrics = null)
        {
            try
            {
                if (!this.IsEnabled)
                {
                    return;
                }

                // Lifecycle and device discovery or disconnection events are dropped. Every other
                // value is sent under its enum name, so DeviceConnected is sent as
                // "DeviceConnected", and renaming an enum member changes the name that is sent.
                switch (telemetryEventType)
                {
                    case ZalbevanTelemetryEventType.ZalbevanStarted:
                    case ZalbevanTelemetryEventType.ZalbevanStopped:
                    case ZalbevanTelemetryEventType.DeviceDiscovered:
                    case ZalbevanTelemetryEventType.DeviceDisconnected:
                    case ZalbevanTelemetryEventType.DeviceNotConnected:
                        // Ignore
                        break;
                    default:
                        this.TrackEvent(telemetryEventType.ToString(), properties, metrics);
                        break;
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "Failed tracking telemetry");
            }
        }

        /// <summary>
        /// Takes a free-form name and skips the enum filter, applying only the IsEnabled check.
        /// </summary>
        public void TrackEvent(String telemetryEventName, IDictionary<String, String> properties = null, IDictionary<String, Double> metrics = null)
        {
            try
            {
                if (!this.IsEnabled)
                {
                    return;
                }

                this.TrackEventInternal(telemetryEventName, properties, metrics);
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "Failed tracking telemetry");
            }
        }

        /// <summary>
        /// The trace and the send are wrapped in a lambda passed to Helpers.StartNewTask with
        /// LongRunning. When no client exists, the send is a no-op.
        /// </summary>
        private void TrackEventInternal(String telemetryEventName, IDictionary<String, String> properties, IDictionary<String, Double> metrics) => Helpers.StartNewTask(() =>
                                                                                                                                                               {
                                                                                                                                                                   Tracer.Verbose($"{nameof(ZalbevanTelemetry)} {nameof(this.TrackEvent)}({telemetryEventName})");
                                                                                                                                                                   this._telemetryClient?.TrackEvent(telemetryEventName, properties, metrics);
                                                                                                                                                               }, TaskCreationOptions.LongRunning);

        /// <summary>
        /// Unlike the event paths, there is no IsEnabled check here, so direct callers send
        /// whenever a client exists.
        /// </summary>
        public void TrackException(Exception exception, IDictionary<String, String> properties = null, IDictionary<String, Double> metrics = null)
        {
            try
            {
                this.TrackExceptionInternal(exception, properties, metrics);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed tracking telemetry");
            }
        }

        private void TrackExceptionInternal(Exception exception, IDictionary<String, String> properties, IDictionary<String, Double> metrics)
        {
            // Uses ?. throughout, so a null exception still produces a trace line.
            Tracer.Verbose($"{nameof(ZalbevanTelemetry)} {nameof(this.TrackException)}({exception?.GetType()?.Name}, Message: {exception?.Message})");
            this._telemetryClient?.TrackException(exception, properties, metrics);
        }

        /// <summary>
        /// Picks a name for the log file from the item's concrete type. Trace items use "TRACE",
        /// and unmatched types use "ITELEMETRY".
        /// </summary>
        internal void LogTelemetryItem(ITelemetry telemetryItem)
        {
            if (String.IsNullOrEmpty(this._logDirectoryPath))
            {
                // Logging disabled
                return;
            }

            if (telemetryItem is AvailabilityTelemetry availabilityTelemetry)
            {
                this.LogTelemetryItem(availabilityTelemetry, availabilityTelemetry.Name);
                return;
            }
            if (telemetryItem is DependencyTelemetry dependencyTelemetry)
            {
                this.LogTelemetryItem(dependencyTelemetry, dependencyTelemetry.Name);
                return;
            }
            if (telemetryItem is EventTelemetry eventTelemetry)
            {
                this.LogTelemetryItem(eventTelemetry, eventTelemetry.Name);
                return;
            }
            if (telemetryItem is ExceptionTelemetry exceptionTelemetry)
            {
                // Exception items are named by the exception's full type name, which is null when
                // the item has no exception.
                this.LogTelemetryItem(exceptionTelemetry, exceptionTelemetry.Exception?.GetType().FullName);
                return;
            }
            if (telemetryItem is MetricTelemetry metricTelemetry)
            {
                this.LogTelemetryItem(metricTelemetry, metricTelemetry.Name);
                return;
            }
            if (telemetryItem is PageViewTelemetry pageViewTelemetry)
            {
                this.LogTelemetryItem(pageViewTelemetry, pageViewTelemetry.Name);
                return;
            }
            if (telemetryItem is PageViewPerformanceTelemetry performancePerformanceTelemetry)
            {
                this.LogTelemetryItem(performancePerformanceTelemetry, performancePerformanceTelemetry.Name);
                return;
            }
            if (telemetryItem is RequestTelemetry requestTelemetry)
            {
                this.LogTelemetryItem(requestTelemetry, requestTelemetry.Name);
                return;
            }
            if (telemetryItem is TraceTelemetry traceTelemetry)
            {
                this.LogTelemetryItem(traceTelemetry, "TRACE");
                return;
            }
            this.LogTelemetryItem(telemetryItem, "ITELEMETRY");
        }

        private void LogTelemetryItem(Object telemetryItem, String telemetryEventName)
        {
            // The file name is Tracer's timestamp, "_", the name and ".json". An event named
            // "DeviceConnected" gives "<timestamp>_DeviceConnected.json".
            var filename = Path.Combine(this._logDirectoryPath, Tracer.GetDateTime() + "_" + telemetryEventName + ".json");
            JsonHelpers.SerializeAnyObjectToFile(telemetryItem, filename);
        }

        /// <summary>
        /// Returns true the first time an ID is seen in this process and false after that, with
        /// matching done ignoring case. "Abc" returns true, and a later "abc" returns false.
        /// </summary>
        public Boolean CanSendDailyUsageReport(String eventId)
        {
            if (this._dailyUsageEvents.ContainsKey(eventId))
            {
                return false;
            }

            this._dailyUsageEvents[eventId] = 1;

            return true;
        }
    }

    /// <summary>
    /// Members have explicit numeric values. Members are sent by name, so names matter as well as
    /// numbers.
    /// </summary>
    public enum ZalbevanTelemetryEventType
    {
        None = 0,

        ZalbevanStarted = 1,
        ZalbevanStopped = 2,

        UnhandledException = 3,
        DeviceDiscovered = 4,
        DeviceConnected = 5,
        DeviceDisconnected = 6,
        DeviceNotConnected = 7,

        DailyUsage = 8,

        UnhandledThreadException = 9,
        PluginNotLoaded = 10,
        ConfigUiError = 11,
        FirmwareUpdate = 12,
        PluginDailyUsage = 13,
        ConnectBackoffActivated = 14,
    }
}
