// Example: the slots and tokens of the PKCS#11 module named by CRYPTOKI_MODULE, and a read-write
// session on the first token whose user PIN is set.
using System;
using com.evrodex.cryptoki;

class Program
{
    static void Main()
    {
        Cryptoki.Initialize();
        Slot[] slots = Cryptoki.GetAvailableSlots();
        Array.Sort(slots);
        Token first = null;
        for (int i = 0; i < slots.Length; i++)
        {
            Token token = slots[i].GetToken();
            Console.WriteLine("slot {0}: label '{1}', manufacturer '{2}', model '{3}', serial '{4}'", i, token.Label, token.ManufacturerID, token.Model, token.SerialNumber);
            Console.WriteLine("  rng {0}, write-protected {1}, login {2}, user PIN {3}, clock {4}, protected path {5}",
                token.HasRandomNumberGenerator, token.IsWriteProtected, token.RequiresLogin, token.UserPinInitialized, token.HasClock, token.HasProtectedAuthenticationPath);
            if (first == null && token.UserPinInitialized)
            {
                first = token;
            }
        }
        if (first != null)
        {
            first.OpenSession(SessionType.ReadWrite);
            Console.WriteLine("read-write session opened on '{0}'", first.Label);
        }
        Cryptoki.Release();
    }
}
