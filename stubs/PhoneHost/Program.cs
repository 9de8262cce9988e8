// Stands in for the phone platform, which this machine lacks: the app on a "phone" driven by text
// commands on stdin, printing the screen after each one.
using System.Globalization;

namespace WelriNix.Maui.Student.PhoneHost;

static class Program
{
    const string Help = "commands: tap TEXT | type TEXT | width N | back | offline | online | quit (a pending dialog takes the next line as its answer)";

    static async Task Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var width = double.Parse(Option("--width") ?? "1200", CultureInfo.InvariantCulture);

        await using var phone = await Phone.StartAsync(Option("--data"), Option("--student"), width, Console.Out);
        Console.Write(phone.Screen());
        while (Console.ReadLine() is { } line)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            if (Console.IsInputRedirected) Console.WriteLine($"\n> {line}");
            var (command, text) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..].Trim()) : (line, "");
            try
            {
                if (phone.Dialog != null) await phone.AnswerAsync(line);
                else switch (command.ToLowerInvariant())
                {
                    case "quit": return;
                    case "tap": await phone.TapAsync(text); break;
                    case "type": await phone.TypeAsync(text); break;
                    case "width" when double.TryParse(text, CultureInfo.InvariantCulture, out var w) && w > 0: await phone.SetWidthAsync(w); break;
                    case "back": await phone.BackAsync(); break;
                    case "offline": await phone.SetOnlineAsync(false); break;
                    case "online": await phone.SetOnlineAsync(true); break;
                    default: Console.WriteLine(Help); continue;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                Console.WriteLine("! " + ex.Message.Split('\n')[0]);
            }
            Console.Write(phone.Screen());
        }
    }
}
