// Stand-in for the Revit process: starts the add-in and keeps it running until stdin closes
// or Ctrl-C. A line "dialog <id> [message]" on stdin shows a dialog as Revit would.
using RevitHost;

var host = Host.Start();
Console.Error.WriteLine("[host] running; close stdin or press Ctrl-C to stop");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
new Thread(() =>
{
    string? line;
    while ((line = Console.In.ReadLine()) != null)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && parts[0] == "dialog")
            Console.Error.WriteLine($"[host] dialog '{parts[1]}' answered: {host.RaiseDialog(parts[1], parts.Length > 2 ? parts[2] : null)?.ToString() ?? "not answered"}");
    }
    stop.Set();
}) { IsBackground = true }.Start();
stop.Wait();
host.Stop();
