// Starts the host: the settings folder is the first argument (default BepInEx/config), then one
// command a line from standard input, each printing the screen after its frame.
string configPath = args.Length > 0 ? args[0] : System.IO.Path.Combine("BepInEx", "config");
var host = new Host(configPath);
System.Console.Write(host.Screen());
string line;
while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
{
    System.Console.WriteLine("$ " + line);
    System.Console.Write(host.Run(line));
}
