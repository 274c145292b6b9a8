/*
 * Turns the game's persistent save file into a dictionary of plain .NET values. ReadFile reads the
 * file within a size bound, inflates the zlib stream at its start, and checks the text after that
 * stream for a signature by a key listed in the tokens folder. Only then does it hand the inflated
 * bytes to Unpickler, whose result must be the expected persistent class instance holding a
 * dictionary. Field, Changed and Count then read values out of that dictionary without throwing on
 * missing or mistyped entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Zlib;

namespace TheSessionFullCG
{
    /// <summary>
    /// Reads the game's signed persistent file. Nothing the file names is looked up, constructed
    /// or run: a class stays a name, and only the containers below become .NET values.
    /// </summary>
    public static class SafePersistent
    {
        // Save data stays far below these; the bounds keep a damaged file from exhausting memory.
        private const int FileLimit = 16 << 20, DataLimit = 64 << 20;

        /// <summary>
        /// A class named by GLOBAL, or an instance of one holding only what the data put into it.
        /// </summary>
        private sealed class Instance
        {
            /// <summary>
            /// Module and Name are the two lines a GLOBAL opcode carries; State is set by BUILD, or
            /// holds the argument tuple of a REDUCE.
            /// </summary>
            public string Module, Name;
            public object State;
        }

        /// <summary>
        /// Bad compression, oversized output, a missing keys file, no valid signature or unexpected
        /// pickle content all end in InvalidDataException, and the signature is checked before any
        /// inflated byte is unpickled.
        /// </summary>
        public static Dictionary<object,object> ReadFile(string path, string tokens)
        {
            byte[] file = Core.ReadBounded(path, FileLimit);
            int used;
            // used receives how many file bytes the zlib stream took; everything after them is
            // signature text.
            byte[] data = Inflate(file, out used);
            // The signature text follows the zlib stream. A missing keys file throws the same
            // InvalidDataException as an untrusted signature.
            Verify(data, Encoding.UTF8.GetString(file, used, file.Length - used), TrustedKeys(tokens));
            // A well-formed file pickles as a GLOBAL of the class, a NEWOBJ making an opaque
            // Instance, then a BUILD storing the field dictionary as its State; a REDUCE result
            // would hold an object[] and fail the check below.
            Instance top = new Unpickler(data).Load() as Instance;
            if (top == null || top.Module != "renpy.persistent" || top.Name != "Persistent" || !(top.State is Dictionary<object,object>))
                throw new InvalidDataException("persistent object");
            return (Dictionary<object,object>)top.State;
        }

        /// <summary>
        /// Looks up d["_changed"][field] and returns it as a double; a missing _changed dictionary,
        /// a missing field, or a value that is neither long nor double all give 0.
        /// </summary>
        public static double Changed(Dictionary<object,object> d, string field)
        {
            Dictionary<object,object> changed = Field(d, "_changed") as Dictionary<object,object>;
            object time = changed == null ? null : Field(changed, field);
            return time is long ? (long)time : time is double ? (double)time : 0;
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with null, so callers can't
        /// tell the two apart.
        /// </summary>
        public static object Field(Dictionary<object,object> d, string field)
        {
            object value;
            return d.TryGetValue(field, out value) ? value : null;
        }

        /// <summary>
        /// Counts a collection's items, or takes a long as the count itself, then clamps to
        /// 0..total; e.g. a 20-item list with total 8 gives 8, -1L gives 0, and a string or null
        /// gives 0.
        /// </summary>
        public static int Count(object value, int total)
        {
            // HashSet<T> is no ICollection, so sets are counted on their own.
            long n = value is ICollection ? ((ICollection)value).Count : value is HashSet<object> ? ((HashSet<object>)value).Count : value is long ? (long)value : 0;
            // After clamping, n lies between 0 and total, so the cast to int can't overflow.
            return (int)Math.Max(0, Math.Min(total, n));
        }

        private static byte[] Inflate(byte[] file, out int used)
        {
            ZStream z = new ZStream();
            if (z.inflateInit() != JZlib.Z_OK) throw new InvalidDataException("zlib");
            try {
                // The whole file is given as input at once; output is drained in 64 KiB chunks
                // until the stream ends.
                z.next_in = file; z.next_in_index = 0; z.avail_in = file.Length;
                byte[] buffer = new byte[65536];
                using (MemoryStream m = new MemoryStream()) {
                    while (true) {
                        z.next_out = buffer; z.next_out_index = 0; z.avail_out = buffer.Length;
                        // Z_NO_FLUSH lets inflate fill the buffer as far as it can; any status but
                        // OK or STREAM_END throws.
                        int status = z.inflate(JZlib.Z_NO_FLUSH);
                        if (status != JZlib.Z_OK && status != JZlib.Z_STREAM_END) throw new InvalidDataException("zlib");
                        // buffer.Length - avail_out is how much of this chunk inflate filled.
                        m.Write(buffer, 0, buffer.Length - z.avail_out);
                        // The limit is checked after each chunk, so up to one 64 KiB buffer beyond
                        // DataLimit may be held before this throws.
                        if (m.Length > DataLimit) throw new InvalidDataException("persistent size");
                        if (status == JZlib.Z_STREAM_END) break;
                    }
                    // total_in is where the zlib stream ended inside the file.
                    used = (int)z.total_in;
                    return m.ToArray();
                }
            } finally { z.inflateEnd(); z.free(); }
        }

        /// <summary>
        /// Collects the public keys, as their exact base64 text, from security_keys.txt in the
        /// tokens folder; Verify matches signature lines against this set by string equality.
        /// </summary>
        private static HashSet<string> TrustedKeys(string tokens)
        {
            string path = Path.Combine(tokens, "security_keys.txt");
            if (!File.Exists(path)) throw new InvalidDataException("security keys");
            HashSet<string> keys = new HashSet<string>();
            // The keys file is read within a 1 MiB bound; splitting on '\n' and trimming each line
            // also handles '\r\n' endings.
            foreach (string line in Encoding.UTF8.GetString(Core.ReadBounded(path, 1 << 20)).Split('\n')) {
                // Splitting on single spaces means a line with doubled spaces gets extra empty
                // parts and fails the length checks below.
                string[] p = line.Trim().Split(' ');
                // A signing key line holds the private key before the public one; only the public
                // keys are kept.
                if (p.Length == 3 && p[0] == "signing-key") keys.Add(p[2]);
                else if (p.Length == 2 && p[0] == "verifying-key") keys.Add(p[1]);
            }
            return keys;
        }

        /// <summary>
        /// Tries each "signature &lt;key&gt; &lt;sig&gt;" line whose key is trusted and returns at
        /// the first signature that verifies over the inflated data; lines of other shapes or with
        /// untrusted keys are skipped, and if none verifies it throws.
        /// </summary>
        private static void Verify(byte[] data, string text, HashSet<string> trusted)
        {
            foreach (string line in text.Split('\n')) {
                string[] p = line.Trim().Split(' ');
                if (p.Length != 3 || p[0] != "signature" || !trusted.Contains(p[1])) continue;
                // A fresh signer per line, since each is initialised with one key; BouncyCastle's
                // SHA-1withPLAIN-ECDSA hashes with SHA-1 and expects the ECDSA signature as plain
                // fixed-width r and s rather than DER.
                ISigner signer = SignerUtilities.GetSigner("SHA-1withPLAIN-ECDSA");
                // The key text is base64 of an encoded public key that PublicKeyFactory parses.
                signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(p[1])));
                signer.BlockUpdate(data, 0, data.Length);
                if (signer.VerifySignature(Convert.FromBase64String(p[2]))) return;
            }
            throw new InvalidDataException("persistent signature");
        }

        /// <summary>
        /// Reads the opcodes that Python 3's pickle writes at protocol 2; any other one throws.
        /// </summary>
        private sealed class Unpickler
        {
            /// <summary>
            /// A sentinel pushed by MARK and found by reference; Top refuses to hand it out, so
            /// only PopMark can remove a mark.
            /// </summary>
            private static readonly object Mark = new object();
            private readonly byte[] data;
            /// <summary>
            /// Read position in data; every read advances it.
            /// </summary>
            private int at;
            private readonly List<object> stack = new List<object>();
            /// <summary>
            /// Slots written by BINPUT and LONG_BINPUT; BINGET pushes the very same object again,
            /// so a container referenced twice is shared between its uses.
            /// </summary>
            private readonly Dictionary<long,object> memo = new Dictionary<long,object>();

            public Unpickler(byte[] data) { this.data = data; }

            /// <summary>
            /// Runs the opcodes in order until STOP and returns the value on top at that point;
            /// reaching the end of data first throws from Read, and anything left under the result
            /// is dropped.
            /// </summary>
            public object Load()
            {
                while (true) {
                    byte op = Read(1)[0];
                    switch (op) {
                        // PROTO: the protocol byte is read and not checked.
                        case 0x80: Read(1); break;
                        case (byte)'(': stack.Add(Mark); break;
                        case (byte)'.': return Pop();
                        case (byte)'N': stack.Add(null); break;
                        case 0x88: stack.Add(true); break;
                        case 0x89: stack.Add(false); break;
                        // BININT is a signed 32-bit value while BININT1 and BININT2 are unsigned;
                        // all integers are pushed as long, so Count and Changed see one integer
                        // type.
                        case (byte)'J': stack.Add((long)BitConverter.ToInt32(Little(4), 0)); break;
                        case (byte)'K': stack.Add((long)Read(1)[0]); break;
                        case (byte)'M': stack.Add((long)BitConverter.ToUInt16(Little(2), 0)); break;
                        // LONG1: a length byte, then that many bytes of the integer.
                        case 0x8a: stack.Add(Long(Read(1)[0])); break;
                        // BINFLOAT is stored big-endian, unlike the integer opcodes.
                        case (byte)'G': stack.Add(BitConverter.ToDouble(Big(8), 0)); break;
                        // BINUNICODE: a 4-byte little-endian length, then that many UTF-8 bytes.
                        case (byte)'X': stack.Add(Encoding.UTF8.GetString(Read(BitConverter.ToInt32(Little(4), 0)))); break;
                        case (byte)'}': stack.Add(new Dictionary<object,object>()); break;
                        case (byte)']': stack.Add(new List<object>()); break;
                        // Tuples of every size become object[]; this one is empty.
                        case (byte)')': stack.Add(new object[0]); break;
                        // TUPLE gathers everything after the innermost mark into one object[].
                        case (byte)'t': stack.Add(PopMark().ToArray()); break;
                        // TUPLE1 to TUPLE3 take the top one to three items, keeping their push
                        // order.
                        case 0x85: stack.Add(Pop(1)); break;
                        case 0x86: stack.Add(Pop(2)); break;
                        case 0x87: stack.Add(Pop(3)); break;
                        // SETITEM: the value was pushed after the key, so it comes off first; the
                        // container is the item left on top.
                        case (byte)'s': { object value = Pop(), key = Pop(); SetItem(Top(), key, value); break; }
                        // SETITEMS: items after the mark are key, value pairs, and once PopMark
                        // has run, Top is the container below the mark.
                        case (byte)'u': { List<object> items = PopMark(); if (items.Count % 2 != 0) throw new InvalidDataException("pickle setitems"); for (int i = 0; i + 1 < items.Count; i += 2) SetItem(Top(), items[i], items[i + 1]); break; }
                        case (byte)'a': { object item = Pop(); Append(Top(), item); break; }
                        case (byte)'e': { List<object> items = PopMark(); foreach (object item in items) Append(Top(), item); break; }
                        // BINPUT stores the top value under a one-byte key without popping it;
                        // LONG_BINPUT below uses a 4-byte key.
                        case (byte)'q': memo[Read(1)[0]] = Top(); break;
                        case (byte)'r': memo[BitConverter.ToUInt32(Little(4), 0)] = Top(); break;
                        case (byte)'h': stack.Add(Memo(Read(1)[0])); break;
                        case (byte)'j': stack.Add(Memo(BitConverter.ToUInt32(Little(4), 0))); break;
                        // GLOBAL: the module line, then the name line; object initializers run in
                        // order, so Module gets the first Line call.
                        case (byte)'c': stack.Add(new Instance { Module = Line(), Name = Line() }); break;
                        // NEWOBJ: the argument tuple is dropped unread, then the class is popped;
                        // anything that isn't an Instance becomes null and New throws.
                        case 0x81: { Pop(); stack.Add(New(Pop() as Instance)); break; }
                        // REDUCE: the arguments sit above the callable; arguments that aren't a
                        // tuple become null and Reduce throws.
                        case (byte)'R': { object args = Pop(); stack.Add(Reduce(Pop() as Instance, args as object[])); break; }
                        // BUILD applies the state to the object below it, which stays on the
                        // stack.
                        case (byte)'b': { object state = Pop(); Build(Top(), state); break; }
                        // Every opcode outside this list, including those of other protocols, ends
                        // the read.
                        default: throw new InvalidDataException("pickle opcode");
                    }
                }
            }

            /// <summary>
            /// A length that is negative, as a BINUNICODE length above 2 GiB reads, throws too.
            /// </summary>
            private byte[] Read(int n)
            {
                // Comparing n with the bytes left, rather than at + n with the length, cannot
                // overflow.
                if (n < 0 || n > data.Length - at) throw new InvalidDataException("pickle truncated");
                byte[] b = new byte[n];
                Array.Copy(data, at, b, 0, n);
                at += n;
                return b;
            }

            /// <summary>
            /// BitConverter reads in the host's byte order, so little-endian fields are reversed
            /// only on a big-endian host; Big does the opposite for big-endian fields.
            /// </summary>
            private byte[] Little(int n)
            {
                byte[] b = Read(n);
                if (!BitConverter.IsLittleEndian) Array.Reverse(b);
                return b;
            }

            private byte[] Big(int n)
            {
                byte[] b = Read(n);
                if (BitConverter.IsLittleEndian) Array.Reverse(b);
                return b;
            }

            /// <summary>
            /// LONG1 is a little-endian two's complement integer; wider than a long isn't kept.
            /// </summary>
            private object Long(int n)
            {
                // Up to 8 bytes fit a long; a length of 0 gives 0.
                if (n > 8) throw new InvalidDataException("pickle integer");
                byte[] b = Read(n);
                // The high bit of the last, most significant byte sets the sign, and starting from
                // -1 fills the upper bits with ones; e.g. bytes 00 01 give 256, and a single ff
                // gives (-1 << 8) | 0xff = -1.
                long value = n > 0 && (b[n - 1] & 0x80) != 0 ? -1 : 0;
                for (int i = n - 1; i >= 0; i--) value = (value << 8) | b[i];
                return value;
            }

            private string Line()
            {
                // Searches from the cursor for the line end; the newline is consumed but not
                // returned.
                int end = Array.IndexOf(data, (byte)'\n', at);
                if (end < 0) throw new InvalidDataException("pickle truncated");
                string line = Encoding.UTF8.GetString(data, at, end - at);
                at = end + 1;
                return line;
            }

            private object Top()
            {
                // An empty stack and a mark on top both count as malformed, which also keeps Pop
                // from removing a mark.
                if (stack.Count == 0 || stack[stack.Count - 1] == Mark) throw new InvalidDataException("pickle stack");
                return stack[stack.Count - 1];
            }

            private object Pop()
            {
                object value = Top();
                stack.RemoveAt(stack.Count - 1);
                return value;
            }

            private object[] Pop(int n)
            {
                object[] items = new object[n];
                // Filled from the end so items keep their push order: a stack ending a, b gives
                // [a, b].
                for (int i = n - 1; i >= 0; i--) items[i] = Pop();
                return items;
            }

            private List<object> PopMark()
            {
                // LastIndexOf finds the innermost mark, and the mark is removed along with the
                // items after it.
                int mark = stack.LastIndexOf(Mark);
                if (mark < 0) throw new InvalidDataException("pickle mark");
                List<object> items = stack.GetRange(mark + 1, stack.Count - mark - 1);
                stack.RemoveRange(mark, stack.Count - mark);
                return items;
            }

            private object Memo(long key)
            {
                object value;
                if (!memo.TryGetValue(key, out value)) throw new InvalidDataException("pickle memo");
                return value;
            }

            /// <summary>
            /// Matches a class name under either of the two module names the revertable containers
            /// are found in.
            /// </summary>
            private static bool Revertable(Instance type, string name)
            {
                return type.Name == name && (type.Module == "renpy.revertable" || type.Module == "renpy.python");
            }

            /// <summary>
            /// NEWOBJ makes the revertable containers into their .NET kinds and any other class
            /// into an empty opaque instance; no constructor is looked up.
            /// </summary>
            private static object New(Instance type)
            {
                if (type == null) throw new InvalidDataException("pickle class");
                // Containers come out empty; their contents arrive through later SETITEMS, APPENDS
                // or BUILD opcodes.
                if (Revertable(type, "RevertableSet")) return new HashSet<object>();
                if (Revertable(type, "RevertableList")) return new List<object>();
                if (Revertable(type, "RevertableDict")) return new Dictionary<object,object>();
                return new Instance { Module = type.Module, Name = type.Name };
            }

            /// <summary>
            /// Only set and frozenset are built from their list; any other call stays an opaque
            /// instance holding its arguments.
            /// </summary>
            private static object Reduce(Instance type, object[] args)
            {
                if (type == null || args == null) throw new InvalidDataException("pickle reduce");
                // Both module names are accepted, and set and frozenset alike become a mutable
                // HashSet; e.g. set(['a', 'b']) pickles as the class with the argument tuple
                // (['a', 'b'],).
                if ((type.Module == "builtins" || type.Module == "__builtin__") && (type.Name == "set" || type.Name == "frozenset")) {
                    if (args.Length == 0) return new HashSet<object>();
                    if (args.Length == 1 && args[0] is List<object>) return new HashSet<object>((List<object>)args[0]);
                    throw new InvalidDataException("pickle set");
                }
                // The argument tuple is kept as State, so such an instance can't pass ReadFile's
                // top-level check, which needs a dictionary.
                return new Instance { Module = type.Module, Name = type.Name, State = args };
            }

            /// <summary>
            /// BUILD on a list or dictionary keeps no state, a matching set gets its items, an
            /// Instance stores the state whole, and any other target throws.
            /// </summary>
            private static void Build(object target, object state)
            {
                // A RevertableSet's state is ({item: True, ...},); the items are its keys.
                HashSet<object> set = target as HashSet<object>;
                object[] tuple = state as object[];
                // A set whose state has another shape falls through to the checks below and
                // throws, since a HashSet is neither an Instance, a list nor a dictionary.
                if (set != null && tuple != null && tuple.Length > 0 && tuple[0] is Dictionary<object,object>) {
                    foreach (object item in ((Dictionary<object,object>)tuple[0]).Keys) set.Add(item);
                }
                else if (target is Instance) ((Instance)target).State = state;
                else if (!(target is List<object>) && !(target is Dictionary<object,object>)) throw new InvalidDataException("pickle build");
            }

            /// <summary>
            /// A repeated key keeps the last value; items set into an opaque Instance are dropped,
            /// and any other non-dictionary target throws.
            /// </summary>
            private static void SetItem(object target, object key, object value)
            {
                if (target is Dictionary<object,object>) ((Dictionary<object,object>)target)[key] = value;
                else if (!(target is Instance)) throw new InvalidDataException("pickle setitem");
            }

            /// <summary>
            /// Same rule as SetItem: lists take the item, Instances drop it, and other targets
            /// throw.
            /// </summary>
            private static void Append(object target, object item)
            {
                if (target is List<object>) ((List<object>)target).Add(item);
                else if (!(target is Instance)) throw new InvalidDataException("pickle append");
            }
        }
    }
}
