// Example: the PC/SC caller's part over the readers paired with DalteRo under a key type.
// Usage: eExample KEYTYPE APDU-HEX
using System;
using SelriLio;

class Program
{
    static unsafe int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: eExample KEYTYPE APDU-HEX");
            return 2;
        }
        // Set before any reader is built, because BLEReader's constructor copies api_key_type into
        // its authorization key.
        CSCardContext.api_key_type = (api_key_t)int.Parse(args[0]);
        using (CSCardContext context = new CSCardContext())
        {
            CSCardReader reader = context.getFirstReader();
            if (reader == null)
            {
                Console.Error.WriteLine("no reader paired under key type " + args[0]);
                return 1;
            }
            Console.WriteLine("Reader: " + reader.GetName());
            reader.startup();
            reader.powerCard();
            // Zeroing makes dwCurrentState 0. getStatus then always adds SCARD_STATE_CHANGED,
            // since its event state is at least EMPTY.
            SCARD_READERSTATEA state = default;
            reader.getStatus(&state);
            byte* raw = (byte*)&state;
            // Offsets 24 and 28 are cbAtr and rgbAtr in the 64-bit SCARD_READERSTATE layout that
            // BLEReader uses.
            Console.WriteLine("ATR: " + new ReadOnlySpan<byte>(raw + 28, *(int*)(raw + 24)).ToArray().ByteArrayToString());
            uint dwState;
            reader.getCurrentStatus(&dwState, true);
            // Offset 20 is dwEventState, filled by the getStatus call above.
            Console.WriteLine("Status: " + dwState + ", event state 0x" + (*(uint*)(raw + 20)).ToString("x"));

            byte[] apdu = args[1].StringToByteArray();
            // 258 bytes fits the largest short-APDU answer: 256 data bytes plus SW1 and SW2.
            byte[] answer = new byte[258];
            // Passed in as the buffer's capacity; transmitCard overwrites it with the answer's
            // length.
            ushort length = (ushort)answer.Length;
            uint result;
            fixed (byte* send = apdu, receive = answer)
            {
                result = reader.transmitCard(CSCardCard.SCARD_PROTOCOL_T1, send, (ushort)apdu.Length, receive, &length, 0);
            }
            Console.WriteLine("Answer: " + answer.AsSpan(0, length).ToArray().ByteArrayToString() + " (result 0x" + result.ToString("x") + ")");
            reader.shutdown();
        }
        return 0;
    }
}
