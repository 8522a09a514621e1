namespace Zalnenor.SqliteParser
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Reads the records of a table straight from the b-tree pages of a SQLite database file,
    /// without a SQLite engine.
    /// </summary>
    public class SqliteFileReader : IDisposable
    {
        /// <summary>
        /// Raised by ReadTable once for every record of the table, in rowid order.
        /// </summary>
        public event EventHandler<TableRecordReadEventArgs> TableRecordRead;

        public SqliteFileReader(String filePath)
        {
            this._stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = this.ReadBytes(0, 100);
            if (Encoding.ASCII.GetString(header, 0, 16) != "SQLite format 3\0")
            {
                throw new InvalidDataException("Not a SQLite database file: " + filePath);
            }

            // A page size of 1 stands for 65536; the byte at offset 20 is the reserved space at the end of each page.
            var pageSize = (Int32)ReadUInt(header, 16, 2);
            this._pageSize = pageSize == 1 ? 65536 : pageSize;
            this._usableSize = this._pageSize - header[20];
            switch (ReadUInt(header, 56, 4))
            {
                case 2:
                    this._encoding = Encoding.Unicode;
                    break;
                case 3:
                    this._encoding = Encoding.BigEndianUnicode;
                    break;
                default:
                    this._encoding = Encoding.UTF8;
                    break;
            }
        }

        //#######################################################################

        /// <summary>
        /// Finds the table in the schema and raises TableRecordRead for each of its records.
        /// </summary>
        public void ReadTable(String tableName)
        {
            // The schema table has its root on page 1; its columns are type, name, tbl_name, rootpage, sql.
            var rootPage = 0L;
            this.ReadTree(1, fields =>
            {
                if (rootPage == 0 && fields.Length > 3 && "table".Equals(fields[0].Value) && tableName.Equals(fields[1].Value as String, StringComparison.OrdinalIgnoreCase))
                {
                    rootPage = (Int64)fields[3].Value;
                }
            });

            if (rootPage == 0)
            {
                throw new InvalidDataException("Table not found: " + tableName);
            }

            this.ReadTree(rootPage, fields => this.TableRecordRead?.Invoke(this, new TableRecordReadEventArgs(fields)));
        }

        //#######################################################################

        public void Dispose() => this._stream.Dispose();

        //#######################################################################

        private void ReadTree(Int64 pageNumber, Action<Field[]> onRecord)
        {
            var page = this.ReadBytes((pageNumber - 1) * this._pageSize, this._pageSize);
            // Page 1 begins with the 100-byte file header.
            var offset = pageNumber == 1 ? 100 : 0;
            var pageType = (PageType)page[offset];
            var cellCount = (Int32)ReadUInt(page, offset + 3, 2);
            var cellPointers = offset + (pageType == PageType.TableInterior ? 12 : 8);

            switch (pageType)
            {
                case PageType.TableInterior:
                    // Each cell holds a left child page and a rowid key; the right-most child follows the cells.
                    for (var i = 0; i < cellCount; i++)
                    {
                        var cell = (Int32)ReadUInt(page, cellPointers + 2 * i, 2);
                        this.ReadTree((Int64)ReadUInt(page, cell, 4), onRecord);
                    }

                    this.ReadTree((Int64)ReadUInt(page, offset + 8, 4), onRecord);
                    break;

                case PageType.TableLeaf:
                    for (var i = 0; i < cellCount; i++)
                    {
                        var cell = (Int32)ReadUInt(page, cellPointers + 2 * i, 2);
                        var payloadSize = ReadVarint(page, ref cell);
                        ReadVarint(page, ref cell); // rowid
                        onRecord(this.ParseRecord(this.ReadPayload(page, cell, payloadSize)));
                    }
                    break;

                default:
                    throw new InvalidDataException("Page " + pageNumber + " is not a table page: " + pageType);
            }
        }

        //#######################################################################

        private Byte[] ReadPayload(Byte[] page, Int32 offset, Int64 size)
        {
            // A payload larger than the page can hold keeps its first part in the cell and the rest
            // in a chain of overflow pages, each starting with the number of the next one.
            var payload = new Byte[size];
            var maxLocal = this._usableSize - 35;
            var local = size;
            if (size > maxLocal)
            {
                var minLocal = (this._usableSize - 12) * 32 / 255 - 23;
                local = minLocal + (size - minLocal) % (this._usableSize - 4);
                if (local > maxLocal)
                {
                    local = minLocal;
                }
            }

            Array.Copy(page, offset, payload, 0, local);
            var overflowPage = local < size ? (Int64)ReadUInt(page, offset + (Int32)local, 4) : 0;
            for (var done = local; done < size;)
            {
                var overflow = this.ReadBytes((overflowPage - 1) * this._pageSize, this._pageSize);
                var count = Math.Min(size - done, this._usableSize - 4);
                Array.Copy(overflow, 4, payload, done, count);
                done += count;
                overflowPage = (Int64)ReadUInt(overflow, 0, 4);
            }

            return payload;
        }

        //#######################################################################

        private Field[] ParseRecord(Byte[] record)
        {
            // The record header is its own size followed by one serial type per column; the values follow it.
            var position = 0;
            var headerSize = ReadVarint(record, ref position);
            var serialTypes = new List<Int64>();
            while (position < headerSize)
            {
                serialTypes.Add(ReadVarint(record, ref position));
            }

            var fields = new Field[serialTypes.Count];
            position = (Int32)headerSize;
            for (var i = 0; i < fields.Length; i++)
            {
                fields[i] = this.ReadField(record, serialTypes[i], ref position);
            }

            return fields;
        }

        //#######################################################################

        private Field ReadField(Byte[] record, Int64 serialType, ref Int32 position)
        {
            var type = serialType >= 12 ? (serialType % 2 == 0 ? FieldType.Blob : FieldType.String) : (FieldType)serialType;
            switch (type)
            {
                case FieldType.Null:
                    return new Field(type, null);

                case FieldType.Integer8:
                case FieldType.Integer16:
                case FieldType.Integer24:
                case FieldType.Integer32:
                case FieldType.Integer48:
                case FieldType.Integer64:
                {
                    // Big-endian two's complement of 1, 2, 3, 4, 6 or 8 bytes.
                    var size = IntegerSizes[serialType];
                    var shift = 64 - 8 * size;
                    var value = (Int64)(ReadUInt(record, position, size) << shift) >> shift;
                    position += size;
                    return new Field(type, value);
                }

                case FieldType.Float64:
                {
                    var value = BitConverter.Int64BitsToDouble((Int64)ReadUInt(record, position, 8));
                    position += 8;
                    return new Field(type, value);
                }

                case FieldType.Zero:
                    return new Field(type, 0L);

                case FieldType.One:
                    return new Field(type, 1L);

                case FieldType.Blob:
                {
                    var value = new Byte[(serialType - 12) / 2];
                    Array.Copy(record, position, value, 0, value.Length);
                    position += value.Length;
                    return new Field(type, value);
                }

                case FieldType.String:
                {
                    var length = (Int32)((serialType - 13) / 2);
                    var value = this._encoding.GetString(record, position, length);
                    position += length;
                    return new Field(type, value);
                }

                default:
                    throw new InvalidDataException("Serial type " + serialType + " is reserved for internal use");
            }
        }

        //#######################################################################

        private Byte[] ReadBytes(Int64 position, Int32 count)
        {
            var buffer = new Byte[count];
            this._stream.Position = position;
            for (var read = 0; read < count;)
            {
                var n = this._stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException("SQLite file ends inside page at " + position);
                }

                read += n;
            }

            return buffer;
        }

        //#######################################################################

        private static UInt64 ReadUInt(Byte[] data, Int32 offset, Int32 size)
        {
            UInt64 value = 0;
            for (var i = 0; i < size; i++)
            {
                value = (value << 8) | data[offset + i];
            }

            return value;
        }

        //#######################################################################

        private static Int64 ReadVarint(Byte[] data, ref Int32 position)
        {
            // Up to eight bytes of seven bits each, high bit set while more follow; a ninth byte gives all eight bits.
            Int64 value = 0;
            for (var i = 0; i < 8; i++)
            {
                var b = data[position++];
                value = (value << 7) | (b & 0x7FL);
                if (b < 0x80)
                {
                    return value;
                }
            }

            return (value << 8) | data[position++];
        }

        //#######################################################################

        private static readonly Int32[] IntegerSizes = { 0, 1, 2, 3, 4, 6, 8 };

        private readonly FileStream _stream;
        private readonly Int32 _pageSize;
        private readonly Int32 _usableSize;
        private readonly Encoding _encoding;
    }
}
