/*
 * Numeric codes from the SQLite file format used by the parser: PageType lists b-tree page type
 * bytes and FieldType lists record serial types.
 */
namespace Zalnenor.SqliteParser
{
    using System;

    public enum PageType
    {
        Unused        =  0,
        IndexInterior =  2,
        TableInterior =  5,
        IndexLeaf     = 10,
        TableLeaf     = 13,
    }

    public enum FieldType : UInt64
    {
        Null       = 0,
        Integer8   = 1,
        Integer16  = 2,
        Integer24  = 3,
        Integer32  = 4,
        Integer48  = 5,
        Integer64  = 6,
        Float64    = 7,
        Zero       = 8,
        One        = 9,
        /// <summary>
        /// The SQLite format reserves serial types 10 and 11 for internal use.
        /// </summary>
        Internal1  = 10,
        Internal2  = 11,
        Blob       = 12,
        String     = 13,
    }
}
