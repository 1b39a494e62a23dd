using System.IO;
using System.Text;
using System;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// The Simulation Merge Object.
    /// </summary>
    public class SimulationMergeObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SimulationMergeObject"/> class.
        /// </summary>
        /// <param name="curSimTime">The Current Simulation Time.</param>
        /// <param name="minNextTime">The Min Next Time.</param>
        /// <param name="numIgwDone">The number of IG Work Done.</param>
        /// <param name="flags">The flags.</param>
        /// <param name="totIgs">The total number of Infrastructure Groups.</param>
        /// <param name="numHosts">The number of hosts.</param>
        /// <param name="code">The message code.</param>
        /// <param name="reserved">The reserved object.</param>
        public SimulationMergeObject(
            ulong curSimTime,
            ulong minNextTime,
            uint numIgwDone,
            uint flags,
            uint totIgs,
            uint numHosts,
            uint code,
            uint reserved)
        {
            // This type is serialized by the two static methods below, each with a fixed layout of
            // 40 bytes.
            CurSimTime = curSimTime;
            MinNextTime = minNextTime;
            NumIgwDone = numIgwDone;
            Flags = flags;
            TotIgs = totIgs;
            NumHosts = numHosts;
            Code = code;
            Reserved = reserved;
        }

        /// <summary>
        /// Gets the Current Simulation Time.
        /// </summary>
        public ulong CurSimTime { get; private set; }

        /// <summary>
        /// Gets or sets the Next Simulation Time.
        /// </summary>
        public ulong MinNextTime { get; set; }

        /// <summary>
        /// Gets or sets the number of IG that have finished a work.
        /// </summary>
        public uint NumIgwDone { get; set; }

        /// <summary>
        /// Gets the flags.
        /// </summary>
        public uint Flags { get; private set; }

        /// <summary>
        /// Gets the total number of IGs.
        /// </summary>
        public uint TotIgs { get; private set; }

        /// <summary>
        /// Gets the number of hosts.
        /// </summary>
        public uint NumHosts { get; private set; }

        /// <summary>
        /// Gets the code.
        /// </summary>
        public uint Code { get; private set; }

        /// <summary>
        /// Gets the reserved for internal usage.
        /// </summary>
        public uint Reserved { get; private set; }

        /// <summary>
        /// Serialize object into a stream.
        /// </summary>
        /// <param name="obj">The result of serialization.</param>
        /// <param name="stream">The input target stream.</param>
        public static void Serialize(SimulationMergeObject obj, Stream stream)
        {
            // leaveOpen is true, so the caller's stream stays open after serialization.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                using StreamWriter streamWriter = new StreamWriter(stream, Encoding.ASCII, 0x400, true);

                // BitConverter uses the machine's byte order. Both ends must share the same
                // endianness.
                writer.Write(BitConverter.GetBytes(obj.CurSimTime));
                writer.Write(BitConverter.GetBytes(obj.MinNextTime));
                // The layout is two 8-byte times followed by six 4-byte values. Deserialize must
                // read the fields in exactly this order.
                writer.Write(BitConverter.GetBytes(obj.NumIgwDone));
                writer.Write(BitConverter.GetBytes(obj.Flags));
                writer.Write(BitConverter.GetBytes(obj.TotIgs));
                writer.Write(BitConverter.GetBytes(obj.NumHosts));
                writer.Write(BitConverter.GetBytes(obj.Code));
                writer.Write(BitConverter.GetBytes(obj.Reserved));
            }
        }

        /// <summary>
        /// Deserialize from stream.
        /// </summary>
        /// <param name="stream">The input target stream.</param>
        /// <returns>Deserialized instance of <see cref="SimulationMergeObject"/> object.</returns>
        public static SimulationMergeObject? Deserialize(Stream stream)
        {
            using BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true);
            using StreamReader streamReader = new StreamReader(stream, Encoding.ASCII, true, 0x400, true);

            // Each ReadBytes call must return the full width. A truncated stream makes the
            // BitConverter call throw.
            ulong curSimTime = BitConverter.ToUInt64(reader.ReadBytes(8), 0);
            ulong minNextTime = BitConverter.ToUInt64(reader.ReadBytes(8), 0);
            uint numIgwDone = BitConverter.ToUInt32(reader.ReadBytes(4), 0);
            uint flags = BitConverter.ToUInt32(reader.ReadBytes(4), 0);
            uint totIgs = BitConverter.ToUInt32(reader.ReadBytes(4), 0);
            uint numHosts = BitConverter.ToUInt32(reader.ReadBytes(4), 0);
            uint code = BitConverter.ToUInt32(reader.ReadBytes(4), 0);
            uint reserved = BitConverter.ToUInt32(reader.ReadBytes(4), 0);
            // A fully read record always produces an object, so this method never returns null.
            return new SimulationMergeObject(curSimTime, minNextTime, numIgwDone, flags, totIgs, numHosts, code, reserved);
        }

        /// <summary>
        /// Converts the object instance into a string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Only the time and progress fields are printed. TotIgs, NumHosts, Code and Reserved
            // are left out.
            return $"CurSimTime:{CurSimTime}, MinNextTime:{MinNextTime}, NumIgwDone:{NumIgwDone}, Flags:{Flags}";
        }
    }
}
