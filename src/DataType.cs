/*
 * Holds the module-level DataType enumeration.
 */
namespace PelteTor.Modules
{
    public enum DataType
    {
        DATA2D,
        DATA3D,
        DATALD
    }
}
