/*
 * Holds an identifier made of a type byte, a payload kind (String, Guid or Binary) and the
 * payload, packed in a 32-byte struct. Payloads up to 16 bytes live inline in an overlapped area
 * that can also be read as one Guid or one long, while longer strings and byte arrays are kept by
 * reference. Ids convert between three forms: the binary form of ToArray (type byte, kind byte,
 * payload), its lowercase hex text via Encode and Decode, and the type:kind:data text of ToString
 * and Parse. Equality, hashing and ordering check type, kind and length before the payload.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace System
{
    /// <summary>
    /// The explicit offsets put the type at 0, the kind at 1, the initialized flag at 2, the byte
    /// length at 4, the reference at 8, and the 16-byte inline payload at 16 to 31.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size=32)]
    [Serializable]
    public struct Sooid : IFormattable, IComparable, IComparable<Sooid>, IEquatable<Sooid>
    {
        // memory layout
        [FieldOffset(0)] private byte _type;
        [FieldOffset(1)] private _DataType _datatype;
        [FieldOffset(2)] private byte _isinitialized;
        [FieldOffset(4)] private int _length;
        [FieldOffset(8)] private object _objptr;
        /// <summary>
        /// _g0, _l0 and _b0 to _bf share offsets 16 to 31: _l0 spans _b0 to _b7 and _g0 all
        /// sixteen, so writing single bytes changes what the Guid and the long read back.
        /// </summary>
        [FieldOffset(16)] private Guid _g0;
        [FieldOffset(16)] private long _l0;
        [FieldOffset(16)] private byte _b0;
        [FieldOffset(17)] private byte _b1;
        [FieldOffset(18)] private byte _b2;
        [FieldOffset(19)] private byte _b3;
        [FieldOffset(20)] private byte _b4;
        [FieldOffset(21)] private byte _b5;
        [FieldOffset(22)] private byte _b6;
        [FieldOffset(23)] private byte _b7;
        [FieldOffset(24)] private byte _b8;
        [FieldOffset(25)] private byte _b9;
        [FieldOffset(26)] private byte _ba;
        [FieldOffset(27)] private byte _bb;
        [FieldOffset(28)] private byte _bc;
        [FieldOffset(29)] private byte _bd;
        [FieldOffset(30)] private byte _be;
        [FieldOffset(31)] private byte _bf;

        /// <summary>
        /// Both views share _objptr; each as cast yields null when _objptr holds the other type.
        /// </summary>
        private byte[] _bytesptr { get { return _objptr as byte[]; } set { _objptr = value; } }
        private string _stringptr { get { return _objptr as string; } set { _objptr = value; } }

        public Sooid(byte type, Guid g)
            : this()
        {
            _type = type;
            _length = 16;
            _datatype = _DataType.Guid;
            _g0 = g;
            _isinitialized = 1;
        }

        /// <summary>
        /// Stores l big-endian across _b0 to _b7 as an 8-byte Binary payload. For 258, _b6 is 1 and
        /// _b7 is 2, and LongData rebuilds 258.
        /// </summary>
        public Sooid(byte type, long l)
            : this()
        {
            _type = type;
            _length = 8;
            _datatype = _DataType.Binary;
            _b0 = (byte)((l >> (8*7)) & 0xff);
            _b1 = (byte)((l >> (8*6)) & 0xff);
            _b2 = (byte)((l >> (8*5)) & 0xff);
            _b3 = (byte)((l >> (8*4)) & 0xff);
            _b4 = (byte)((l >> (8*3)) & 0xff);
            _b5 = (byte)((l >> (8*2)) & 0xff);
            _b6 = (byte)((l >> 8) & 0xff);
            _b7 = (byte)((l) & 0xff);
            _isinitialized = 1;
        }

        /// <summary>
        /// Copies every field of s, then replaces the type and marks the copy initialized even when
        /// s was not.
        /// </summary>
        public Sooid(byte type, Sooid s)
        {
            this = s;
            _type = type;
            _isinitialized = 1;
        }

        public Sooid(byte type, string s)
        {
            // The limit is the UTF-8 byte count, not the character count. A string of up to 16
            // bytes is stored inline as its bytes; a longer one is kept by reference with _length
            // set to its byte count.
            int byte_count = Encoding.UTF8.GetByteCount(s);
            if(byte_count <= 16)
            {
                this = new Sooid(type, _DataType.String, Encoding.UTF8.GetBytes(s));
                _isinitialized = 1;
            }
            else
            {
                // Starting from a zeroed struct leaves the inline bytes at zero for a string held
                // by reference.
                this = new Sooid();
                _length = byte_count;
                _type = type;
                _datatype = _DataType.String;
                _stringptr = s;
                _isinitialized = 1;
            }
        }

        public Sooid(byte[] b)
            : this(b, 0, b.Length)
        {
        }

        public Sooid(byte type, byte[] b)
            : this(type, b, 0, b.Length)
        {
        }

        public Sooid(byte type, byte[] b, int off, int count)
            : this(type, _DataType.Binary, b, off, count)
        {
        }

        private Sooid(byte type, _DataType datatype, byte[] b)
            : this(type, datatype, b, 0, b.Length)
        {
        }

        /// <summary>
        /// Shared by the byte-array constructors. A count above 16 copies the bytes into a new
        /// array, or decodes them to a string for the String kind; a count up to 16 fills the
        /// inline bytes one by one. Either way, later changes to b do not reach this id.
        /// </summary>
        private Sooid(byte type, _DataType datatype, byte[] b, int off, int count)
            : this()
        {
            _type = type;
            _ValidateDataType(datatype);
            _datatype = datatype;
            if(count>16)
            {
                _length = count;
                if(datatype == _DataType.String)
                {
                    _stringptr = Encoding.UTF8.GetString(b, off, count);
                }
                else
                {
                    _bytesptr = new byte[count];
                    Buffer.BlockCopy(b, off, _bytesptr, 0, count);
                }
            }
            else
            {
                _length = count;
                for(int a=0;a<count;a++)
                {
                    switch(a)
                    {
                    case 0: _b0 = b[off]; break;
                    case 1: _b1 = b[off + 1]; break;
                    case 2: _b2 = b[off + 2]; break;
                    case 3: _b3 = b[off + 3]; break;
                    case 4: _b4 = b[off + 4]; break;
                    case 5: _b5 = b[off + 5]; break;
                    case 6: _b6 = b[off + 6]; break;
                    case 7: _b7 = b[off + 7]; break;
                    case 8: _b8 = b[off + 8]; break;
                    case 9: _b9 = b[off + 9]; break;
                    case 10: _ba = b[off + 10]; break;
                    case 11: _bb = b[off + 11]; break;
                    case 12: _bc = b[off + 12]; break;
                    case 13: _bd = b[off + 13]; break;
                    case 14: _be = b[off + 14]; break;
                    case 15: _bf = b[off + 15]; break;
                    default: throw new InvalidOperationException();
                    }
                }
            }
            _isinitialized = 1;
        }

		private void _ValidateDataType(_DataType datatype)
		{
            switch(datatype) {
            case _DataType.String:
            case _DataType.Binary:
            case _DataType.Guid:
                break;
            default:
                throw new InvalidOperationException("invalid datatype: " + datatype);
            }
        }
		
		/// <summary>
		/// Reads the binary form made by ToArray: b[off] is the type, b[off+1] is the kind, and the
		/// remaining count-2 bytes are the payload. The bytes 3, 2, 170 give a Binary id of type 3
		/// holding one byte.
		/// </summary>
		public Sooid(byte[] b, int off, int count):this(b[off], (_DataType)b[off + 1], b, off + 2, count - 2)
        {
        }

        public Sooid(string s)
        {
            // Splits at the first two colons only, so the data part may hold further colons:
            // 3:0:a:b gives type 3 and the string a:b. Kind 1 data is Guid text and kind 2 data is
            // Base64.
            int p1 = s.IndexOf(':');
            int p2 = s.IndexOf(':', p1 + 1);
            if(p1 == -1 || p2 == -1) {
                throw new FormatException();
            }
            byte type = byte.Parse(s.Substring(0, p1));
            _DataType dt = (_DataType)byte.Parse(s.Substring(p1 + 1, p2 - p1 - 1));
            switch(dt)
            {
            case _DataType.String:
                this = new Sooid(type, s.Substring(p2 + 1));
                break;
            case _DataType.Guid:
                this = new Sooid(type, new Guid(s.Substring(p2 + 1)));
                break;
            case _DataType.Binary:
                this = new Sooid(type, Convert.FromBase64String(s.Substring(p2 + 1)));
                break;
            default:
                throw new FormatException("invalid sooid '" + s + "'");
            }
        }

        public static Sooid Decode(string s)
        {
            // The inverse of Encode: the hex text becomes the binary form, which the byte-array
            // constructor reads, so 03006162 yields type 3, kind String and payload ab.
            return new Sooid(_FromBase16(s));
        }
		
		/// <summary>
		/// Encodes the SooID into an array of bytes, deprecated
		/// </summary>
		/// <returns>
		/// The to byte array.
		/// </returns>
        public byte[] ToByteArray()
        {
            return ToArray();
        }

        public byte[] ToArray()
        {
            if(!IsInitialized)
            {
                throw new InvalidOperationException();
            }
			_ValidateDataType(_datatype);
            // Two header bytes precede the payload, so a 5-byte payload gives a 7-byte array,
            // matching ArrayLength.
            byte[] ret = new byte[_length + 2];
            ret[0] = _type;
            ret[1] = (byte)_datatype;
            _WritePayloadToArray(ret, 2);
			_ValidateDataType((_DataType)ret[1]);
            return ret;
        }

        public string StringData {
            get {
                if(!IsString) throw new InvalidOperationException("this sooid is " + _datatype + ", not String");
                // Inline strings are decoded from the inline bytes on each call; longer ones
                // return the stored string.
                if(_length<=16) return Encoding.UTF8.GetString(_GetPayloadAsArray());
                return _stringptr;
            }
        }
        public byte[] BinaryData {
            get {
                if (!IsBinary) throw new InvalidOperationException();
                if(_length<=16) return _GetPayloadAsArray();
                return _bytesptr;
            }
        }

        private byte[] _GetPayloadAsArray()
        {
            byte[] ret = new byte[_length];
            _WritePayloadToArray(ret, 0);
            return ret;
        }

        private void _WritePayloadToArray(byte[] ret, int off)
        {
            // A Guid id is written from _g0 as 16 bytes before any length check. Other kinds up to
            // 16 bytes come from the inline bytes, and longer ones from the stored string or
            // array.
            if(_datatype == _DataType.Guid) {
                Buffer.BlockCopy(_g0.ToByteArray(), 0, ret, off, 16);
                return;
            }
            if (_length <= 16)
            {
                for (int a = 0; a < _length; a++)
                {
                    switch (a)
                    {
                    case 0: ret[off] = _b0; break;
                    case 1: ret[off + 1] = _b1; break;
                    case 2: ret[off + 2] = _b2; break;
                    case 3: ret[off + 3] = _b3; break;
                    case 4: ret[off + 4] = _b4; break;
                    case 5: ret[off + 5] = _b5; break;
                    case 6: ret[off + 6] = _b6; break;
                    case 7: ret[off + 7] = _b7; break;
                    case 8: ret[off + 8] = _b8; break;
                    case 9: ret[off + 9] = _b9; break;
                    case 10: ret[off + 10] = _ba; break;
                    case 11: ret[off + 11] = _bb; break;
                    case 12: ret[off + 12] = _bc; break;
                    case 13: ret[off + 13] = _bd; break;
                    case 14: ret[off + 14] = _be; break;
                    case 15: ret[off + 15] = _bf; break;
                    default: throw new InvalidOperationException();
                    }
                }
                return;
            }
            switch(_datatype)
            {
            case _DataType.String: Encoding.UTF8.GetBytes(_stringptr, 0, _stringptr.Length, ret, off); return;
            case _DataType.Binary: Buffer.BlockCopy(_bytesptr, 0, ret, off, _length); return;
            case _DataType.Guid:
            default: throw new InvalidOperationException();
            }
        }

        public long LongData {
            get {
                if(!IsBinary || _length != 8) throw new InvalidOperationException();
                // Only an 8-byte Binary payload qualifies; the bytes are read back big-endian, the
                // reverse of the long constructor.
                return ((long)_b0 << (8*7)) | ((long)_b1 << (8*6)) | ((long)_b2 << (8*5)) | ((long)_b3 << (8*4))
                     | ((long)_b4 << (8*3)) | ((long)_b5 << (8*2)) | ((long)_b6 << 8) | _b7;
            }
        }

        public Guid GuidData {
            get {
                if(!IsGuid) throw new InvalidOperationException("can't get guid from " + ToString());
                return _g0;
            }
        }

        /// <summary>
        /// XORs each byte into one int, shifting by 16, 24, 0 and then 8 bits in turn, so the bytes
        /// 1 and 2 give 0x02010000.
        /// </summary>
        private static int _GetHashCode(byte[] bytes)
        {
            int i = 0;
            int shift = 2;
            foreach(byte b in bytes)
            {
                i ^= (b << (8 * shift)); 
                shift = (shift + 1) % 4;
            }
            return i;
        }
        
        public override int GetHashCode() {
            if(!IsInitialized) return 0;
            // Type and kind are folded into high bits: type 3 with Binary (2) gives 3<<14 | 2<<11
            // = 53248. Payloads up to 8 bytes then hash through _l0, those up to 16 through _g0,
            // and longer ones through their content.
            int descriptor = _type << 14 | (byte)_datatype << 11;
            if(_length<=8) return descriptor ^ _l0.GetHashCode();
            if(_length<=16) return descriptor ^ _g0.GetHashCode();
            switch(_datatype)
            {
            case _DataType.Binary: return descriptor ^ _GetHashCode(_bytesptr);
            case _DataType.String: return descriptor ^ _stringptr.GetHashCode();
            case _DataType.Guid: default: throw new InvalidOperationException("invalid " + _datatype + " sooid");
            }
        }

        private string _DataToString() {
            switch (_datatype)
            {
            case _DataType.String: return StringData;
            case _DataType.Guid: return GuidData.ToString();
            case _DataType.Binary: return Convert.ToBase64String(BinaryData);
            default: throw new InvalidOperationException();
            }
        }
        
        /// <summary>
        /// This is the number of bytes that sooid occupies in its serialized form
        /// </summary>
        public int ArrayLength {
            get { return _length + 2; }
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return ToString();
        }

        public override string ToString()
        {
            // The data part is the string itself, the Guid's text, or Base64 of the binary
            // payload, which are the forms the string constructor accepts.
            return string.Format("{0}:{1}:{2}", _type, (byte)_datatype, _DataToString());
        }

        public override bool Equals(object obj)
        {
            if(!(obj is Sooid)) return false;
            return Equals((Sooid)obj);
        }

        public Sooid WithType(byte type)
        {
            return new Sooid(type, this);
        }

		/// <summary>
		/// Compares the sooid to another object, throws if the other object is not a sooid (or doesn't implement IComparable
		/// </summary>
		/// <param name="obj">
		/// The object to be compared with
		/// </param>
		/// <returns>
		/// An integer indicating equality, smaller or bigger (see the IComparable interface documentation)
		/// </returns>
        public int CompareTo(object obj) {
            return CompareTo((Sooid)obj);
        }

        public string ToStringSafe() {
            if(IsInitialized) return ToString();
            return "<uninitialized>";
        }

        public bool IsInitialized {
            get { return _isinitialized != 0; }
        }

        public int Length {
            get { return _length; }
        }

        /// <summary>
        /// Requires an initialized id whose type, kind and length are all zero; a default struct is
        /// uninitialized and so is not empty.
        /// </summary>
        public bool IsEmpty {
            get { return IsInitialized && _type == 0 && _datatype == 0 && _length == 0; }
        }

        public bool IsString { get { return IsInitialized && _datatype == _DataType.String; } }
        public bool IsBinary { get { return IsInitialized && _datatype == _DataType.Binary; } }
        public bool IsGuid { get { return IsInitialized && _datatype == _DataType.Guid; } }

        public byte Type { get { return _type; } }
        public byte[] RawByteArray { get { return _GetPayloadAsArray(); } }

        public static bool operator==(Sooid a, Sooid b) {
            return a.Equals(b);
        }
        public static bool operator!=(Sooid a,Sooid b) {
            return !(a==b);
        }
        public static string Encode(Sooid s) { return s.Encode(); }
        public string Encode() { return _ToBase16(ToArray()); }
        public static Sooid Parse(string s) {
            return new Sooid(s);
        }

        public static readonly Sooid[] EmptySooids = new Sooid[0];
        public static readonly Sooid Empty = new Sooid(0, "");

        /// <summary>
        /// Takes pairs of lowercase hex digits, high nibble first, so 0a becomes 10; an odd length,
        /// an uppercase digit or any other character throws FormatException.
        /// </summary>
        private static byte[] _FromBase16(string s)
        {
            if(s.Length%2!=0) throw new FormatException("Invalid Sooid '" + s + "'");
            byte[] ret=new byte[s.Length/2];
            for(int a=0;a<s.Length;a+=2) {
                byte x;
                switch(s[a]) {
                case '0': x = 0; break;
                case '1': x = 1<<4; break;
                case '2': x = 2<<4; break;
                case '3': x = 3<<4; break;
                case '4': x = 4<<4; break;
                case '5': x = 5<<4; break;
                case '6': x = 6<<4; break;
                case '7': x = 7<<4; break;
                case '8': x = 8<<4; break;
                case '9': x = 9<<4; break;
                case 'a': x = 10<<4; break;
                case 'b': x = 11<<4; break;
                case 'c': x = 12<<4; break;
                case 'd': x = 13<<4; break;
                case 'e': x = 14<<4; break;
                case 'f': x = 15<<4; break;
                default: throw new FormatException("Invalid Sooid '" + s + "'");
                }
                switch(s[a+1]) {
                case '0': x |= 0; break;
                case '1': x |= 1; break;
                case '2': x |= 2; break;
                case '3': x |= 3; break;
                case '4': x |= 4; break;
                case '5': x |= 5; break;
                case '6': x |= 6; break;
                case '7': x |= 7; break;
                case '8': x |= 8; break;
                case '9': x |= 9; break;
                case 'a': x |= 10; break;
                case 'b': x |= 11; break;
                case 'c': x |= 12; break;
                case 'd': x |= 13; break;
                case 'e': x |= 14; break;
                case 'f': x |= 15; break;
                default: throw new FormatException("Invalid Sooid '" + s + "'");
                }
                ret[a/2]=x;
            }
            return ret;
        }
        private static string _ToBase16(byte[] p)
        {
            StringBuilder ret=new StringBuilder();
            foreach(byte b in p) {
                // Splits each byte into its high and low nibble and emits both as lowercase
                // digits, so 10 becomes 0a, the form _FromBase16 accepts.
                int left=(b>>4)&0xf;
                int right=(b)&0xf;
                ret.Append("0123456789abcdef"[left]);
                ret.Append("0123456789abcdef"[right]);
            }
            return ret.ToString();
        }
        private enum _DataType : byte {
            String = 0,
            Guid = 1,
            Binary = 2
        }

	
        public int CompareTo(Sooid other) {
            // Orders by type, then kind, then payload length, and only then by content, so a
            // shorter payload sorts first whatever its bytes are.
            if(_type<other._type) return -1;
            if(_type>other._type) return 1;
            if(_datatype<other._datatype) return -1;
            if(_datatype>other._datatype) return 1;
            if(_length<other._length) return -1;
            if(_length>other._length) return 1;
            // Short payloads compare as one long (up to 8 bytes) or one Guid (up to 16), so their
            // order follows those comparisons rather than byte-by-byte order. Longer ones compare
            // as strings or byte by byte.
            if(_length<=8) return _l0.CompareTo(other._l0);
            if(_length<=16) return _g0.CompareTo(other._g0);
            if(_datatype==_DataType.String) return _stringptr.CompareTo(other._stringptr);
            if(_datatype==_DataType.Binary) return _Compare(_bytesptr, other._bytesptr);
            throw new InvalidOperationException();
        }

        private int _Compare(byte[] b1, byte[] b2)
        {
            if(b1.Length<b2.Length) return -1;
            if(b1.Length>b2.Length) return 1;
            for(int a=0;a<b1.Length;a++){
                if(b1[a]<b2[a]) return -1;
                if(b1[a]>b2[a]) return 1;
            }
            return 0;
        }

        public bool Equals(Sooid other)
        {
            // Two uninitialized ids are equal whatever their other fields hold; an initialized id
            // never equals an uninitialized one.
            if(!IsInitialized && !other.IsInitialized) return true;
            if(IsInitialized!=other.IsInitialized) return false;
            if(other._type!=_type) return false;
            if(other._datatype!=_datatype) return false;
            if(other._length!=_length) return false;
            // Uses the same tiers as CompareTo and GetHashCode. The inline payload is compared
            // through _l0 or _g0, and a longer one by string or byte content, so ids that are
            // equal also have equal hash codes.
            if(_length <= 8) return _l0==other._l0;
            if(_length <= 16) return _g0 == other._g0;
            if(_datatype == _DataType.String) return _stringptr == other._stringptr;
            if(_datatype == _DataType.Binary) return _Compare(_bytesptr,other._bytesptr) == 0;
            throw new InvalidOperationException();
        }
    }
}
