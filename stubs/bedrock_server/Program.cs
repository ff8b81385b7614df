// Stand-in for the game server (bedrock_server.exe): not the real server, only a console program
// that the log viewer can start, send commands to and stop.
Console.WriteLine("Stand-in server started");

string? line;
while ((line = Console.ReadLine()) != null)
{
  var cmd = line.Trim();
  if (cmd == "stop")
  {
    Console.WriteLine("Stopping stand-in server");
    return 0;
  }
  Console.WriteLine($"Command received: {cmd}");
}
return 0;
