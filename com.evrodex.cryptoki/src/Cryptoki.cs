/*
 * Static entry points: Initialize and Release call the module's start and finish, and
 * GetAvailableSlots wraps each listed slot ID in a Slot.
 */
namespace com.evrodex.cryptoki {
    public class Cryptoki {
        public static void Initialize() {
            Wrapper.C_Initialize();
        }

        public static Slot[] GetAvailableSlots() {
            uint[] ids = Wrapper.C_GetSlotList();
            Slot[] slots = new Slot[ids.Length];
            for (int i = 0; i < ids.Length; i++) {
                // Only the ID is filled; the other Slot fields stay null or zero.
                slots[i] = new Slot { _id = (int)ids[i] };
            }
            return slots;
        }

        public static void Release() {
            Wrapper.C_Finalize();
        }
    }
}
