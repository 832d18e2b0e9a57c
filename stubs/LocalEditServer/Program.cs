// Runs the /local-edit stand-in: dotnet run --project stubs/LocalEditServer -- [port]
using LocalEditServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 8787;
using var stub = new LocalEditStub(port);
stub.Files["report.txt"] = new LocalEditStub.StoredFile { Content = "hello from the stand-in\n"u8.ToArray() };
stub.Tickets["alice-ticket"] = "alice";
stub.Tickets["bob-ticket"] = "bob";
stub.Start();
Console.WriteLine($"local-edit stand-in on {stub.BaseUrl}; file {stub.FileUrl("report.txt")}; tickets alice-ticket, bob-ticket");
Console.WriteLine("POST /open body: {\"file_url\":\"" + stub.FileUrl("report.txt") + "\",\"token\":\"alice-ticket\"}");
await Task.Delay(Timeout.Infinite);
