// Stands in for the phone: loads the app, creates its [Application] class, starts its MainLauncher activity,
// then reads one command a line from stdin and prints the screen after each (see Help below).
using System.Reflection;
using Android.StandIn;

const string Help = """
	commands: show | tap ID | doubletap ID | type ID TEXT | ime ID [Done|Next|Search] | check ID [on|off] | select ID N | item ID N
	          | menu ID (options or drawer item; "home" = Up) | back | scroll ID [PIXELS] | wait SECONDS
	          | dialog BUTTON | permissions grant|deny | help | quit
	ID is a Resource.Id name; ID/N is item N of a list, ID/N/CHILD a view inside it (#K: its K-th child).
	""";

var folder = args.FirstOrDefault(a => !a.StartsWith('-')) ?? Environment.GetEnvironmentVariable("DEVICE_FOLDER") ?? "device-data";
Host.Verbose = args.Contains("-v");

// The app is the BooruNav assembly this program references.
var app = Assembly.Load("BooruNav");
Host.Start(app, folder);
Console.Write(Host.Screen());
// A prompt after each screen, so that a program typing the commands knows the screen is whole.
Console.WriteLine("ready>");

string line;
while ((line = Console.ReadLine()) != null)
{
	line = line.Trim();
	if (line == "quit") break;
	if (line == "help") { Console.WriteLine(Help); continue; }
	if (line.Length == 0 || line.StartsWith('#')) continue;
	Console.WriteLine("> " + line);
	Console.Write(Host.Execute(line));
	Console.WriteLine("ready>");
}
Host.Stop();
