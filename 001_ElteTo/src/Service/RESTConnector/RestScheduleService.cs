/*
 * Fetches schedule events and facility lists as JSON through the connector and reports or revokes
 * errors under keys made from the hash of the endpoint path. RequestSchedule turns each fetched
 * row into a ScheduleEvent with ExtractSchedule, then compares the result against the events the
 * caller already holds, using the two nested comparers. It returns the added, removed and modified
 * events grouped by their Operation value. The two error flags persist between calls, so a
 * successful response after a network failure revokes the earlier error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ElteTo.Extension;
using ElteTo.Model;
using ElteTo.Properties;
using Newtonsoft.Json;

namespace ElteTo.Service.RESTConnector
{
	// ------------------------------------------------
	// REST スケジュールサービス
	// ------------------------------------------------
	internal class RestScheduleService
	{
		/// <summary>
		/// Set when the schedule response is empty and cleared on the next non-empty one, so the
		/// network error is revoked exactly once.
		/// </summary>
		private bool _hasError;
		private bool _hasFacilityError;
		ObtaviaRestConnector Connector { get; set; }

		public RestScheduleService(ObtaviaRestConnector connector)
		{
			Connector = connector;
		}

		// ------------------------------------------------
		// スケジュールイベントのリクエスト
		// ------------------------------------------------
		public async Task<ILookup<VersionOperation, ScheduleEvent>> RequestSchedule(DateTime from, DateTime to, string userId, IEnumerable<ScheduleEvent> existItems = null)
		{
			var response = string.Empty;
			try
			{
				// int.Parse throws on a null or non-numeric userId; the catch below reports that
				// as a decode failure and returns null.
				var args = new { from = from.ToISO8601String(), to = to.ToISO8601String(), user = int.Parse(userId) };
				response = await Connector.RequestJson(Resources.UrlSchedulePath, args);
				if (string.IsNullOrWhiteSpace(response))
				{
					// The report key is the path's hash as a string; RevokeError must receive the
					// same string to clear this entry.
					ElteTo.ReportError(Connector, Resources.UrlSchedulePath.GetHashCode().ToString(),
						Resources.MessageGeneralNetworkError, "", true);
					_hasError = true;
					return null;
				}
				if (_hasError)
				{
					_hasError = false;
					ElteTo.RevokeError(Connector, Resources.UrlSchedulePath.GetHashCode().ToString());
				}
				// Local zone handling converts the dates parsed from the JSON to local time before
				// they are used for IDs and comparisons.
				var setting = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local };
				var result = JsonConvert.DeserializeObject<JsonScheduleResult>(response, setting);
				if (!result.success)
				{
					ElteTo.ReportError(Connector, Resources.UrlSchedulePath.GetHashCode().ToString(),
						Resources.MessageScheduleDecodeFailed, $"response:{response}\nmessage:{result.message}", true);
					return null;
				}
				ElteTo.RevokeError(Connector, Resources.UrlSchedulePath.GetHashCode().ToString());

				var items = (result.rows.Select(ExtractSchedule)).ToArray() ?? new ScheduleEvent[0];
				var lastItems = (existItems ?? new ScheduleEvent[0]).ToArray();
				var removeItems = lastItems.Except(items, new ScheduleEventComparer()).Select(e => { e.Operation = VersionOperation.Remove; return e; });
				// New events that Intersect pairs with an old event of the same ItemID hash and
				// for which the update comparer's Equals (the negation of IsUpdated) is true;
				// these are tagged Modify.
				var modyItems = items.Intersect(lastItems, new ScheduleEventUpdateComparer()).Select(e => { e.Operation = VersionOperation.Modify; return e; }).ToArray();
				var unmodifiedItems = lastItems.Except(modyItems, new ScheduleEventComparer()).ToArray();
				// Example: old {A,B}, new {B,C} with B unchanged gives an empty modify set,
				// unmodified {A,B} and add {C}. A is also reported as removed, because its ID is
				// missing from the new rows.
				var addItems = items.Except(unmodifiedItems, new ScheduleEventComparer()).Except(modyItems, new ScheduleEventComparer()).ToArray();
				ElteTo.RevokeError(Connector, Resources.UrlScheduleDecodePath.GetHashCode().ToString());
				var scheduleItems = addItems.Concat(removeItems).Concat(modyItems).ToArray();
				// Unchanged events never reach this lookup. Added events keep whatever Operation
				// ExtractSchedule left on them.
				var lookup = scheduleItems.ToLookup(e => e.Operation);
				return lookup;
			}
			catch (Exception ex)
			{
				// Any exception, including a failed JSON parse, is reported under the decode key
				// rather than the request key.
				ElteTo.ReportError(Connector, Resources.UrlScheduleDecodePath.GetHashCode().ToString(),
					Resources.MessageScheduleDecodeFailed, $"response:{response}\nmessage:{ex.Message}", true);
				return null;
			}
		}

		// ------------------------------------------------
		// 施設リストのリクエスト
		// ------------------------------------------------
		public async Task<IEnumerable<Facility>> RequestFacilities()
		{
			var response = string.Empty;
			try
			{
				response = await Connector.RequestJson(Resources.UrlFacilityPath, null);
				if (string.IsNullOrWhiteSpace(response))
				{
					ElteTo.ReportError(Connector, Resources.UrlFacilityPath.GetHashCode().ToString(),
						Resources.MessageGeneralNetworkError, "", true);
					// Mirrors _hasError for the facility endpoint. Failures return an empty
					// sequence rather than null.
					_hasFacilityError = true;
					return Enumerable.Empty<Facility>();
				}
				if (_hasFacilityError)
				{
					_hasFacilityError = false;
					ElteTo.RevokeError(Connector, Resources.UrlFacilityPath.GetHashCode().ToString());
				}
				var setting = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local };
				var result = JsonConvert.DeserializeObject<JsonFacilityResult>(response, setting);
				if (!result.success)
				{
					ElteTo.ReportError(Connector, Resources.UrlFacilityDecodePath.GetHashCode().ToString(),
						Resources.MessageScheduleDecodeFailed, $"response:{response}\nmessage:{result.message}", true);
					return Enumerable.Empty<Facility>();
				}
				return result.rows;
			}
			catch (Exception ex)
			{
				ElteTo.ReportError(Connector, Resources.UrlFacilityDecodePath.GetHashCode().ToString(),
					Resources.MessageScheduleDecodeFailed, $"response:{response}\nmessage:{ex.Message}", true);
				return Enumerable.Empty<Facility>();
			}
		}

		// ------------------------------------------------
		// イベントに対するScheduleEvent.IDを取得する
		// ------------------------------------------------
		public string GetScheduleItemId(string eventId, DateTime start)
		{
			// Joins account ID, event id and the start as an 8-digit date and 6-digit time with
			// fixed en-US formatting. Occurrences of one event therefore get distinct IDs.
			return string.Concat(Connector.Account.ID, "-", eventId, "-", start.ToString("yyyyMMdd-HHmmss", new CultureInfo("en-US")));
		}

		// ------------------------------------------------
		// JsonScheduleからScheduleeventに変換
		// ------------------------------------------------
		public ScheduleEvent ExtractSchedule(JsonSchedule s)
		{
			// A missing start becomes DateTime.MinValue, so an ID can still be formed.
			var start = s.start ?? DateTime.MinValue;
			var schedule = new ScheduleEvent
			{
				ID = GetScheduleItemId(s.id.ToString(), start),
				AccountID = Connector.Account.ID,
				ServiceTypes = Connector.Account.ServiceType,
				ItemID = s.id.ToString(),
				ServerName = Connector.Account.Name,
				Detail = s.detail,
				Description = s.body,
				AllDay = s.allDay,
				Start = start,
				End = s.end ?? DateTime.MinValue,
				Plan = s.plan,
				IsVisible = true,
			};

			// On any exception the partly filled event is still returned, so one bad row does not
			// drop the whole batch.
			try
			{
				if (schedule.AllDay)
				{
					schedule.End = schedule.End.EndOfDay();
				}
				// A null Description throws here. The URL, recurrence, users and facilities are
				// then left unset.
				if (schedule.Description.StartsWith("VIEW:"))
				{
					schedule.IsVisible = false;
				}

				// 移動先URLの作成
				if (Connector.Account.ServiceType == ObtaviaServiceTypes.Office || Connector.Account.ServiceType == ObtaviaServiceTypes.OfficeCloud)
				{
					// The %USER_ID%, %GROUP% and %CURRENT_DATE% tokens stay literal in the URL.
					// Argument {1} fills both Date and BDate.
					schedule.NavigationUrl = string.Format(
						"{0}/o/?page=ScheduleView&UID=%USER_ID%&GID=%GROUP%&Date={1}&BDate={1}&CP=sg_day&EID={2}",
						Connector.Account.ServerAddress,
						"%CURRENT_DATE%" + schedule.Start.ToString("yyyyMMdd-HHmmss", new CultureInfo("en-US")),
						schedule.ItemID);
				}
				else if (Connector.Account.ServiceType == ObtaviaServiceTypes.Garoon)
				{
					schedule.NavigationUrl = Connector.Account.ServerAddress + "/cgi-bin/cbweb/ag.exe?page=ScheduleView&EID=" + schedule.ItemID;
				}
				else if (Connector.Account.ServiceType == ObtaviaServiceTypes.GaroonCloud)
				{
					schedule.NavigationUrl = Connector.Account.ServerAddress + "/g/schedule/view/event_id/" + schedule.ItemID;
				}
				else if (Connector.Account.ServiceType == ObtaviaServiceTypes.GaroonDBDistributed)
				{
					// If the address lacks "/g/portal.aspx", Replace changes nothing and the URL
					// is the bare server address.
					schedule.NavigationUrl = Connector.Account.ServerAddress.Replace("/g/portal.aspx", "/g/schedule/view/event_id/" + schedule.ItemID);
				}

				if (s.recurrence != null)
				{
					// ------------------------
					// 繰り返しの設定
					// ------------------------
					schedule.RepeatStartDate = s.recurrence.from ?? DateTime.MinValue;
					schedule.RepeatEndDate = s.recurrence.until ?? DateTime.MinValue;
					// The time-of-day string is added to the date, so "09:30" gives nine hours
					// thirty minutes past midnight. A malformed string throws FormatException,
					// which the catch below handles.
					schedule.RepeatStartTime = schedule.RepeatStartDate + (s.recurrence.start != null ? TimeSpan.Parse(s.recurrence.start) : TimeSpan.Zero);
					schedule.RepeatEndTime = schedule.RepeatEndDate + (s.recurrence.end != null ? TimeSpan.Parse(s.recurrence.end) : TimeSpan.Zero);
					// -1 marks a weekday or month day that the recurrence does not give.
					schedule.RepeatDayOfWeek = s.recurrence.wday ?? -1;
					schedule.RepeatDayOfMonth = s.recurrence.mday ?? -1;
					RepeatEventType repeatEventType;
					// The boolean result is ignored, so the out value is used even when parsing
					// fails.
					RepeatEventTypeParser.TryParse(s.recurrence.type, out repeatEventType);
					schedule.RepeatType = repeatEventType;
				}

				// ユーザーのセット
				schedule.UserIDs.AddRange(s.users.Select(u => u.ToString()));
				schedule.FacilityIDs.AddRange(s.facilities.Select(f => f.ToString()));
				// Facility objects are looked up in the connector's cached list by matching string
				// id.
				schedule.Facilities = Connector.Facilities.Where(f => schedule.FacilityIDs.Contains(f.id)).ToList();
				return schedule;
			}
			catch (Exception e)
			{
				// Appending the event id gives each failing event its own error entry.
				ElteTo.ReportError(Connector, string.Concat(Resources.UrlScheduleDecodeDetailPath.GetHashCode().ToString(), s.id),
					Resources.MessageScheduleDecodeFailed, $"id:{s.id}\nmessage:{s.title}\nmessage:{s.ToString()}\nmessage:{e.Message}", true);
				return schedule;
			}
		}

		/// <summary>
		/// 予定の同一性比較IEqualityComparer
		/// IDのみで比較する
		/// </summary>
		public class ScheduleEventComparer : IEqualityComparer<ScheduleEvent>
		{
			/// <summary>
			/// 各予定のIDからEqualityを調べる
			/// <para>発見できないときはfalseを返す</para>
			/// </summary>
			/// <param name="x">調べたい予定データその1</param>
			/// <param name="y">調べたい予定データその2
			/// <para>(x.ID == y.ID) ? true : false</para></param>
			public bool Equals(ScheduleEvent x, ScheduleEvent y)
			{
				if (ReferenceEquals(x, y))
				{
					return true;
				}
				if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
				{
					return false;
				}
				// Equality is by ID, which includes the start, so occurrences of a recurring event
				// are different items.
				return x.ID == y.ID;
			}

			/// <summary>
			/// ハッシュコードを返します
			/// </summary>
			/// <param name="schedule">スケジュールデータ</param>
			/// <returns>ハッシュコード(hashcode of schedule.ItemID)</returns>
			public int GetHashCode(ScheduleEvent schedule)
			{
				if (ReferenceEquals(schedule, null))
				{
					return 0;
				}
				if (ReferenceEquals(schedule.ItemID, null))
				{
					return 0;
				}
				// Hashing by ItemID stays consistent with Equals, because ID is built from ItemID;
				// occurrences of one item share a hash bucket and are then told apart by ID.
				return schedule.ItemID.GetHashCode();
			}
		}

		/// <summary>
		/// 予定の状態を調べるIEqualityComparer
		/// IDが同じでも、編集されていれば異なるデータとみなす
		/// </summary>
		public class ScheduleEventUpdateComparer : IEqualityComparer<ScheduleEvent>
		{
			/// <summary>
			/// 予定の状態を調べる
			/// IDが同じでも、編集されていれば異なるデータとみなす
			/// </summary>
			/// <param name="x">調べたい予定データその1</param>
			/// <param name="y">調べたい予定データその2</param>
			/// <returns>状態が同じならfalseを返す</returns>
			public bool Equals(ScheduleEvent x, ScheduleEvent y)
			{
				// Unlike usual equality, the same instance is never a match, while a null on
				// either side always is.
				if (ReferenceEquals(x, y))
				{
					return false;
				}
				if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
				{
					return true;
				}
				// The result depends on IsUpdated alone; this comparer does not check IDs.
				return !x.IsUpdated(y);
			}

			/// <summary>
			/// ハッシュコードを返す
			/// </summary>
			/// <param name="schedule">スケジュールデータ</param>
			/// <returns>
			/// ハッシュコード
			/// ハッシュコードはEqualsには関与しないので、常にID由来のハッシュとする
			/// </returns>
			public int GetHashCode(ScheduleEvent schedule)
			{
				if (ReferenceEquals(schedule, null))
				{
					return 0;
				}
				if (ReferenceEquals(schedule.ItemID, null))
				{
					return 0;
				}
				// Hashing by ItemID limits Equals to pairs that share an item id.
				return schedule.ItemID.GetHashCode();
			}
		}
	}
}
