// Stand-in for the Google.Apis.Calendar.v3 package, which is not served here. It holds only what
// GoogleCalendarService uses: CalendarService with Scope.CalendarEvents and Events.Insert, and the
// data classes Event, EventDateTime and EventReminder. It is built on the served Google.Apis
// package, so an insert is a real request to the Calendar API.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            // Only the Events resource is built here; the package's CalendarService also exposes
            // Calendars, CalendarList, Acl and other resources.
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            /// <summary>View and edit events on all your calendars.</summary>
            public const string CalendarEvents = "https://www.googleapis.com/auth/calendar.events";
        }

        public override string Name => "calendar";
        public override string BaseUri => "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();

        public EventsResource Events { get; }
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service)
        {
            _service = service;
        }

        /// <summary>Creates an event in the given calendar.</summary>
        public InsertRequest Insert(Event body, string calendarId) => new(_service, body, calendarId);

        /// <summary>POST calendars/{calendarId}/events with the event as the request body.</summary>
        public class InsertRequest : ClientServiceRequest<Event>
        {
            public InsertRequest(IClientService service, Event body, string calendarId) : base(service)
            {
                Body = body;
                CalendarId = calendarId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; private set; }

            private Event Body { get; }

            public override string MethodName => "insert";
            public override string HttpMethod => "POST";
            public override string RestPath => "calendars/{calendarId}/events";

            protected override object GetBody() => Body;

            protected override void InitParameters()
            {
                base.InitParameters();
                // Only the calendarId path parameter is registered. The package's InsertRequest
                // also registers optional query parameters, such as sendUpdates and
                // conferenceDataVersion, which this stub can't send.
                RequestParameters.Add("calendarId", new Parameter
                {
                    Name = "calendarId",
                    IsRequired = true,
                    ParameterType = "path",
                });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// Holds only five of the package Event's fields; fields such as location or attendees are
    /// neither sent nor read back.
    /// </summary>
    public class Event
    {
        [Newtonsoft.Json.JsonProperty("summary")]
        public string? Summary { get; set; }

        [Newtonsoft.Json.JsonProperty("description")]
        public string? Description { get; set; }

        [Newtonsoft.Json.JsonProperty("start")]
        public EventDateTime? Start { get; set; }

        [Newtonsoft.Json.JsonProperty("end")]
        public EventDateTime? End { get; set; }

        [Newtonsoft.Json.JsonProperty("reminders")]
        public RemindersData? Reminders { get; set; }

        public class RemindersData
        {
            [Newtonsoft.Json.JsonProperty("useDefault")]
            public bool? UseDefault { get; set; }

            [Newtonsoft.Json.JsonProperty("overrides")]
            public IList<EventReminder>? Overrides { get; set; }
        }
    }

    public class EventDateTime
    {
        [Newtonsoft.Json.JsonProperty("dateTime")]
        public DateTime? DateTime { get; set; }

        [Newtonsoft.Json.JsonProperty("timeZone")]
        public string? TimeZone { get; set; }
    }

    public class EventReminder
    {
        /// <summary>"email" or "popup".</summary>
        [Newtonsoft.Json.JsonProperty("method")]
        public string? Method { get; set; }

        [Newtonsoft.Json.JsonProperty("minutes")]
        public int? Minutes { get; set; }
    }
}
