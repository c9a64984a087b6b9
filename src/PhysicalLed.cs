/*
 * Models one light as a fixed identity (ID, description and position bits) plus a mutable state
 * made of an action kind and primary and secondary colours. Copy produces a separate light with
 * the same values. Equality and hashing look only at the state, never the identity, so two
 * different lights showing the same action and colours count as equal.
 */
namespace LightFX {
    public class PhysicalLed {
        private readonly int _id;
        private readonly string _description = "";
        private readonly uint _position;
        private LFX_ColorStruct _primaryColor;
        private LFX_ColorStruct _secondaryColor;
        /// <summary>
        /// A new light starts with the Color action. Both colours default to all-zero bytes, which
        /// ToRealColor turns into black.
        /// </summary>
        private LFX_ActionEnum _actionType = LFX_ActionEnum.Color;

        public int ID {
            get { return _id; }
        }

        public string Description {
            get { return _description; }
        }

        public uint Position {
            get { return _position; }
        }

        public LFX_ColorStruct PrimaryColor {
            get { return _primaryColor; }
            set { _primaryColor = value; }
        }

        public LFX_ColorStruct SecondaryColor {
            get { return _secondaryColor; }
            set { _secondaryColor = value; }
        }

        public LFX_ActionEnum ActionType {
            get { return _actionType; }
            set { _actionType = value; }
        }

        /// <summary>
        /// The description is stored as given, so passing null replaces the empty-string default
        /// with null.
        /// </summary>
        public PhysicalLed(int id, string description, uint position) {
            _id = id;
            _description = description;
            _position = position;
        }

        public PhysicalLed(int id, string description, uint position, LFX_ActionEnum actionType, LFX_ColorStruct primaryColor, LFX_ColorStruct secondaryColor)
            : this(id, description, position) {
            _actionType = actionType;
            _primaryColor = primaryColor;
            _secondaryColor = secondaryColor;
        }

        /// <summary>
        /// LFX_ColorStruct is a struct, so the copy holds its own colour values. Changing the
        /// copy's colours or action leaves this light unchanged.
        /// </summary>
        public PhysicalLed Copy() {
            return new PhysicalLed(_id, _description, _position, _actionType, _primaryColor, _secondaryColor);
        }

        /// <summary>
        /// ID, Description and Position are left out, so lights at different positions compare
        /// equal when their action and both colours match. The exact GetType test also makes an
        /// instance of a derived type unequal to a plain PhysicalLed.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
            if (GetType() != obj.GetType()) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            PhysicalLed other = obj as PhysicalLed;
            return other != null
                && _primaryColor.brightness == other.PrimaryColor.brightness
                && _primaryColor.red == other.PrimaryColor.red
                && _primaryColor.green == other.PrimaryColor.green
                && _primaryColor.blue == other.PrimaryColor.blue
                && _secondaryColor.brightness == other.SecondaryColor.brightness
                && _secondaryColor.red == other.SecondaryColor.red
                && _secondaryColor.green == other.SecondaryColor.green
                && _secondaryColor.blue == other.SecondaryColor.blue
                && _actionType == other.ActionType;
        }

        /// <summary>
        /// XORs exactly the fields Equals compares, so equal lights always get equal hashes.
        /// Collisions are common, though: swapping the red and green values, for example, leaves
        /// the hash unchanged.
        /// </summary>
        public override int GetHashCode() {
            return _primaryColor.brightness ^ _primaryColor.red ^ _primaryColor.green ^ _primaryColor.blue
                ^ _secondaryColor.brightness ^ _secondaryColor.red ^ _secondaryColor.green ^ _secondaryColor.blue
                ^ (int)_actionType;
        }

        /// <summary>
        /// The null test casts to object so that the comparison does not call this operator again
        /// and recurse; two nulls are equal, a null and a light are not.
        /// </summary>
        public static bool operator ==(PhysicalLed led1, PhysicalLed led2) {
            if ((object)led1 == null || (object)led2 == null) {
                return (object)led1 == (object)led2;
            }
            return led1.Equals(led2);
        }

        /// <summary>
        /// Defined through == so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(PhysicalLed led1, PhysicalLed led2) {
            return !(led1 == led2);
        }
    }
}
