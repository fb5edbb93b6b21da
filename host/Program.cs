// The start: plays the phone's part (MainActivity). It starts the Xamarin.Forms stand-in as Android,
// hands App the sound player, creates App with a phone's display density and font scale, then reads
// the user's commands, one a line, runs each on the main thread and prints the screen.
using System;
using System.Text.RegularExpressions;
using Plugin.BLE;
using TopSpinApp;
using Xamarin.Forms;

Phone.Start("Android");
App.CreateAudioPlayer = () => new SpeakerAndScreen();
Phone.Run(() => new App(420, 1));
Print(null);

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    string said;
    int number = 0, revolutions = 0;
    switch (words[0])
    {
        case "quit":
            return;
        case "show":
            said = null;
            break;
        case "tap" when words.Length > 1:
            said = Phone.Tap(Rest(line, 1));
            break;
        case "pick" when words.Length > 2:
            said = Phone.Pick(words[1], Rest(line, 2));
            break;
        case "type" when words.Length > 1:
            said = Phone.Type(words[1], Rest(line, 2));
            break;
        case "answer" when words.Length > 1:
            said = Phone.Answer(Rest(line, 1));
            break;
        case "back":
            said = Phone.Back();
            break;
        case "helmet" when words.Length == 3 && words[1] == "off":
            said = Helmets.SwitchOff(words[2]);
            break;
        case "helmet" when words.Length > 2 && words.Length < 5 && words[1] == "on" && (words.Length == 3 || int.TryParse(words[3].TrimEnd('%'), out number)):
            said = Helmets.SwitchOn(words[2], words.Length == 4 ? number : null);
            break;
        case "spin" when words.Length == 4 && (words[1] == "cw" || words[1] == "ccw") && int.TryParse(words[2], out number) && int.TryParse(words[3], out revolutions):
            said = Helmets.Spin(words[1] == "cw", number, revolutions);
            break;
        default:
            said = "Commands: show | tap <target> | pick <target> <value> | type <target> <text> | answer <button> | back"
                + " | helmet on <serial> [battery%] | helmet off <serial> | spin cw|ccw <rpm> <revolutions> | quit";
            break;
    }
    Print(said);
}

// The words of the line after the first n.
static string Rest(string line, int n)
{
    return Regex.Match(line, @"^\s*(?:\S+\s+){" + n + @"}(.*)$").Groups[1].Value.Trim();
}

static void Print(string said)
{
    if (said != null)
    {
        Console.WriteLine(said);
    }
    Console.WriteLine("=== screen ===");
    Console.WriteLine(Phone.Screen());
    if (SpeakerAndScreen.KeptOn)
    {
        Console.WriteLine("(the screen is kept on)");
    }
    Console.WriteLine("=== end ===");
}
