/*
 * FLRDataFrame holds one parsed detector line: the DataType from its key, the comma-separated
 * values and their count. FLRSTATUS is a plain status holder.
 */
namespace PelteTor.Modules
{
    public class FLRSTATUS
    {
        public string Systen { get; set; }
        public string Error { get; set; }
        public float Excit { get; set; }
        public float Emit { get; set; }
        public int Led { get; set; }
    }
    public class FLRDataFrame
    {
        public float Times { get; set; }
        public int Nums { get; set; }
        public List<double> Data { get; set; }
        public DataType DataType { get; set; }
    }
}
