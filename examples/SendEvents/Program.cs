// Example caller of QuareFen.GA4Analytics: sends the events named on the command line.
// Usage: dotnet run --project examples/SendEvents -- <app-data-folder> <measurement-id> <api-secret> <client-id>
//            [--debug] [--blocking] <event>[,<param>=<value>...]...
using System.Globalization;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.GA4Analytics;
using QuareFen.GA4Analytics.Constants;

// Options are the arguments that start with "--", wherever they appear. Except is a set
// difference, so the remaining positional arguments keep their order but repeats collapse: an
// event spec given twice is sent only once.
string[] options = args.Where(a => a.StartsWith("--")).ToArray();
string[] positional = args.Except(options).ToArray();
// Four fixed positional arguments plus at least one event spec are needed, so fewer than five
// exits with code 2 before anything is sent.
if (positional.Length < 5)
{
    Console.Error.WriteLine(
        "usage: SendEvents <app-data-folder> <measurement-id> <api-secret> <client-id> [--debug] [--blocking] <event>[,<param>=<value>...]...");
    return 2;
}

var config = new TransportConfig(positional[1], positional[2], debug: options.Contains("--debug"));
EventRequest.Factory factory = new EventRequest.Factory.FactoryBuilder()
    .SetClientId(positional[3])
    .AddUserProperty(UserProp.OS, Environment.OSVersion.Platform.ToString())
    .AddUserProperty(UserProp.OSVersion, Environment.OSVersion.Version.ToString())
    .AddUserProperty(UserProp.Language, CultureInfo.CurrentCulture.TwoLetterISOLanguageName)
    .Build();
// Every positional argument from index 4 on is an event spec. Each one becomes its own request
// through the factory built above with the client id and the three user properties.
List<EventRequest> requests = positional.Skip(4).Select(spec => factory.Build(ParseEvent(spec))).ToList();

// With --blocking, each request is sent in turn with a 5-second timeout. A failure is counted and
// printed without stopping the remaining sends.
if (options.Contains("--blocking"))
{
    int failures = 0;
    var sender = new BlockingEventSender();
    foreach (EventRequest request in requests)
    {
        try
        {
            sender.Send(request, config, TimeSpan.FromSeconds(5));
            Console.WriteLine($"Sent '{request.Events[0].Name}'.");
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine($"Failed to send '{request.Events[0].Name}': {ex.Message}");
        }
    }

    // Any failed send gives exit code 1, for example 1 failure out of 3 requests.
    return failures == 0 ? 0 : 1;
}

using (var service = new AnalyticsService(positional[0], new ConsoleLogger(), networkMonitor: null))
{
    foreach (EventRequest request in requests)
        service.SendEvent(request, config);

    // Give the background sender a moment before shutting down.
    Thread.Sleep(TimeSpan.FromSeconds(1));
}

return 0;

// "<event>,<param>=<value>,...": whole numbers are sent as numbers, true or false as a bool, the rest as a string.
static Event ParseEvent(string spec)
{
    // For example, "level_up,level=-3,boss=true,zone=ice" gives level as the long -3, boss as the
    // bool true and zone as the string "ice".
    string[] parts = spec.Split(',');
    var builder = new Event.Builder(parts[0]);
    foreach (string[] pair in parts.Skip(1).Select(p => p.Split('=', 2)))
    {
        // A parameter written without "=" gets an empty string. Splitting at the first "=" only
        // keeps any later "=" inside the value.
        string value = pair.Length > 1 ? pair[1] : string.Empty;
        // Only a leading sign is allowed, so "1.5" or " 7" stays a string. Numbers are tried
        // before booleans.
        if (long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long number))
            builder.SetParameter(pair[0], number);
        else if (bool.TryParse(value, out bool flag))
            builder.SetParameter(pair[0], flag);
        else
            builder.SetParameter(pair[0], value);
    }

    return builder.Build();
}

/// <summary>
/// Both levels go to standard output, not standard error.
/// </summary>
internal sealed class ConsoleLogger : ILogger
{
    public void LogError(string message) => Console.WriteLine($"error: {message}");

    public void LogInfo(string message) => Console.WriteLine($"info: {message}");
}
