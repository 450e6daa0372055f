/*
 * Holds one token's information as Slot.GetToken read it, so counts and flags reflect the moment
 * of that call. Each flag property tests a single bit of the stored flag word. OpenSession opens a
 * module session on the owning slot's ID and wraps the returned handle in a Session.
 */
using System;

namespace com.evrodex.cryptoki {
    public class Token {
        internal Slot _slot;
        internal string _label;
        internal string _manufacturer_id;
        internal string _model;
        internal string _serial_number;
        internal int _flags;
        internal int _max_session_count;
        internal int _session_count;
        internal int _max_rw_session_count;
        internal int _rw_session_count;
        internal int _max_pin_length;
        internal int _min_pin_length;
        internal int _total_public_memory;
        internal int _free_public_memory;
        internal int _total_private_memory;
        internal int _free_private_memory;
        internal int _hardware_version;
        internal int _firmware_version;
        internal DateTime _time;

        public Slot GetSlot() {
            return _slot;
        }

        public Session OpenSession(SessionType session_type) {
            // Needs _slot, which Slot.GetToken sets; the SessionType value is cast directly to the
            // flags argument.
            return new Session(Wrapper.C_OpenSession((uint)_slot._id, (uint)session_type));
        }

        public string Label {
            get { return _label; }
        }

        public string ManufacturerID {
            get { return _manufacturer_id; }
        }

        public string Model {
            get { return _model; }
        }

        public string SerialNumber {
            get { return _serial_number; }
        }

        public int SessionCount {
            get { return _session_count; }
        }

        public int RWSessionCount {
            get { return _rw_session_count; }
        }

        public bool HasRandomNumberGenerator {
            get { return (_flags & 1) != 0; }
        }

        public bool IsWriteProtected {
            // Bit 1, value 2: flags 0x0D set bits 0, 2 and 3, so this is false while
            // HasRandomNumberGenerator, RequiresLogin and UserPinInitialized are true.
            get { return ((_flags >> 1) & 1) != 0; }
        }

        public bool RequiresLogin {
            get { return ((_flags >> 2) & 1) != 0; }
        }

        public bool UserPinInitialized {
            get { return ((_flags >> 3) & 1) != 0; }
        }

        public bool RestoreKeyNotNeeded {
            // Bit 4 is not read by any property; this tests bit 5, value 32.
            get { return ((_flags >> 5) & 1) != 0; }
        }

        public bool HasClock {
            get { return ((_flags >> 6) & 1) != 0; }
        }

        public bool HasProtectedAuthenticationPath {
            // Bit 8, value 256; bit 7 is not read.
            get { return ((_flags >> 8) & 1) != 0; }
        }
    }
}
