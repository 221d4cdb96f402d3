// Replaces the workstation's library FileInteraction (a stand-in): writes scans as a netCDF classic file
// in the ANDI layout.
using System.Buffers.Binary;
using System.Drawing;
using System.Text;
using PelteTor.Logger;

namespace FileInteraction
{
    public class ChromData
    {
        public float Time { get; set; }
        public List<PointF> MassData { get; set; } = new List<PointF>();
    }

    public static class FileCDF
    {
        private const int NC_DIMENSION = 10;
        private const int NC_VARIABLE = 11;
        private const int NC_INT = 4;
        private const int NC_FLOAT = 5;

        /// <summary>
        /// scan_number is the record dimension, so a save with no scans has no records rather than
        /// a fixed dimension of length 0, which the format reads as unlimited. The point dimension
        /// and its variables are left out when there are no points.
        /// </summary>
        public static bool CreatCDFFile(string path, List<ChromData> datas)
        {
            try
            {
                var points = datas.SelectMany(x => x.MassData).ToList();
                var dims = new List<(string Name, int Length)> { ("scan_number", 0) };
                // Fixed variables: name, dimension, type and values as big-endian bytes.
                var fixedVars = new List<(string Name, int Dim, int Type, byte[] Data)>();
                if (points.Count > 0)
                {
                    dims.Add(("point_number", points.Count));
                    fixedVars.Add(("mass_values", 1, NC_FLOAT, Floats(points.Select(p => p.X))));
                    fixedVars.Add(("intensity_values", 1, NC_FLOAT, Floats(points.Select(p => p.Y))));
                }
                var recordVars = new List<(string Name, int Dim, int Type, byte[] Data)>
                {
                    ("scan_acquisition_time", 0, NC_FLOAT, Floats(datas.Select(x => x.Time))),
                    ("point_count", 0, NC_INT, Ints(datas.Select(x => x.MassData.Count)))
                };

                int headerSize = Header(datas.Count, dims, fixedVars, recordVars, 0).Length;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using var file = File.Create(path);
                file.Write(Header(datas.Count, dims, fixedVars, recordVars, headerSize));
                fixedVars.ForEach(v => file.Write(v.Data));
                // Each record holds one value of every record variable, in their order.
                for (int i = 0; i < datas.Count; i++)
                {
                    recordVars.ForEach(v => file.Write(v.Data, i * 4, 4));
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        private static byte[] Header(int numrecs, List<(string Name, int Length)> dims,
            List<(string Name, int Dim, int Type, byte[] Data)> fixedVars,
            List<(string Name, int Dim, int Type, byte[] Data)> recordVars, int begin)
        {
            var header = new List<byte>(Encoding.ASCII.GetBytes("CDF\u0001"));
            header.AddRange(Ints(new[] { numrecs, NC_DIMENSION, dims.Count }));
            dims.ForEach(d =>
            {
                AddName(header, d.Name);
                header.AddRange(Ints(new[] { d.Length }));
            });
            // No global attributes: ABSENT is a zero tag and a zero count.
            header.AddRange(Ints(new[] { 0, 0, NC_VARIABLE, fixedVars.Count + recordVars.Count }));
            int offset = begin;
            foreach (var v in fixedVars.Concat(recordVars))
            {
                // Dimension 0, scan_number, makes a record variable: one value a record.
                int vsize = v.Dim == 0 ? 4 : v.Data.Length;
                AddName(header, v.Name);
                header.AddRange(Ints(new[] { 1, v.Dim, 0, 0, v.Type, vsize, offset }));
                // Fixed data lies one variable after another; a record variable begins at its place in the first record.
                offset += vsize;
            }
            return header.ToArray();
        }

        private static void AddName(List<byte> header, string name)
        {
            header.AddRange(Ints(new[] { name.Length }));
            header.AddRange(Encoding.ASCII.GetBytes(name));
            header.AddRange(new byte[(4 - name.Length % 4) % 4]);
        }

        private static byte[] Ints(IEnumerable<int> values)
        {
            return values.SelectMany(x =>
            {
                var bytes = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(bytes, x);
                return bytes;
            }).ToArray();
        }

        private static byte[] Floats(IEnumerable<float> values)
        {
            return Ints(values.Select(BitConverter.SingleToInt32Bits));
        }
    }
}
