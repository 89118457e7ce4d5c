// Stand-in for the robot controller (a device, not rebuilt). It runs on the far end of a socat
// pseudo-terminal and answers on its standard input and output:
// - packets in the 2.0 format (FF FF FD 00, ID, length, instruction, parameters, CRC-16; no byte
//   stuffing): ping, broadcast ping, read, write, sync read and sync write, for its servos and for
//   itself as ID 200. Each ID has a register table: model number at 0, firmware at 2, torque at 24,
//   goal position at 30 and speed at 32 (servos); at ID 200 the word at 66 plays page 2 (2, answered
//   with the text "MTN"), stops (-1) or exits (0) the motion, and 100..151 hold 26 joint offsets.
// - text lines (the string commander's): "Info" gets "NAME FIRMWARE" and a line of "id:model"
//   entries (model in three digits); "Get" gets the pose line, 26 slots by ID of the goal position or
//   "----" for an ID without a servo; "go" with 26 such slots sets the goals given and gets the pose
//   line; "on IDS" / "off IDS" set the torque and get the pose line; "OSet ID VALUE" sets an offset and
//   "OGet" gets the offsets line (26 slots); "play 2" plays page 2, ESC (one byte) stops and an
//   empty line exits the motion. Packets and text share the same servos, offsets and torque.
// - "CM9X" enters the bootloader: an empty line gets the prompt ">", "ld ADDRESS LENGTH" (hex) gets
//   "Ready..", then LENGTH bytes and a checksum byte (their sum's low byte) get "Success" or
//   "Error"; "go" leaves the bootloader.
// Settings: controller.settings beside it, or the file given as first argument, and key=value
// arguments; see that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class Program
{
    private const int ControllerId = 200;
    private static readonly Dictionary<int, byte[]> tables = new Dictionary<int, byte[]>();
    private static readonly Dictionary<string, string> settings = new Dictionary<string, string>();
    private static readonly Stream output = Console.OpenStandardOutput();
    private static readonly List<byte> input = new List<byte>();
    private static bool bootloader;
    private static int uploadLength = -1;

    public static void Main(string[] args)
    {
        string file = args.Length > 0 && !args[0].Contains("=") ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "controller.settings");
        foreach (string line in File.ReadAllLines(file).Concat(args).Where(l => l.Contains("=") && !l.StartsWith("#")))
        {
            settings[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }
        AddDevice(ControllerId, int.Parse(settings["model"]));
        foreach (string servo in settings["servos"].Split(','))
        {
            string[] idAndModel = servo.Split(':');
            AddDevice(int.Parse(idAndModel[0]), int.Parse(idAndModel[1]));
            SetWord(int.Parse(idAndModel[0]), 30, 512);
        }
        Stream stream = Console.OpenStandardInput();
        int read;
        while ((read = stream.ReadByte()) >= 0)
        {
            Take((byte)read);
        }
    }

    private static void AddDevice(int id, int model)
    {
        tables[id] = new byte[256];
        SetWord(id, 0, model);
        tables[id][2] = byte.Parse(settings["firmware"]);
    }

    private static void SetWord(int id, int address, int value)
    {
        tables[id][address] = (byte)(value & 0xFF);
        tables[id][address + 1] = (byte)((value >> 8) & 0xFF);
    }

    private static void Take(byte value)
    {
        input.Add(value);
        int count = input.Count;
        if (uploadLength >= 0)
        {
            if (count == uploadLength + 1)
            {
                int sum = input.Take(uploadLength).Sum(b => b) & 0xFF;
                Send(settings["upload"] == "accept" && sum == input[uploadLength] ? "Success\r\n" : "Error\r\n");
                uploadLength = -1;
                input.Clear();
            }
        }
        else if (count >= 4 && input[count - 4] == 0xFF && input[count - 3] == 0xFF && input[count - 2] == 0xFD && input[count - 1] == 0x00)
        {
            // A packet starts: text before it is dropped.
            input.RemoveRange(0, count - 4);
        }
        else if (count >= 7 && input[0] == 0xFF && input[2] == 0xFD)
        {
            if (count == 7 + (input[5] | input[6] << 8))
            {
                Packet(input.ToArray());
                input.Clear();
            }
        }
        else if (value == 0x1B && input[0] != 0xFF)
        {
            SetWord(ControllerId, 66, 0xFFFF);
            input.Clear();
        }
        else if (Encoding.ASCII.GetString(input.ToArray()).EndsWith("CM9X"))
        {
            bootloader = true;
            input.Clear();
        }
        else if (value == '\n' && input[0] != 0xFF)
        {
            Text(Encoding.ASCII.GetString(input.ToArray()).Trim());
            input.Clear();
        }
    }

    private static void Text(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (bootloader)
        {
            if (line.Length == 0) Send("\r\n>");
            else if (words[0] == "ld") { uploadLength = Convert.ToInt32(words[2], 16); Send("Ready..\r\n"); }
            else if (words[0] == "go") bootloader = false;
            return;
        }
        IEnumerable<int> servos = tables.Keys.Where(id => id != ControllerId).OrderBy(id => id);
        switch (words.Length == 0 ? "" : words[0])
        {
            case "Info":
                Send(settings["name"] + " " + settings["firmware"] + "\r\n" + string.Join(" ", servos.Select(id => id + ":" + Word(id, 0).ToString("000")).ToArray()) + "\r\n");
                break;
            case "go":
                for (int id = 0; id < 26 && id + 1 < words.Length; id++)
                {
                    if (words[id + 1] != "----" && tables.ContainsKey(id)) SetWord(id, 30, int.Parse(words[id + 1]));
                }
                goto case "Get";
            case "on":
            case "off":
                foreach (int id in words.Skip(1).Select(int.Parse).Where(tables.ContainsKey)) tables[id][24] = (byte)(words[0] == "on" ? 1 : 0);
                goto case "Get";
            case "Get":
                Send(Slots(id => tables.ContainsKey(id) ? Word(id, 30).ToString() : "----"));
                break;
            case "OSet":
                SetWord(ControllerId, 100 + 2 * int.Parse(words[1]), int.Parse(words[2]));
                goto case "OGet";
            case "OGet":
                Send(Slots(id => Word(ControllerId, 100 + 2 * id).ToString()));
                break;
            case "play":
                SetWord(ControllerId, 66, int.Parse(words[1]));
                break;
            case "":
                SetWord(ControllerId, 66, 0);
                break;
        }
    }

    private static int Word(int id, int address)
    {
        return tables[id][address] | tables[id][address + 1] << 8;
    }

    private static string Slots(Func<int, string> slot)
    {
        return string.Join(" ", Enumerable.Range(0, 26).Select(slot).ToArray()) + "\r\n";
    }

    private static void Packet(byte[] packet)
    {
        int crc = Crc16(packet, packet.Length - 2);
        if (packet[packet.Length - 2] != (crc & 0xFF) || packet[packet.Length - 1] != crc >> 8)
        {
            return;
        }
        int id = packet[4];
        byte[] parameters = packet.Skip(8).Take(packet.Length - 10).ToArray();
        int address = parameters.Length >= 2 ? parameters[0] | parameters[1] << 8 : 0;
        int length = parameters.Length >= 4 ? parameters[2] | parameters[3] << 8 : 0;
        switch (packet[7])
        {
            case 0x01:
                foreach (int device in tables.Keys.Where(d => id == 0xFE || d == id).OrderBy(d => d))
                {
                    Status(device, tables[device].Take(3).ToArray());
                }
                break;
            case 0x02:
                if (tables.ContainsKey(id)) Status(id, tables[id].Skip(address).Take(length).ToArray());
                break;
            case 0x03:
                if (!tables.ContainsKey(id)) break;
                Array.Copy(parameters, 2, tables[id], address, parameters.Length - 2);
                Status(id, new byte[0]);
                if (id == ControllerId && address == 66 && tables[id][66] == 2) Send("MTN\r\n");
                break;
            case 0x82:
                foreach (int device in parameters.Skip(4).Select(b => (int)b).Where(tables.ContainsKey))
                {
                    Status(device, tables[device].Skip(address).Take(length).ToArray());
                }
                break;
            case 0x83:
                for (int at = 4; at + length < parameters.Length; at += length + 1)
                {
                    if (tables.ContainsKey(parameters[at])) Array.Copy(parameters, at + 1, tables[parameters[at]], address, length);
                }
                break;
        }
    }

    private static void Status(int id, byte[] parameters)
    {
        int length = parameters.Length + 4;
        byte[] packet = new byte[] { 0xFF, 0xFF, 0xFD, 0x00, (byte)id, (byte)(length & 0xFF), (byte)(length >> 8), 0x55, 0x00 }.Concat(parameters).Concat(new byte[2]).ToArray();
        int crc = Crc16(packet, packet.Length - 2);
        packet[packet.Length - 2] = (byte)(crc & 0xFF);
        packet[packet.Length - 1] = (byte)(crc >> 8);
        output.Write(packet, 0, packet.Length);
        output.Flush();
    }

    private static void Send(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
        output.Flush();
    }

    private static int Crc16(byte[] data, int count)
    {
        int crc = 0;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i] << 8;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
        }
        return crc;
    }
}
