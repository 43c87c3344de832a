using System.Collections.Generic;
using System.IO;
using static Planet.Lib;

namespace Planet.Tests
{
    /// <summary>
    /// Assembles a compiled owl program as owlInterpreter.Load reads it: per sub a kind byte and the owlSub.Load header
    /// (message routines then their name), ENDD, Int32 code length, the shared code (each sub body ended by SUB_END).
    /// Code items: owlCmd / owlLifeDot / byte are one byte, float or int is NUM_VAL + Single, string is STR_VAL +
    /// string, an Ex is an expression ended by ENDD, a nested Code is an Int16 length and its bytes, an object[] is its items.
    /// </summary>
    internal sealed class OwlWriter
    {
        internal sealed class Code
        {
            public readonly MemoryStream Bytes = new MemoryStream();

            public Code(params object[] items)
            {
                Put(new BinaryWriter(Bytes), items);
            }

            /// <summary>
            /// Types not listed, such as double or null, write nothing.
            /// </summary>
            private static void Put(BinaryWriter w, object o)
            {
                switch (o)
                {
                    case owlCmd c: w.Write((byte)c); break;
                    case owlLifeDot d: w.Write((byte)d); break;
                    case byte b: w.Write(b); break;
                    case float f: w.Write((byte)owlCmd.NUM_VAL); w.Write(f); break;
                    // Ints are stored as Single, so 45 becomes NUM_VAL followed by 45.0f.
                    case int i: w.Write((byte)owlCmd.NUM_VAL); w.Write((float)i); break;
                    case string s: w.Write((byte)owlCmd.STR_VAL); w.Write(s); break;
                    case Ex e: Put(w, e.Items); w.Write((byte)owlCmd.ENDD); break;
                    // The Int16 length limits a nested block to 32767 bytes.
                    case Code k: w.Write((short)k.Bytes.Length); w.Write(k.Bytes.ToArray()); break;
                    case object[] a: foreach (object x in a) Put(w, x); break;
                }
            }
        }

        internal sealed class Ex
        {
            public readonly object[] Items;
            /// <summary>
            /// The array is kept as given, not copied.
            /// </summary>
            public Ex(params object[] items) { Items = items; }
        }

        /// <summary>An expression, a length-prefixed expression, a block ended by ENDD or by ENDD_LOOP.</summary>
        public static Ex X(params object[] items) => new Ex(items);
        public static Code Cond(params object[] items) => new Code(new Ex(items));
        public static Code Body(params object[] items) => new Code(items, owlCmd.ENDD);
        public static Code Loop(params object[] items) => new Code(items, owlCmd.ENDD_LOOP);

        private sealed class Sub
        {
            public owlCmd Kind;
            public string Name;
            public byte Params;
            public object[] Decls;
            public Code Body;
        }

        private readonly List<Sub> subs = new List<Sub>();

        /// <summary>Adds a sub; decls are the declarations (owlCmd kind, then int/float/byte values as owlSub.Load reads).</summary>
        public OwlWriter Add(owlCmd kind, Code body, object[] decls = null, byte paramCount = 0, string name = null)
        {
            // A missing body still gives an empty sub, whose code is only SUB_END.
            subs.Add(new Sub { Kind = kind, Name = name, Params = paramCount, Decls = decls ?? new object[0], Body = body ?? new Code() });
            return this;
        }

        public MemoryStream Stream()
        {
            var code = new MemoryStream();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (Sub s in subs)
            {
                // Offset of this body in the shared code; it must stay below 32768 to fit the
                // Int16.
                short start = (short)code.Length;
                s.Body.Bytes.WriteTo(code);
                // This byte counts towards later offsets, which is why an empty general sub shifts
                // the next one by 1.
                code.WriteByte((byte)owlCmd.SUB_END);

                w.Write((byte)s.Kind);
                w.Write(start);
                w.Write(s.Params);
                int locals = 0;
                // Only owlCmd entries count as locals; their values do not. {VAR_FLOATSQ_INIT, 2,
                // 3f, 5f} counts 1.
                foreach (object o in s.Decls) if (o is owlCmd) locals++;
                w.Write((byte)locals);
                foreach (object o in s.Decls)
                {
                    switch (o)
                    {
                        case owlCmd c: w.Write((byte)c); break;
                        case byte b: w.Write(b); break;
                        // Unlike in code, an int here is a raw Int32, not NUM_VAL followed by a
                        // Single.
                        case int i: w.Write(i); break;
                        case float f: w.Write(f); break;
                    }
                }
                if (s.Kind == owlCmd.MSG_ROUTINE) w.Write(s.Name);
            }
            // ENDD ends the sub headers; the code length and the code follow.
            w.Write((byte)owlCmd.ENDD);
            w.Write((int)code.Length);
            code.WriteTo(ms);
            // Rewound so the reader starts at the first header.
            ms.Position = 0;
            return ms;
        }
    }
}
