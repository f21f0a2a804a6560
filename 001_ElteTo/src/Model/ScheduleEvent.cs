/*
 * Holds one calendar event as a SQLite row, with its list-valued members carried to the database
 * through comma-joined string properties. Title, MemberCount and Operation are marked Ignore and
 * are not stored. Clone builds a copy under a new ID with fresh lists. Update overwrites an
 * existing event's content from a newer one while keeping its identity fields. IsUpdated compares
 * the fields that decide whether two copies carry the same content. The Is* flags read EventType
 * and PublicType, and the hash code is taken from ID alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace ElteTo.Model
{
    /// <summary>
    /// スケジュール予定クラス（スケジュール）
    /// </summary>
    public class ScheduleEvent
    {
        /// <summary>
        /// 予定ID
        /// </summary>
        [PrimaryKey]
        public string ID { get; set; }
        /// <summary>
        /// 繰り返し予定が展開された場合に登録される予定ID.繰り返し予定の場合0になる
        /// </summary>
        public string ItemID { get; set; }

        /// <summary>
        /// 結果的に内包するアカウントID。アカウント情報は、複数のアクセス結果に別れ、そこに内包されるデータにアカウント情報が
        /// 有る場合があるため、どのアカウントからアクセスされた情報なのかが不明になる。
        /// 便宜上ここに上位層でアカウントIDを記憶する。
        /// </summary>
        public int AccountID { get; set; }

        /// <summary>
        /// サーバ側を示すフラグ(ULと同値)
        /// </summary>
        public ObtaviaServiceTypes ServiceTypes { get; set; }

        /// <summary>
        /// 更新、削除時に利用するURLが格納されています。
        /// </summary>
        public string NavigationUrl { get; set; }

        /// <summary>
        /// 予定タイトル（グループウェアではタイトルが設定されていない場合があるため、合成）
        /// </summary>
        [Ignore]
        public string Title { get { return (!string.IsNullOrWhiteSpace(Plan) && !string.IsNullOrWhiteSpace(Detail)) ? Plan + ":" + Detail : Plan + Detail; } }

        /// <summary>
        ///予定のバージョンを格納します。
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 予定の作成されたサーバを表す、サーバのURLが格納されています。（拡張用途）
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        ///予定の登録種別を表します。
        /// </summary>
        public ScheduleEventType EventType { get; set; }

        /// <summary>
        ///予定の公開種別を表します。デフォルト値は0になっています。
        /// </summary>
        /// <value>
        ///	<para>0 予定を公開します。</para>
        ///	<para>1 個人のみ公開します。</para>
        ///	<para>2 参加者のみ公開します。</para>
        /// </value>
        public SchedulePublicType PublicType { get; set; }

        /// <summary>
        ///予定の開始時刻を格納します。
        /// </summary>
        public string StartValue { get; set; }

        /// <summary>
        ///予定の終了時刻を格納します。
        /// </summary>
        public string EndValue { get; set; }

        /// <summary>
        /// These are kept apart from the StartValue and EndValue strings: nothing here derives one
        /// pair from the other, and Clone, Update and IsUpdated copy or compare each pair on its
        /// own.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>
        /// Both flags start false in the constructor and are carried over by Clone and Update and
        /// compared by IsUpdated.
        /// </summary>
        public bool AllDay { get; set; }
        public bool StartOnly { get; set; }
        /// <summary>
        ///予定の件名が格納されています。グループスケジュールではタイトルが入っていない場合があります。
        /// </summary>
        public string Plan { get; set; }
        /// <summary>
        ///予定の内容の格納されています。
        /// </summary>
        public string Detail { get; set; }
        /// <summary>
        ///備考欄。グループスケジュールでは本項目が存在しません。
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// These are public fields rather than properties, and the IDString properties below expose
        /// them as comma-joined text for database storage; MemberCount adds up the sizes of all
        /// three lists.
        /// </summary>
        public List<string> UserIDs = new List<string>();
        public List<string> OrganizaitonIDs = new List<string>();
        public List<string> FacilityIDs = new List<string>();

        /// <summary>
        /// Facilities has no string counterpart, and neither Clone nor Update carries it over, so
        /// it holds only what is put on this instance directly.
        /// </summary>
        public List<Facility> Facilities = new List<Facility>();

        /// <summary>
        /// 登録者・参加者のID部を抽出カンマ区切りで作成した文字列。
        /// DB登録できない',' 区切りのリストデータの登録対応に利用。
        /// </summary>
        public string UserIDString
        {
            // A null, empty or whitespace-only value gives an empty list; otherwise the text is
            // split on every comma without trimming, so "u1,,u2" yields three entries with an
            // empty one in the middle, and each entry counts in MemberCount.
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    UserIDs = new List<string>();
                else
                    UserIDs = value.Split(new char[] { ',' }).ToList();
            }
            // Joining with commas round-trips what the setter split, but an ID that itself
            // contains a comma comes back as two IDs after a save and load; an empty list gives
            // "", which the setter turns back into an empty list.
            get { return string.Join(",", UserIDs); }
        }
        /// <summary>
        /// 登録者・参加者の組織ID部を抽出カンマ区切りで作成した文字列。
        /// DB登録できないリストの組織ID部のDB登録に利用。
        /// </summary>
        public string OrganizationIDString
        {
            // Same split rule as UserIDString, applied to the organization list.
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    OrganizaitonIDs = new List<string>();
                else
                    OrganizaitonIDs = value.Split(new char[] { ',' }).ToList();
            }
            get { return string.Join(",", OrganizaitonIDs); }
        }

        /// <summary>
        /// 登録者・参加者の施設ID部を抽出カンマ区切りで作成した文字列
        /// DB登録できないリストの施設ID部のDB登録に利用。
        /// </summary>
        public string FacilityIDString
        {
            // Same split rule as UserIDString, applied to the facility list.
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    FacilityIDs = new List<string>();
                else
                    FacilityIDs = value.Split(new char[] { ',' }).ToList();
            }
            get { return string.Join(",", FacilityIDs); }
        }

        /// <summary>
        ///  <para>予定の繰り返し種別が格納されています。</para>
        ///  <para>0	予定に繰り返しがありません。</para>
        ///  <para>3	毎日</para>
        ///  <para>4	毎日(平日のみ)</para>
        ///  <para>5	毎週</para>
        ///  <para>6	毎月</para>
        ///  <para>8	毎年</para>
        /// </summary>
        public RepeatEventType RepeatType { get; set; }
        /// <summary>
        ///予定の繰り返し開始日付が格納されています。
        /// </summary>
        public DateTime RepeatStartDate { get; set; }
        /// <summary>
        ///予定の繰り返し終了日付が格納されています。
        /// </summary>
        public DateTime RepeatEndDate { get; set; }
        /// <summary>
        ///予定の繰り返し開始時間が格納されています。date() などの日付関数は用いないで処理してください。
        /// </summary>
        public DateTime RepeatStartTime { get; set; }
        /// <summary>
        ///予定の繰り返し終了時間が格納されています。date() などの日付関数は用いないで処理してください。
        /// </summary>
        public DateTime RepeatEndTime { get; set; }
        /// <summary>
        ///予定の繰り返しが月単位の場合の指定日付。例えば、毎月の場合は 25 のように日付が入ります。
        /// </summary>
        public int RepeatDayOfMonth { get; set; }
        /// <summary>
        ///予定の繰り返しが月単位の場合の曜日を表します。0(日曜日） - 6(土曜日）で値が入ります。
        /// </summary>
        public int RepeatDayOfWeek { get; set; }

        /// <summary>
        /// 削除イベントを設定した場合はここに設定した日付のイベントが抑制されます。
        /// </summary>
        public List<DateTime> ExclusiveDates = new List<DateTime>();

        /// <summary>
        /// 上記構成要素による予定イベントのコンストラクタ
        /// </summary>
        public ScheduleEvent()
        {
            Start = DateTime.MinValue; // SQLite利用の為DateTime.DefaultではなくMinValueを利用
            End = DateTime.MinValue;
            AllDay = false;
            StartOnly = false;
            // Each new instance starts as a Normal, Public event; Clone and Update then overwrite
            // both values from their source.
            EventType = ScheduleEventType.Normal;
            PublicType = SchedulePublicType.Public;
            // Operation is Ignore and is not copied by Clone, so every new instance, clones and
            // dummy events included, starts at Add.
            Operation = VersionOperation.Add;
        }

        /// <summary>
        /// 掲示板系でないイベントか
        /// </summary>
        public bool IsNormal { get { return EventType == ScheduleEventType.Normal; } }
        /// <summary>
        /// Each flag tests the single EventType value, so at most one of IsNormal, IsRepeat,
        /// IsTemporary and IsBanner is true, and a value outside these four leaves all of them
        /// false.
        /// </summary>
        public bool IsRepeat { get { return EventType == ScheduleEventType.Repeat; } }
        public bool IsTemporary { get { return EventType == ScheduleEventType.Temporary; } }
        public bool IsBanner { get { return EventType == ScheduleEventType.Banner; } }

        /// <summary>
        /// 予定が公開予定か
        /// </summary>
        public bool IsPublic { get { return PublicType == SchedulePublicType.Public; } }
        /// <summary>
        /// As with the event-type flags, each of these tests the single PublicType value, so at
        /// most one of IsPublic, IsPrivate and IsQualified is true.
        /// </summary>
        public bool IsPrivate { get { return PublicType == SchedulePublicType.Private; } }
        public bool IsQualified { get { return PublicType == SchedulePublicType.Qualified; } }

        /// <summary>
        /// カレンダーへの表示可否
        /// </summary>
        public bool IsVisible { get; set; }

        /// <summary>
        /// 繰り返しイベントの子イベントか
        /// </summary>
        public bool IsRepeatChild
        { get; set; }

        /// <summary>
        /// 通知日時
        /// </summary>
        public DateTime AlertTime { get; set; }

        /// <summary>
        /// Computed from the three list sizes and not stored; with UserIDString "u1,u2", no
        /// organizations and one facility, it gives 3.
        /// </summary>
        [Ignore]
        public int MemberCount { get { return UserIDs.Count + OrganizaitonIDs.Count + FacilityIDs.Count; } }

        /// <summary>
        /// グループウェアから提供された予定情報をすべて登録した場合はVersionOperation.Normalになる。
        /// 一部が未登録や未取得の場合は設定対象になる。
        /// </summary>
        [Ignore]
        public VersionOperation Operation { get; set; }

        /// <summary>
        /// 参加組織が設定できない由来のイベントをグループ別扱いにするために作成できるイベントスペーサー
        /// </summary>
        /// <returns></returns>
        public static ScheduleEvent CreateDummyEvent()
        {
            // The result carries only constructor defaults: a null ID, Normal, Public, Add,
            // MinValue start and end times, and empty lists.
            return new ScheduleEvent();
        }

        /// <summary>
        /// ディープコピー(クローン)を生成する
        /// </summary>
        /// <param name="newID">クローンに設定するIDを指定する。</param>
        /// <returns></returns>
        public ScheduleEvent Clone(string newID)
        {
            // The ID lists and ExclusiveDates get new list instances, so adding to or removing
            // from the clone's lists leaves the source untouched. Facilities, IsRepeatChild and
            // AlertTime are not set and keep their defaults, and Operation is reset to Add by the
            // constructor.
            ScheduleEvent item = new ScheduleEvent()
            {
                ID = newID,
                ItemID = this.ItemID,
                AccountID = this.AccountID,
                ServiceTypes = this.ServiceTypes,
                NavigationUrl = this.NavigationUrl,
                Version = this.Version,
                ServerName = this.ServerName,
                EventType = this.EventType,
                PublicType = this.PublicType,
                StartValue = this.StartValue,
                EndValue = this.EndValue,
                Start = this.Start,
                End = this.End,
                AllDay = this.AllDay,
                StartOnly = this.StartOnly,
                Plan = this.Plan,
                Detail = this.Detail,
                Description = this.Description,
                UserIDs = new List<string>(this.UserIDs),
                OrganizaitonIDs = new List<string>(this.OrganizaitonIDs),
                FacilityIDs = new List<string>(this.FacilityIDs),
                RepeatType = this.RepeatType,
                RepeatStartDate = this.RepeatStartDate,
                RepeatEndDate = this.RepeatEndDate,
                RepeatStartTime = this.RepeatStartTime,
                RepeatEndTime = this.RepeatEndTime,
                RepeatDayOfMonth = this.RepeatDayOfMonth,
                RepeatDayOfWeek = this.RepeatDayOfWeek,
                ExclusiveDates = new List<DateTime>(this.ExclusiveDates),
                IsVisible = this.IsVisible,
            };
            return item;
        }

        /// <summary>
        /// Copies the content fields of newItem onto this event and returns this for chaining. ID,
        /// ItemID, AccountID, IsVisible, IsRepeatChild, AlertTime, Operation and Facilities are
        /// left as they were, so the event keeps its identity and display state.
        /// </summary>
        public ScheduleEvent Update(ScheduleEvent newItem)
        {
            ServiceTypes = newItem.ServiceTypes;
            NavigationUrl = newItem.NavigationUrl;
            Version = newItem.Version;
            ServerName = newItem.ServerName;
            EventType = newItem.EventType;
            PublicType = newItem.PublicType;
            StartValue = newItem.StartValue;
            EndValue = newItem.EndValue;
            Start = newItem.Start;
            End = newItem.End;
            AllDay = newItem.AllDay;
            StartOnly = newItem.StartOnly;
            Plan = newItem.Plan;
            Detail = newItem.Detail;
            Description = newItem.Description;
            // Unlike Clone, these four list assignments share references, so after the call this
            // event and newItem hold the same list objects, and an edit through either shows in
            // both.
            UserIDs = newItem.UserIDs;
            OrganizaitonIDs = newItem.OrganizaitonIDs;
            FacilityIDs = newItem.FacilityIDs;
            RepeatType = newItem.RepeatType;
            RepeatStartDate = newItem.RepeatStartDate;
            RepeatEndDate = newItem.RepeatEndDate;
            RepeatStartTime = newItem.RepeatStartTime;
            RepeatEndTime = newItem.RepeatEndTime;
            RepeatDayOfMonth = newItem.RepeatDayOfMonth;
            RepeatDayOfWeek = newItem.RepeatDayOfWeek;
            ExclusiveDates = newItem.ExclusiveDates;
            return this;
        }

        /// <summary>
        /// 内容が同一であるか確認する
        /// </summary>
        /// <param name="newItem"></param>
        /// <returns></returns>
        public bool IsUpdated(ScheduleEvent newItem)
        {
            // Returns true only when every listed field is equal, which means the two copies match
            // in content; Version, ServerName, the Repeat fields, ExclusiveDates and IsVisible are
            // not compared. The lists are compared as joined strings, so order matters: ["a","b"]
            // against ["b","a"] gives "a,b" against "b,a", which is false. ["a,b"] and ["a","b"]
            // both give "a,b", which is true.
            return
            (
                    (ID == newItem.ID) &&
                    (ItemID == newItem.ItemID) &&
                    (AccountID == newItem.AccountID) &&
                    (ServiceTypes == newItem.ServiceTypes) &&
                    (EventType == newItem.EventType) &&
                    (PublicType == newItem.PublicType) &&
                    (StartValue == newItem.StartValue) &&
                    (EndValue == newItem.EndValue) &&
                    (Start == newItem.Start) &&
                    (End == newItem.End) &&
                    (AllDay == newItem.AllDay) &&
                    (StartOnly == newItem.StartOnly) &&
                    (Plan == newItem.Plan) &&
                    (Detail == newItem.Detail) &&
                    (Description == newItem.Description) &&
                    (UserIDString == newItem.UserIDString) &&
                    (FacilityIDString == newItem.FacilityIDString) &&
                    (OrganizationIDString == newItem.OrganizationIDString) &&
                    (NavigationUrl == newItem.NavigationUrl)
            );
        }

        #region override
        /// <summary>
        /// Events with the same ID hash alike whatever their content; ID must be set, because a
        /// null ID makes this call throw NullReferenceException.
        /// </summary>
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
        #endregion
    }
}
