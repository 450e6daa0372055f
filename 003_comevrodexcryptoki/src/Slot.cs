using System;

namespace com.evrodex.cryptoki {
    /// <summary>
    /// Slots order by numeric id only; description and manufacturer play no part.
    /// </summary>
    public class Slot : IComparable {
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

        public virtual int CompareTo(object other) {
            // Comparing with any other runtime type, including a subclass, throws rather than
            // ordering.
            if (other.GetType() != GetType()) {
                throw new ArgumentException();
            }
            return _id.CompareTo(((Slot)other)._id);
        }
    }
}
