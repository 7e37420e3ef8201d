// Stand-in for the MAUI Windows host: reads one command a line and prints the page after each.
using WindowsHost;

var host = Host.Start();
Console.Write(host.Render());
while (Console.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    Console.WriteLine($"> {line}");
    Console.Write(host.Execute(line));
}
