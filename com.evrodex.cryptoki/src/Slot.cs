/*
 * Describes one slot by its numeric ID and reads the token in it on demand. GetToken asks Wrapper
 * for the token information under that ID and copies each field into a new Token, so every call
 * builds a fresh snapshot that later changes on the device do not update. Slots order by ID alone.
 */
using System;

namespace com.evrodex.cryptoki {
    public class Slot : IComparable {
        /// <summary>
        /// Set by Cryptoki.GetAvailableSlots; GetToken and Token.OpenSession pass it back to the
        /// module as uint.
        /// </summary>
        internal int _id;
        internal string _description;
        internal string _manufacturer_id;
        internal int _flags;
        internal int _hardware_version;
        internal int _firmware_version;

        public string Description {
            get { return _description; }
        }

        public string ManufacturerID {
            get { return _manufacturer_id; }
        }

        /// <summary>
        /// The token in this slot as the module describes it now; texts lose their blank padding,
        /// versions are major * 256 + minor.
        /// </summary>
        public Token GetToken() {
            CK_TOKEN_INFO info = Wrapper.C_GetTokenInfo((uint)_id);
            // Shifting major left by 8 and OR-ing in minor: major 2, minor 5 gives 2 * 256 + 5 =
            // 517.
            return new Token {
                _slot = this,
                _label = Text(info.label),
                _manufacturer_id = Text(info.manufacturerID),
                _model = Text(info.model),
                _serial_number = Text(info.serialNumber),
                _flags = (int)info.flags,
                _max_session_count = (int)info.ulMaxSessionCount,
                _session_count = (int)info.ulSessionCount,
                _max_rw_session_count = (int)info.ulMaxRwSessionCount,
                _rw_session_count = (int)info.ulRwSessionCount,
                _max_pin_length = (int)info.ulMaxPinLen,
                _min_pin_length = (int)info.ulMinPinLen,
                _total_public_memory = (int)info.ulTotalPublicMemory,
                _free_public_memory = (int)info.ulFreePublicMemory,
                _total_private_memory = (int)info.ulTotalPrivateMemory,
                _free_private_memory = (int)info.ulFreePrivateMemory,
                _hardware_version = info.hardwareVersionMajor << 8 | info.hardwareVersionMinor,
                _firmware_version = info.firmwareVersionMajor << 8 | info.firmwareVersionMinor,
            };
        }

        private static string Text(byte[] padded) {
            // Only trailing spaces are removed, so "Token   " becomes "Token"; leading spaces and
            // any NUL bytes remain.
            return System.Text.Encoding.UTF8.GetString(padded).TrimEnd(' ');
        }

        /// <summary>
        /// Any other runtime type, a subclass included, throws ArgumentException, and a null
        /// argument fails at GetType; for equal types, IDs 1 and 3 compare as negative.
        /// </summary>
        public virtual int CompareTo(object other) {
            if (other.GetType() != GetType()) {
                throw new ArgumentException();
            }
            return _id.CompareTo(((Slot)other)._id);
        }
    }
}
