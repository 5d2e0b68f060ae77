// The phone host: starts the app on the phone stand-ins and plays the phone's screen as text.
// Usage: dotnet run --project examples/PhoneHost -- <data folder>
// It reads one command a line from standard input ("help" lists them) and prints the screen after each.
using PhoneHost;

var dataFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "phonehost");
var phone = await Phone.StartAsync(dataFolder);
Console.WriteLine(phone.Render());
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#'))
        continue;
    if (line == "quit")
        break;
    Console.WriteLine($"> {line}");
    Console.WriteLine(await phone.ExecuteAsync(line));
}
