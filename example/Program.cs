using System;
using System.IO;
using System.Linq;
using SecsGem.Core;
using SecsGem.Core.EnumData;
using SecsGem.Core.ItemModel;
using SecsGem.Hsms.Core;

// An equipment program: loads equipment.xml, listens for the host on 127.0.0.1 (port: first argument, 5000)
// and reads one command a line.
int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
SecsGemEquipment equipment = new SecsGemEquipment(Path.Combine(AppContext.BaseDirectory, "equipment.xml"));
equipment.OnConnection += (sender, ip) => Console.WriteLine($"host connected: {ip}");
equipment.OnDisConnection += (sender, ip) => Console.WriteLine($"host disconnected: {ip}");
equipment.OnCommunicationStateChanged += (sender, state) => Console.WriteLine($"communication state: {state}");
equipment.OnMessageTriggerEvent += msg =>
{
    Console.WriteLine("host message: " + SmlSerializationUtil.SerializeItemToString(msg));
    // Only S2F41 is answered here, and only for it does the handler return true.
    // CreateReplyMessage turns the request header into S2F42 with the same device id and
    // transaction id. The empty inner list carries no parameter acknowledgements.
    if (msg.Header.Stream == 2 && msg.Header.Function == 41)
    {
        // host command acknowledged: HCACK 0
        equipment.SendMessage(SecsReplyMessageFactory.CreateReplyMessage(msg.Header, Item.L(new Item(ItemType.B, new byte[] { 0 }), Item.L())));
        return true;
    }
    return false;
};
equipment.Init("Example");
equipment.InitEquipmentConstantValue("MaxTemperature", 300, "300", "500", "0");
equipment.InitEquipmentConstantValue("IdleTimeout", 60, "60", "3600", "1");
equipment.Start(new NetOptions { IpAddress = "127.0.0.1", Port = port }, 0);
Console.WriteLine($"listening on 127.0.0.1:{port}");
Console.WriteLine("commands: sv NAME VALUE | dv NAME VALUE | ec NAME VALUE | alarm NAME | clear NAME | event NAME [DV=VALUE ...] | online | spool on|off | quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries collapses repeated spaces, so a blank line gives a null command and is
    // ignored. A known command with the wrong number of words falls through to the unknown-command
    // message.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string command = words.FirstOrDefault();
    if (command == "quit")
    {
        break;
    }
    else if (command == "sv" && words.Length == 3)
    {
        equipment.SetStatusVariableValue(words[1], words[2]);
    }
    else if (command == "dv" && words.Length == 3)
    {
        equipment.SetDataVariableValue(words[1], words[2]);
    }
    else if (command == "ec" && words.Length == 3)
    {
        equipment.SetEquipmentConstantValue(words[1], words[2]);
    }
    else if (command == "alarm" && words.Length == 2)
    {
        equipment.NotifyAlarm(words[1]);
    }
    else if (command == "clear" && words.Length == 2)
    {
        equipment.ResumeAlarm(words[1]);
    }
    else if (command == "event" && words.Length >= 2)
    {
        // Each extra word is split at its first '=' only. "T=1=2" gives T with the value "1=2", a
        // word without '=' gives an empty value, and a repeated name makes ToDictionary throw,
        // which nothing here catches.
        equipment.NotifyEvent(words[1], words.Skip(2).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""), null);
    }
    else if (command == "online")
    {
        equipment.Online();
    }
    else if (command == "spool" && words.Length == 2)
    {
        // Any second word other than "on" turns spooling off.
        if (words[1] == "on")
        {
            equipment.EnableSpooling();
        }
        else
        {
            equipment.DisableSpooling();
        }
    }
    else if (command != null)
    {
        Console.WriteLine("unknown command: " + line);
    }
}
// Reached both on quit and when standard input ends.
equipment.Stop();
