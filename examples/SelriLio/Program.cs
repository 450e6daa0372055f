// Example: a card session through a reader paired with DalteRo.
// Usage: SelriLioExample NAME KEYTYPE APDU-HEX
using System;
using SelriLio;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: SelriLioExample NAME KEYTYPE APDU-HEX");
            return 2;
        }
        BTConfigManager manager = BTConfigManager.GetIstance();
        manager.connectToPairedDevice(args[0], (api_key_t)int.Parse(args[1]));
        ATR atr = manager.PowerOn();
        Console.WriteLine("ATR: " + atr);
        byte[] answer = manager.sendAPDU(args[2].StringToByteArray());
        Console.WriteLine("Answer: " + answer.ByteArrayToString());
        manager.PowerOff();
        manager.Disconnect();
        return 0;
    }
}
