/*
 * Enumerates five parameter value kinds, numbered zero to four.
 */
namespace ParquetFormat;

public enum BosParameterType
{
    Int = 0,
    Number = 1,
    Entity = 2,
    String = 3,
    Point = 4,
}
