/*
 * Stand-in for the old class-based FlatBuffers runtime API (namespace FlatBuffers) that the
 * generated tables of FuelPump were written against, on top of the Google.FlatBuffers package: a Table
 * base class, Offset<T> of a class, StartObject/EndObject. Only what the generated files call.
 */
namespace FlatBuffers
{
    public class ByteBuffer : Google.FlatBuffers.ByteBuffer
    {
        public ByteBuffer(byte[] buffer) : base(buffer) { }
    }

    public struct Offset<T> where T : class
    {
        public int Value;
        public Offset(int value) { Value = value; }
    }

    public struct StringOffset
    {
        public int Value;
        public StringOffset(int value) { Value = value; }
    }

    public struct VectorOffset
    {
        public int Value;
        public VectorOffset(int value) { Value = value; }
    }

    public class FlatBufferBuilder : Google.FlatBuffers.FlatBufferBuilder
    {
        public FlatBufferBuilder(int initialSize) : base(initialSize) { }

        public void StartObject(int numfields) => StartTable(numfields);

        public int EndObject() => EndTable();

        public new StringOffset CreateString(string s) => new StringOffset(base.CreateString(s).Value);

        public new VectorOffset EndVector() => new VectorOffset(base.EndVector().Value);
    }

    /// <summary>A view onto one table of a buffer; the generated classes re-point it with __init.</summary>
    public abstract class Table
    {
        protected int bb_pos;
        protected ByteBuffer bb;

        private Google.FlatBuffers.Table View => new Google.FlatBuffers.Table(bb_pos, bb);

        protected int __offset(int vtableOffset) => View.__offset(vtableOffset);

        protected int __indirect(int offset) => View.__indirect(offset);

        protected string __string(int offset) => View.__string(offset);

        protected int __vector_len(int offset) => View.__vector_len(offset);

        protected int __vector(int offset) => View.__vector(offset);

        /// <summary>Points t at the table that the union field at offset refers to.</summary>
        protected TTable __union<TTable>(TTable t, int offset) where TTable : Table
        {
            t.bb_pos = __indirect(offset + bb_pos);
            t.bb = bb;
            return t;
        }
    }
}
