/*
 * Requests schedule data from a SOAP service through the connector and turns the returned XML into
 * ScheduleEvent objects. Each request method first checks that the connector is logged in. It then
 * builds a Schedule request element, sends it with Connector.Query and, on failure, reports the
 * error and returns an empty list. ParseToScheduleEvent maps each XML element to one event; for a
 * repeat event it produces a hidden parent plus one child per occurrence inside requestedRange.
 * requestedRange is shared state, so a range-setting request must run before parsing. The
 * version-aware RequestSchedule overload combines version checks, fetches by ID and known removals
 * into one lookup keyed by operation.
 */
using ElteTo.Extension;
using ElteTo.Model;
using ElteTo.Util;
using static ElteTo.Service.ElteTo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ElteTo.Properties;

namespace ElteTo.Service.SOAPConnector
{
	public class SoapScheduleService
	{
		#region properties
		/// <summary>
		/// Source of login state, the logged-in user ID and the account data (ID, name, service
		/// type, server address) used for event IDs and navigation URLs.
		/// </summary>
		public ObtaviaSoapConnector Connector { get; private set; }
		/// <summary>
		/// Date window of the most recent range request; parsing uses it to expand repeat events
		/// and to drop exception dates before its start.
		/// </summary>
		private DateRange requestedRange;
		#endregion

		#region constructor
		public SoapScheduleService(ObtaviaSoapConnector connector) 
		{
			this.Connector = connector;
		}
		#endregion

		#region public methods 
		public async Task<List<XElement>> RequestScheduleElement(DateTime from, DateTime to) 
		{
			// Falls back to the logged-in user's ID when no user is given.
			return await this.RequestScheduleElement(from, to, Connector.LoginUserID);
		}

		/// <summary>
		/// Returns the raw schedule elements for one user and period. It throws ObtaviaException
		/// when not logged in. A failed query yields an empty list, and an error is reported only
		/// when the response carries a non-blank message.
		/// </summary>
		public async Task<List<XElement>> RequestScheduleElement(DateTime from, DateTime to, string id,
			IEnumerable<ScheduleEvent> existItems = null)
		{
			if (!Connector.IsLogin) {
				throw new ObtaviaException(ElteTo.BuildInfo.SoapNotLogin);
			}

			string filter = ScheduleQueries.ReqScheduleFilter;
			// The request body is a Schedule element with ISO 8601 begin and end attributes and a
			// single nested User element holding the target ID.
			XElement contents = new XElement(ScheduleQueries.Schedule,
				new XAttribute(ScheduleQueries.Begin, from.ToISO8601String()),
				new XAttribute(ScheduleQueries.End, to.ToISO8601String()),
				new XElement(ScheduleQueries.User,
					new XAttribute(ScheduleQueries.Id, id))
			);
			SoapServiceResult responce = await Connector.Query(ScheduleQueries.ScheduleMethodName, filter, contents);

			List<XElement> events;
			if (responce.Succeeded) {
				// Descendants matches schedule elements at any depth of the result, not just
				// direct children.
				IEnumerable<XElement> eventElement = responce.Result.Descendants(ScheduleQueries.ScheduleElement);
				events = eventElement.ToList();
			} else {
				if (!string.IsNullOrWhiteSpace(responce.ErrorMessage)) {
					// The error key passed is the hash code of the message constant, rendered as a
					// string.
					ElteTo.ReportError(this.Connector, BuildInfo.MessageScheduleConnectionRetryFailed.GetHashCode().ToString(),
						BuildInfo.ScheduleConnectionFailedMessage, responce.ErrorMessage);
				}
				// An empty list rather than null lets callers enumerate the result without a
				// check.
				events = Enumerable.Empty<XElement>().ToList();
			}

			return events;
		}

		/// <summary>
		/// Asks the server which events changed in the period. Each known event goes out as an
		/// Event element with its ID and version, and the returned Event elements carry an
		/// operation attribute read by the lookup overload.
		/// </summary>
		public async Task<List<XElement>> RequestGetEventVersions(DateTime from, DateTime to, IEnumerable<ScheduleEvent> existItems = null) 
		{
			if (!Connector.IsLogin) {
				throw new ObtaviaException(ElteTo.BuildInfo.SoapNotLogin);
			}

			// Set before the query so that a later RequestGetEventsById, run by the lookup
			// overload, expands repeats against this same period.
			requestedRange = new DateRange(from, to);

			string filter = ScheduleQueries.GetEventVersionFilter;
			XElement contents = new XElement(ScheduleQueries.Schedule,
				new XAttribute(ScheduleQueries.Begin, from.ToISO8601String()),
				new XAttribute(ScheduleQueries.End, to.ToISO8601String()));
			// With no existing items, only the date range is sent.
			if (existItems != null) {
				foreach (var e in existItems) {
					contents.Add(new XElement(ScheduleQueries.Event,
						new XAttribute(ScheduleQueries.Id, e.ItemID),
						new XAttribute(ScheduleQueries.VersionAttribute, e.Version ?? "")
					));
				}
			} 
			SoapServiceResult responce = await Connector.Query(ScheduleQueries.ScheduleMethodName, filter, contents);

			List<XElement> events;
			if (responce.Succeeded) {
				IEnumerable<XElement> eventElement = responce.Result.Descendants(ScheduleQueries.Event);
				events = eventElement.ToList();
			}
			else {
				if (!string.IsNullOrWhiteSpace(responce.ErrorMessage)) {
					ElteTo.ReportError(this.Connector, BuildInfo.MessageScheduleVersionConnectionFailed.GetHashCode().ToString(),
						BuildInfo.ScheduleRequestFailedMessage, responce.ErrorMessage);
				}
				events = Enumerable.Empty<XElement>().ToList();
			}

			return events;
		}

		public async Task<List<ScheduleEvent>> RequestGetEventsById(IEnumerable<string> IDs) 
		{
			if (!Connector.IsLogin) {
				throw new ObtaviaException(ElteTo.BuildInfo.SoapNotLogin);
			}

			// The login check runs first, so an empty ID list still throws when logged out; once
			// logged in, it returns an empty list without a server call.
			if (IDs == null || !IDs.Any()) { return Enumerable.Empty<ScheduleEvent>().ToList(); }

			string filter = ScheduleQueries.GetEventByIdFilter;
			// One EventId child is added per requested ID, in the caller's order.
			XElement contents = new XElement(ScheduleQueries.Schedule);
			if (IDs != null) {
				foreach (var id in IDs) {
					contents.Add(new XElement(ScheduleQueries.EventId, id));
				}
			}

			SoapServiceResult responce = await Connector.Query(ScheduleQueries.ScheduleMethodName, filter, contents);

			List<ScheduleEvent> events;
			if (responce.Succeeded) {
				IEnumerable<XElement> eventElement = responce.Result.Descendants(ScheduleQueries.ScheduleElement);
				// Parsing here does not set requestedRange; it relies on the value left by the
				// last range request.
				events = ParseToScheduleEvent(eventElement).ToList();
			} else {
				if (!string.IsNullOrWhiteSpace(responce.ErrorMessage)) {
					ElteTo.ReportError(this.Connector, BuildInfo.MessageScheduleRetryConnectionFailed.GetHashCode().ToString(),
						BuildInfo.ScheduleRequestFailedMessage, responce.ErrorMessage);
				}
				events = Enumerable.Empty<ScheduleEvent>().ToList();
			}

			return events;
		}

		public async Task<List<ScheduleEvent>> RequestSchedule(DateTime from, DateTime to)
		{
			return await RequestSchedule(from, to, this.Connector.LoginUserID);
		}

		public async Task<List<ScheduleEvent>> RequestSchedule(DateTime from, DateTime to, string id)
		{
			// The range must be stored before parsing, because repeat expansion and exception-date
			// filtering read it.
			requestedRange = new DateRange(from, to);
			List<XElement> element = await this.RequestScheduleElement(from, to, id);

			return ParseToScheduleEvent(element).ToList();
		}
		#endregion

		public string GetScheduleItemIdHeader(string eventId){
			// For example, account "A1" and event "42" give "A1_42"; non-repeat parsing later
			// appends the start time to this.
			return Connector.Account.ID + "_" +  eventId;
		}

		#region private methods
		/// <summary>
		/// Builds events from schedule elements. Any exception during parsing discards the whole
		/// batch, reports the raw input and returns an empty list.
		/// </summary>
		private IEnumerable<ScheduleEvent> ParseToScheduleEvent(IEnumerable<XElement> xitems)
		{
			try {
				XNamespace ns = XNamespace.Get(ScheduleQueries.ScheduleNameSpace);
				// SelectMany lets each element yield one event or, for repeats, a parent plus its
				// generated children.
				var Items = xitems.SelectMany(s => {
					// AllDay and StartOnly are true only when the element text equals "true"
					// ignoring case; every new event starts visible.
					ScheduleEvent sEvent = new ScheduleEvent() {
						ID = GetScheduleItemIdHeader(s.FirstAttributeValue(ScheduleQueries.Id)),
						AccountID = Connector.Account.ID,
						ServiceTypes = Connector.Account.ServiceType,
						ItemID = s.FirstAttributeValue(ScheduleQueries.Id),
						ServerName = Connector.Account.Name,
						Detail = s.FirstAttributeValue(ScheduleQueries.Detail),
						Description = s.FirstAttributeValue(ScheduleQueries.Description),
						AllDay = s.FirstElementValue(ScheduleQueries.AllDay).ToLowerInvariant() == Boolean.TrueString.ToLowerInvariant(),
						StartOnly = s.FirstElementValue(ScheduleQueries.StartOnly).ToLowerInvariant() == Boolean.TrueString.ToLowerInvariant(),
						Plan = s.FirstAttributeValue(ScheduleQueries.Plan),
						Version = s.FirstAttributeValue(ScheduleQueries.VersionAttribute),
						IsVisible = true,
					};

					//HACK:ToKonのスケジュール
					if (sEvent.Description.StartsWith(ScheduleQueries.TokonMark)) {
						sEvent.IsVisible = false;
					}

					// Both enum parses ignore case; a value that matches no member throws and ends
					// in the catch below.
					sEvent.EventType = (ScheduleEventType)Enum.Parse(typeof(ScheduleEventType), 
						s.FirstAttributeValue(ScheduleQueries.TypeAttribute), true);
					sEvent.PublicType = (SchedulePublicType)Enum.Parse(typeof(SchedulePublicType), 
						s.FirstAttributeValue(ScheduleQueries.PublicTypeAttribute), true);
					// A When element marks a single occurrence; without it, a RepeatInfo element
					// marks a recurring definition.
					XElement whenElement = s.FirstElement(ns + ScheduleQueries.When);
					if (whenElement != null) {
						var normalDateElement = whenElement.FirstElement(ns + ScheduleQueries.NormalDate);
						var normalDateTimeElement = whenElement.FirstElement(ns + ScheduleQueries.NormalDateTime);
						// Timed events use NormalDateTime with DateTime.Parse. All-day events,
						// banners, or events lacking a date-time element fall to NormalDate, which
						// is parsed as an XSD date.
						if (normalDateTimeElement != null &&
							sEvent.AllDay == false && sEvent.EventType != ScheduleEventType.Banner) {
							string tempStart = normalDateTimeElement.FirstAttributeValue(ScheduleQueries.Begin);
							string tempEnd = normalDateTimeElement.FirstAttributeValue(ScheduleQueries.End);
							if (!string.IsNullOrEmpty(tempStart)) { sEvent.Start = DateTime.Parse(tempStart); }
							if (!string.IsNullOrEmpty(tempEnd)) { sEvent.End = DateTime.Parse(tempEnd); }
						} else if (normalDateElement != null &&
							(sEvent.AllDay || sEvent.EventType == ScheduleEventType.Banner || normalDateTimeElement == null)) {
							//null or in-range only of range
							string tempStart = normalDateElement.FirstAttributeValue(ScheduleQueries.Begin);
							string tempEnd = normalDateElement.FirstAttributeValue(ScheduleQueries.End);
							if (!string.IsNullOrEmpty(tempStart)) {
								sEvent.Start = DateTimeExt.ParseXSDDate(tempStart);
							}
							if (!string.IsNullOrEmpty(tempEnd)) {
								sEvent.End = DateTimeExt.ParseXSDDate(tempEnd);
							}

							// A one-day date range comes back with equal start and end, so the end
							// is moved to the end of that day.
							if (sEvent.Start == sEvent.End) {
								sEvent.End = sEvent.End.EndOfDay();
							}
						}
					} else if (s.FirstElement(ns + ScheduleQueries.RepeatInfo) != null) {
						XElement repeatInfoElement = s.FirstElement(ns + ScheduleQueries.RepeatInfo);
						// The Condition child holds the recurrence pattern, day numbers, term
						// dates and daily times as attributes.
						XElement repeatInfoNode = repeatInfoElement.FirstElement(ns + ScheduleQueries.Condition);
						RepeatEventType repeatType = RepeatEventType.none;
						RepeatEventTypeParser.TryParse(repeatInfoNode.FirstAttributeValue(ScheduleQueries.CondRepeatAttribute),
							out repeatType);
						sEvent.RepeatType = repeatType;

						sEvent.RepeatDayOfMonth = repeatInfoNode.FirstAttributeValueAsInt(ScheduleQueries.CondDayAttribute);
						sEvent.RepeatDayOfWeek = repeatInfoNode.FirstAttributeValueAsInt(ScheduleQueries.CondWeekAttribute);
						string tempStart = repeatInfoNode.FirstAttributeValue(ScheduleQueries.CondTermDateBeginAttribute);
						if (!string.IsNullOrEmpty(tempStart)) {
							sEvent.RepeatStartDate = DateTimeExt.ParseXSDDate(tempStart);
						}

						string tempEnd = repeatInfoNode.FirstAttributeValue(ScheduleQueries.CondTermDateEndAttribute);
						if (!string.IsNullOrEmpty(tempEnd)) {
							sEvent.RepeatEndDate = DateTimeExt.ParseXSDDate(tempEnd);
						} else {
							//endが無い場合は最大期間まであるとする
							sEvent.RepeatEndDate = DateTime.MaxValue;
						}

						string tempCondTimeStart = repeatInfoNode.FirstAttributeValue(ScheduleQueries.CondTimeBeginAttribute);
						if (!string.IsNullOrEmpty(tempCondTimeStart)) {
							// Only the hour and minute of these times are used when occurrence
							// start and end are built below.
							sEvent.RepeatStartTime = DateTime.Parse(tempCondTimeStart);
						}

						string tempCondTimeEnd = repeatInfoNode.FirstAttributeValue(ScheduleQueries.CondTimeEndAttribute);
						if (!string.IsNullOrEmpty(tempCondTimeEnd)) {
							sEvent.RepeatEndTime = DateTime.Parse(tempCondTimeEnd);
						}

						//除外日の取得
						XElement exceptionDateList = repeatInfoElement.FirstElement(ns + ScheduleQueries.RepeatExceptionDateList);
						// Exception dates are kept only from the requested start onward; they are
						// matched against generated dates by exact DateTime equality.
						sEvent.ExclusiveDates = exceptionDateList
							.Descendants(ns + ScheduleQueries.RepeatExceptoionDate)
							.Select(x => DateTimeExt.ParseXSDDate(x.FirstAttributeValue(ScheduleQueries.Begin)))
							.Where(d => d >= requestedRange.From)
							.ToList();
					}
					XElement memberList = s.FirstElement(ns + ScheduleQueries.MemberList);
					if (memberList != null) {
						// Each Member's first child element names the kind of member; user,
						// organization and facility IDs go to separate lists, and any other kind
						// is ignored.
						foreach (var m in memberList
							.Descendants(ns + ScheduleQueries.Member)
							.Select(m => m.Elements().FirstOrDefault()))
						{
							string id = m.FirstAttributeValue(ScheduleQueries.Id);
							switch (m.Name.LocalName) {
								case ScheduleQueries.User:
									sEvent.UserIDs.Add(id);
									break;
								case ScheduleQueries.Organization:
									sEvent.OrganizaitonIDs.Add(id);
									break;
								case ScheduleQueries.Facility:
									sEvent.FacilityIDs.Add(id);
									break;
								default: break;
							}
						}
					}

					// Navigation URLs are built only for the four listed service types; other
					// types leave NavigationUrl unset.
					switch (this.Connector.Account.ServiceType)	{
						case ObtaviaServiceTypes.Office:
						case ObtaviaServiceTypes.OfficeCloud:
							sEvent.NavigationUrl = string.Format(ScheduleQueries.OfficeEventNavigationFomat, 
								Connector.Account.ServerAddress,
								"?date=" + sEvent.Start.ToString(ScheduleQueries.OfficeEventDateNavigationFormat, 
									new CultureInfo(ElteTo.BuildInfo.DefaultCulture)),
								sEvent.ItemID);
							break;
						case ObtaviaServiceTypes.Garoon:
						case ObtaviaServiceTypes.GaroonCloud:
							sEvent.NavigationUrl = Connector.Account.ServerAddress + ScheduleQueries.GaroonEventNavigationFormat + sEvent.ItemID;
							break;
					}

					if (sEvent.EventType != ScheduleEventType.Repeat) {
						if (sEvent.Start != DateTime.MinValue) {
							// Appending the start makes IDs unique when the same item appears at
							// different times; an unset start (MinValue) keeps the bare ID.
							sEvent.ID += sEvent.Start.ToString(ScheduleQueries.ListItemDateTimeFormat,
								new CultureInfo(ElteTo.BuildInfo.DefaultCulture));
						}

						return new ScheduleEvent[] { sEvent };
					} else {
						//繰り返し
						IEnumerable<DateTime> repeatDates = new DateTime[0];
						// Each pattern asks requestedRange for the dates that fall within both it
						// and the repeat period. For week-of-month patterns, indexes 0 to 4 select
						// first through last.
						switch (sEvent.RepeatType) {
							case RepeatEventType.day:
								repeatDates = requestedRange.ContainDailyDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate));
								break;
							case RepeatEventType.weekday:
								repeatDates = requestedRange.ContainWeekDayDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate));
								break;
							case RepeatEventType.week:
								repeatDates = requestedRange.ContainWeeklyDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate),
									sEvent.RepeatDayOfWeek);
								break;
							case RepeatEventType.month:
								repeatDates = requestedRange.ContainMonthlyDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate),
									sEvent.RepeatDayOfMonth);
								break;
							case RepeatEventType.firstweek:
								repeatDates = requestedRange.ContainWeekOfMonthDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate),
									0, sEvent.RepeatDayOfWeek);
								break;
							case RepeatEventType.secondweek:
								repeatDates = requestedRange.ContainWeekOfMonthDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate),
									1, sEvent.RepeatDayOfWeek);
								break;
							case RepeatEventType.thirdweek:
								repeatDates = requestedRange.ContainWeekOfMonthDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate),
									2,sEvent.RepeatDayOfWeek);
								break;
							case RepeatEventType.fourthweek:
								repeatDates = requestedRange.ContainWeekOfMonthDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate),
									3, sEvent.RepeatDayOfWeek);
								break;
							case RepeatEventType.lastweek:
								repeatDates = requestedRange.ContainWeekOfMonthDates(new DateRange(sEvent.RepeatStartDate, sEvent.RepeatEndDate),
									4, sEvent.RepeatDayOfWeek);
								break;
							default:
								// An unrecognized repeat type drops the event entirely, including
								// its parent.
								return Enumerable.Empty<ScheduleEvent>();
						}
						//exclude exception date
						ScheduleEvent[] items = repeatDates
							.Where(d => !sEvent.ExclusiveDates.Contains(d))
							.Select(d => {
								ScheduleEvent child = sEvent.Clone(sEvent.ID + d.AddHours(sEvent.RepeatStartTime.Hour)
									.AddMinutes(sEvent.RepeatStartTime.Minute)
									.ToString(ScheduleQueries.ListItemDateTimeFormat,
										new CultureInfo(ElteTo.BuildInfo.DefaultCulture)));
								child.Start = d.AddHours(sEvent.RepeatStartTime.Hour).AddMinutes(sEvent.RepeatStartTime.Minute);
								child.End = d.AddHours(sEvent.RepeatEndTime.Hour).AddMinutes(sEvent.RepeatEndTime.Minute);
								child.IsRepeatChild = true;
								return child;
							})
							.ToArray();
						// The parent is returned first but hidden, so only the dated children are
						// shown.
						sEvent.IsVisible = false;
						return new ScheduleEvent[] { sEvent }.Concat(items);
					}
				});

				// ToArray forces the lazy SelectMany inside the try, so parse errors are caught
				// here rather than by the caller.
				return Items.ToArray();
			} catch (Exception) {
				ElteTo.ReportError(this.Connector, BuildInfo.MessageScheduleDecodeFailed.GetHashCode().ToString(), 
					Resources.MessageScheduleDecodeFailed, xitems.ToString());
				return new List<ScheduleEvent>();
			}
		}
		#endregion

		/// <summary>
		/// Syncs against items the caller already holds and returns events grouped by the server's
		/// operation for each item ID.
		/// </summary>
		public async Task<ILookup<VersionOperation, ScheduleEvent>> RequestSchedule(DateTime from, DateTime to, IEnumerable<ScheduleEvent> existItems)
		{
			List<XElement> getEventVersions = await this.RequestGetEventVersions(from, to, existItems);

			// The server response is keyed by event ID, so duplicate IDs make ToDictionary throw;
			// operations are parsed ignoring case.
			Dictionary<string, VersionOperation> eventVersion = getEventVersions
				.Where(e => e != null)
				.ToDictionary(e => e.FirstAttributeValue(ScheduleQueries.Id), e => (VersionOperation)Enum.Parse(typeof(VersionOperation),
					e.FirstAttributeValue(ScheduleQueries.OperationAttribute), true));
			// Inverts the map so IDs can be fetched per operation.
			var requestStateVersionLookup = eventVersion.Select(v => v.Key).ToLookup(k => eventVersion[k]);

			// Added and modified IDs are fetched in full in one request; removed items need no
			// fetch.
			List<ScheduleEvent> addItems = await this.RequestGetEventsById(requestStateVersionLookup[VersionOperation.Add]
				.Concat(requestStateVersionLookup[VersionOperation.Modify]));

			// Removals come from the caller's own items whose ItemID the server marked Remove; a
			// null collection counts as empty.
			ScheduleEvent[] deleteEvents = (existItems ?? Enumerable.Empty<ScheduleEvent>())
				.Where(s => requestStateVersionLookup[VersionOperation.Remove].Any(k => k == s.ItemID))
				.ToArray();

			IEnumerable<ScheduleEvent> retEvents = addItems.Concat(deleteEvents);

			// Grouping by ItemID lets repeat children share their parent's operation, since clones
			// keep the same ItemID.
			return retEvents.ToLookup(s => {
				return eventVersion[s.ItemID];
			});

		}
	}
}
