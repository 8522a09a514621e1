namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Xunit;
    using Zalnenor.SqliteParser;

    /// <summary>
    /// The SQLite file reader's rules, each on a file that the SQLite engine wrote.
    /// </summary>
    public class SqliteFileReaderTests : IDisposable
    {
        private readonly String _directory = Path.Combine(Path.GetTempPath(), "sqlite-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(this._directory, true);

        private String MakeDatabase(Action<SqliteTestDatabase> fill)
        {
            var path = Path.Combine(this._directory, Guid.NewGuid().ToString("N") + ".db");
            using (var database = new SqliteTestDatabase(path))
            {
                fill(database);
            }

            return path;
        }

        private static List<Field[]> ReadTable(String path, String table)
        {
            var records = new List<Field[]>();
            using (var reader = new SqliteFileReader(path))
            {
                reader.TableRecordRead += (s, e) => records.Add(e.Fields);
                reader.ReadTable(table);
            }

            return records;
        }

        [Fact]
        public void ReadsEachSerialTypeAsItsValue()
        {
            var values = new Object[] { null, 0L, 1L, -100L, 1000L, -100000L, 100000000L, -100000000000L, 1000000000000000L, 1.5, new Byte[] { 1, 2, 3 }, "text é" };
            var path = this.MakeDatabase(d =>
            {
                d.Execute("CREATE TABLE t (c0, c1, c2, c3, c4, c5, c6, c7, c8, c9, c10, c11)");
                d.Execute("INSERT INTO t VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", values);
            });

            var fields = ReadTable(path, "t").Single();

            Assert.Equal(new[] { FieldType.Null, FieldType.Zero, FieldType.One, FieldType.Integer8, FieldType.Integer16, FieldType.Integer24, FieldType.Integer32, FieldType.Integer48, FieldType.Integer64, FieldType.Float64, FieldType.Blob, FieldType.String }, fields.Select(f => f.Type).ToArray());
            Assert.Equal(values, fields.Select(f => f.Value));
        }

        [Fact]
        public void RefusesTheSerialTypesReservedForInternalUse()
        {
            // One record holding 0 is stored as: payload size 2, rowid 1, header size 2, serial type 8 (Zero).
            var path = this.MakeDatabase(d =>
            {
                d.Execute("CREATE TABLE t (c)");
                d.Execute("INSERT INTO t VALUES (?)", 0L);
            });
            var bytes = File.ReadAllBytes(path);
            var record = Enumerable.Range(1024, 1024).Last(i => bytes[i] == 2 && bytes[i + 1] == 1 && bytes[i + 2] == 2 && bytes[i + 3] == 8);

            foreach (var reserved in new Byte[] { (Byte)FieldType.Internal1, (Byte)FieldType.Internal2 })
            {
                bytes[record + 3] = reserved;
                File.WriteAllBytes(path, bytes);
                Assert.Throws<InvalidDataException>(() => ReadTable(path, "t"));
            }
        }

        [Fact]
        public void FollowsTheOverflowChainsOfLargeValues()
        {
            // With 1024-byte pages a record just over the page keeps only the minimum in the cell, a
            // larger one keeps more; the freed pages of a deleted record make the last chain jump.
            String Text(Int32 length, Char c) => String.Concat(Enumerable.Range(0, length).Select(i => (Char)(c + i % 10)));
            var values = new[] { "x", Text(995, 'a'), Text(5000, 'k'), Text(9000, 'A') };
            var path = this.MakeDatabase(d =>
            {
                d.Execute("CREATE TABLE t (name, value)");
                d.Execute("INSERT INTO t VALUES (?, ?)", "freed", Text(4000, '0'));
                foreach (var value in values)
                {
                    d.Execute("INSERT INTO t VALUES (?, ?)", "kept", value);
                }

                d.Execute("DELETE FROM t WHERE name = ?", "freed");
                d.Execute("UPDATE t SET value = ? WHERE value = ?", values[3] + "!", values[3]);
            });
            values[3] += "!";

            var records = ReadTable(path, "t");

            Assert.Equal(values, records.Select(r => r[1].Value));
        }

        [Fact]
        public void WalksInteriorPagesInRowOrder()
        {
            var path = this.MakeDatabase(d =>
            {
                d.Execute("CREATE TABLE other (a)");
                d.Execute("CREATE TABLE t (n, padding)");
                for (var i = 0; i < 500; i++)
                {
                    d.Execute("INSERT INTO t VALUES (?, ?)", (Int64)i, new String('p', 50));
                }
            });

            var records = ReadTable(path, "t");

            Assert.Equal(Enumerable.Range(0, 500).Select(i => (Object)(Int64)i), records.Select(r => r[0].Value));
            Assert.Empty(ReadTable(path, "other"));
        }

        [Fact]
        public void RefusesAMissingTableAndAFileThatIsNoDatabase()
        {
            var path = this.MakeDatabase(d => d.Execute("CREATE TABLE t (c)"));
            Assert.Throws<InvalidDataException>(() => ReadTable(path, "missing"));

            File.WriteAllText(path, new String('x', 200));
            Assert.Throws<InvalidDataException>(() => new SqliteFileReader(path));
        }
    }
}
