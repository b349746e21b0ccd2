/*
 * Reads options and steps from the command line, boots a GameHost and prints its state and main
 * menu. It then runs each step in order, echoing it, and prints the state after it, adding the
 * pause menu or the main menu for the kinds of steps that change them.
 */
using LanmevelHost;

// Usage: LanmevelHost [--config FILE] [--lobbies FILE] [--region R] [--timezone TZ]
//                     [--steam LOCATION] [--offline] [--locale CODE] [STEP ...]
var options = new HostOptions();
var steps = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        // An option given last with no value makes args[++i] throw, which ends the run.
        case "--config": options.ConfigFile = args[++i]; break;
        case "--lobbies": options.LobbiesFile = args[++i]; break;
        case "--region": options.Region = args[++i]; break;
        case "--timezone": options.TimeZone = args[++i]; break;
        case "--steam": options.SteamLocation = args[++i]; break;
        case "--offline": options.Offline = true; break;
        case "--locale": options.Locale = args[++i]; break;
        // Every argument that is not a known option is kept as a step, in the order given.
        default: steps.Add(args[i]); break;
    }
}

var host = new GameHost();
host.Boot(options);
Console.Write(host.DescribeState());
Console.Write(host.DescribeMainMenu());
foreach (string step in steps)
{
    Console.WriteLine();
    Console.WriteLine("> " + step);
    host.RunStep(step);
    Console.Write(host.DescribeState());
    // The kind is the text before the first colon, so "resize:1280x720" counts as "resize".
    string kind = step.Split(':')[0];
    if (kind is "pause" or "resize" or "locale")
    {
        Console.Write(host.DescribePauseMenu());
    }

    if (kind is "locale" or "exit")
    {
        Console.Write(host.DescribeMainMenu());
    }
}
