// Example: logs in to an Obtavia server through ElteTo and syncs the user's schedule and notifications twice.
// usage: ElteTo.Example <server address> <SOAP|REST> <service type> <user> <password>
using System;
using System.Linq;
using ElteTo.Model;
using ElteTo.Service;
using ElteTo.Service.RESTConnector;

// Parses five command-line arguments into an account, prints the library's static connection
// errors and traces, logs in, then fetches the schedule and notifications for a window around
// today. A REST connector also marks the first notification read and prints the server version and
// facilities. Both requests are then repeated with the previous results passed in, and the output
// is printed under "changes" headings. The exit code is 2 for bad usage, 1 for a failed login and
// 0 otherwise.
if (args.Length != 5)
{
    Console.Error.WriteLine("usage: ElteTo.Example <server address> <SOAP|REST> <Office|OfficeCloud|Garoon|GaroonCloud|GaroonDBDistributed> <user> <password>");
    return 2;
}

// args[2] (service type) comes before args[1] (API type) here; Enum.Parse ignores case and throws
// on any unknown name.
var account = new DummyAccount(args[0], Enum.Parse<ObtaviaServiceTypes>(args[2], true), Enum.Parse<ObtaviaAPITypes>(args[1], true),
    args[3], args[4], ObtaviaAuthTypes.Form, "", "");
// The handlers are attached before the connector is created, so anything raised during Login is
// printed too.
ElteTo.Service.ElteTo.ConnectionError += (s, e) => Console.WriteLine(e.IsErrorCleared
    ? $"[error cleared] {e.ErrorCode}" : $"[error] {e.ErrorCode} {e.ErrorCaption} {e.ErrorDetail}");
ElteTo.Service.ElteTo.ConnectionTrace += (s, e) => Console.WriteLine($"[trace] {e.Message}");

var connector = ServiceConnectorFactory.CreateConnector(account);
if (!await connector.Login())
{
    Console.WriteLine("Login failed.");
    return 1;
}
Console.WriteLine("Logged in.");

// The window runs from local midnight one year ago to one year ahead.
var from = DateTime.Today.AddYears(-1);
var to = DateTime.Today.AddYears(1);
var schedule = await connector.RequestSchedule(from, to);
Console.WriteLine("Schedule:");
PrintSchedule(schedule);
var notifications = await connector.RequestNotification(from, to);
Console.WriteLine("Notifications:");
PrintNotifications(notifications);

if (connector is ObtaviaRestConnector rest)
{
    // A null lookup or an empty result skips marking anything read.
    var first = notifications?.SelectMany(g => g).FirstOrDefault();
    if (first != null)
    {
        Console.WriteLine($"Marked read \"{first.Subject}\": {await connector.RequestNotificationAsRead(first)}");
    }
    Console.WriteLine($"Server version: {await connector.RequestBaseVersion()}");
    foreach (var facility in rest.Facilities)
    {
        Console.WriteLine($"Facility {facility.id}: {facility.name}");
    }
}

Console.WriteLine("Schedule changes:");
// The first results are flattened into a list for the repeat request; a null lookup passes null.
PrintSchedule(await connector.RequestSchedule(from, to, schedule?.SelectMany(g => g).ToList()));
Console.WriteLine("Notification changes:");
PrintNotifications(await connector.RequestNotification(from, to, notifications?.SelectMany(g => g).ToList()));
return 0;

static void PrintSchedule(ILookup<VersionOperation, ScheduleEvent> items)
{
    // A null lookup prints nothing, and events whose IsVisible is false are skipped.
    foreach (var e in (items?.SelectMany(g => g) ?? Enumerable.Empty<ScheduleEvent>()).Where(e => e.IsVisible))
    {
        var facilities = string.Join(", ", e.Facilities.Select(f => f.name));
        // The operation is left-padded to six characters; TrimEnd removes the trailing space when
        // there are no facilities.
        Console.WriteLine($"  {e.Operation,-6} {e.Start:yyyy-MM-dd HH:mm} - {e.End:yyyy-MM-dd HH:mm} {e.Title} {facilities}".TrimEnd());
    }
}

static void PrintNotifications(ILookup<VersionOperation, NotificationItem> items)
{
    foreach (var n in items?.SelectMany(g => g) ?? Enumerable.Empty<NotificationItem>())
    {
        Console.WriteLine($"  {n.Status,-6} {n.ModuleID,-10} {n.ReceiveAt:yyyy-MM-dd HH:mm} {n.Subject} {n.SubjectUrl}".TrimEnd());
    }
}
