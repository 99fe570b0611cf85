// A stand-in for Microsoft SQL Server: the TDS token writer (results, errors, login tokens) and the reader
// of RPC parameter values.
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Writes TDS tokens into one reply message.
    /// </summary>
    public class TdsWriter
    {
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream buffer = new MemoryStream();

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }

        #region Primitives
        private void Byte(int value)
        {
            buffer.WriteByte((byte)value);
        }

        private void Bytes(byte[] value)
        {
            buffer.Write(value, 0, value.Length);
        }

        private void UInt16(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        private void Int32(int value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        private void ByteString(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        private void UInt16String(string value)
        {
            UInt16(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        private void Token(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            var data = inner.ToArray();
            Byte(token);
            UInt16(data.Length);
            Bytes(data);
        }
        #endregion

        #region Login tokens
        public void EnvironmentChange(int type, string newValue, string oldValue)
        {
            Token(0xE3, w =>
            {
                w.Byte(type);
                w.ByteString(newValue);
                w.ByteString(oldValue);
            });
        }

        public void EnvironmentChangeCollation(byte[] collation)
        {
            Token(0xE3, w =>
            {
                w.Byte(7);
                w.Byte(collation.Length);
                w.Bytes(collation);
                w.Byte(0);
            });
        }

        public void LoginAck()
        {
            Token(0xAD, w =>
            {
                w.Byte(1);
                w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.ByteString("Microsoft SQL Server");
                w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            });
        }

        public void Sspi(byte[] token)
        {
            Byte(0xED);
            UInt16(token.Length);
            Bytes(token);
        }
        #endregion

        #region Result tokens
        public void Done(byte token, ushort status, ushort command, long rowCount)
        {
            Byte(token);
            UInt16(status);
            UInt16(command);
            Bytes(BitConverter.GetBytes(rowCount));
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int32(value);
        }

        public void Error(SqlServerException error)
        {
            Token(0xAA, w =>
            {
                w.Int32(error.Number);
                w.Byte(error.State);
                w.Byte(error.Class);
                w.UInt16String(error.Message);
                w.ByteString(Environment.MachineName);
                w.ByteString(error.Procedure ?? "");
                w.Int32(error.LineNumber);
            });
        }

        public void Result(ResultSet result)
        {
            var kinds = new List<WireType>();
            Byte(0x81);
            UInt16(result.Columns.Count);
            for (int c = 0; c < result.Columns.Count; c++)
            {
                var kind = WireTypes.Choose(result.Columns[c].DeclaredType, result.Rows, c);
                kinds.Add(kind);
                Int32(0);
                // Every column is flagged nullable and carries user type 0, whatever the column
                // actually allows.
                UInt16(0x0001);
                switch (kind)
                {
                    case WireType.Int1: Byte(0x26); Byte(1); break;
                    case WireType.Int2: Byte(0x26); Byte(2); break;
                    case WireType.Int4: Byte(0x26); Byte(4); break;
                    case WireType.Int8: Byte(0x26); Byte(8); break;
                    case WireType.Bit: Byte(0x68); Byte(1); break;
                    case WireType.Float: Byte(0x6D); Byte(8); break;
                    case WireType.DateTime: Byte(0x6F); Byte(8); break;
                    case WireType.NVarChar: Byte(0xE7); UInt16(8000); Bytes(Collation); break;
                    case WireType.NVarCharMax: Byte(0xE7); UInt16(0xFFFF); Bytes(Collation); break;
                    case WireType.VarBinary: Byte(0xA5); UInt16(8000); break;
                    case WireType.VarBinaryMax: Byte(0xA5); UInt16(0xFFFF); break;
                }

                ByteString(result.Columns[c].Name ?? "");
            }

            foreach (var row in result.Rows)
            {
                Byte(0xD1);
                for (int c = 0; c < row.Length; c++)
                {
                    Value(kinds[c], row[c]);
                }
            }
        }

        private void Value(WireType kind, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (kind)
            {
                case WireType.Int1:
                case WireType.Int2:
                case WireType.Int4:
                case WireType.Int8:
                    if (isNull)
                    {
                        Byte(0);
                        break;
                    }

                    var number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    var bytes = BitConverter.GetBytes(number);
                    int size = kind == WireType.Int1 ? 1 : kind == WireType.Int2 ? 2 : kind == WireType.Int4 ? 4 : 8;
                    Byte(size);
                    buffer.Write(bytes, 0, size);
                    break;
                case WireType.Bit:
                    if (isNull)
                    {
                        Byte(0);
                        break;
                    }

                    Byte(1);
                    Byte(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0);
                    break;
                case WireType.Float:
                    if (isNull)
                    {
                        Byte(0);
                        break;
                    }

                    Byte(8);
                    Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                    break;
                case WireType.DateTime:
                    if (isNull)
                    {
                        Byte(0);
                        break;
                    }

                    var date = value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    var days = (date.Date - BaseDate).Days;
                    var ticks = (uint)Math.Round(date.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                    Byte(8);
                    Int32(days);
                    Bytes(BitConverter.GetBytes(ticks));
                    break;
                case WireType.NVarChar:
                    if (isNull)
                    {
                        UInt16(0xFFFF);
                        break;
                    }

                    var text = Encoding.Unicode.GetBytes(WireTypes.Text(value));
                    UInt16(text.Length);
                    Bytes(text);
                    break;
                case WireType.VarBinary:
                    if (isNull)
                    {
                        UInt16(0xFFFF);
                        break;
                    }

                    var binary = WireTypes.Binary(value);
                    UInt16(binary.Length);
                    Bytes(binary);
                    break;
                case WireType.NVarCharMax:
                case WireType.VarBinaryMax:
                    if (isNull)
                    {
                        Bytes(BitConverter.GetBytes(ulong.MaxValue));
                        break;
                    }

                    var data = kind == WireType.NVarCharMax ? Encoding.Unicode.GetBytes(WireTypes.Text(value)) : WireTypes.Binary(value);
                    Bytes(BitConverter.GetBytes((long)data.Length));
                    if (data.Length > 0)
                    {
                        Int32(data.Length);
                        Bytes(data);
                    }

                    Int32(0);
                    break;
            }
        }
        #endregion
    }

    public enum WireType
    {
        Int1,
        Int2,
        Int4,
        Int8,
        Bit,
        Float,
        DateTime,
        NVarChar,
        NVarCharMax,
        VarBinary,
        VarBinaryMax,
    }

    /// <summary>
    /// Chooses the TDS type of a result column from its declared T-SQL type, or from its values.
    /// </summary>
    public static class WireTypes
    {
        public static WireType Choose(string declaredType, List<object[]> rows, int column)
        {
            var type = (declaredType ?? "").ToLowerInvariant();
            int parenthesis = type.IndexOf('(');
            var baseType = (parenthesis >= 0 ? type.Substring(0, parenthesis) : type).Trim();
            // Columns are described with fewer types than SQL Server uses. Every integer is sent
            // as INTN, every exact or approximate number as an 8-byte FLTN, and every date or time
            // type as an 8-byte DATETIMEN. Every other non-binary type, char and varchar included,
            // is sent as NVARCHAR.
            switch (baseType)
            {
                case "tinyint": return WireType.Int1;
                case "smallint": return WireType.Int2;
                case "int":
                // A column declared int is sent as bigint when one of its values is outside the
                // int range, whereas SQL Server keeps the declared type.
                case "integer": return Fits(rows, column) ? WireType.Int4 : WireType.Int8;
                case "bigint": return WireType.Int8;
                case "bit": return WireType.Bit;
                case "float":
                case "real":
                case "decimal":
                case "numeric":
                case "money":
                // Decimal, numeric and money values travel as float here, so they lose their exact
                // scale.
                case "smallmoney": return WireType.Float;
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                // Date, datetime2 and smalldatetime also travel as datetime, so date-only columns
                // gain a midnight time and datetime2 values are rounded to 1/300 second.
                case "date": return WireType.DateTime;
                case "varbinary":
                case "binary":
                case "image": return Longest(rows, column) > 8000 ? WireType.VarBinaryMax : WireType.VarBinary;
                case "":
                    break;
                default:
                    return Longest(rows, column) > 4000 ? WireType.NVarCharMax : WireType.NVarChar;
            }

            object sample = null;
            foreach (var row in rows)
            {
                if (row[column] != null && !(row[column] is DBNull))
                {
                    sample = row[column];
                    break;
                }
            }

            if (sample is long || sample is int || sample is short || sample is byte)
            {
                return Fits(rows, column) ? WireType.Int4 : WireType.Int8;
            }

            if (sample is bool)
            {
                return WireType.Bit;
            }

            if (sample is double || sample is float || sample is decimal)
            {
                return WireType.Float;
            }

            if (sample is DateTime)
            {
                return WireType.DateTime;
            }

            if (sample is byte[])
            {
                return Longest(rows, column) > 8000 ? WireType.VarBinaryMax : WireType.VarBinary;
            }

            return Longest(rows, column) > 4000 ? WireType.NVarCharMax : WireType.NVarChar;
        }

        public static string Text(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }

            if (value is byte[])
            {
                return BitConverter.ToString((byte[])value).Replace("-", "");
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static byte[] Binary(object value)
        {
            return value as byte[] ?? Encoding.UTF8.GetBytes(Text(value));
        }

        private static bool Fits(List<object[]> rows, int column)
        {
            foreach (var row in rows)
            {
                var value = row[column];
                if (value is long && ((long)value > int.MaxValue || (long)value < int.MinValue))
                {
                    return false;
                }
            }

            return true;
        }

        private static int Longest(List<object[]> rows, int column)
        {
            int longest = 0;
            foreach (var row in rows)
            {
                var value = row[column];
                if (value is byte[])
                {
                    longest = Math.Max(longest, ((byte[])value).Length);
                }
                else if (value != null && !(value is DBNull))
                {
                    longest = Math.Max(longest, Text(value).Length);
                }
            }

            return longest;
        }
    }

    /// <summary>
    /// Reads RPC parameters: names, TYPE_INFO and values.
    /// </summary>
    public class TdsReader
    {
        private readonly byte[] data;
        private int position;

        public TdsReader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool AtEnd
        {
            get { return position >= data.Length || data[position] == 0x80 || data[position] == 0xFF; }
        }

        public int Byte()
        {
            return data[position++];
        }

        public int UInt16()
        {
            int value = BitConverter.ToUInt16(data, position);
            position += 2;
            return value;
        }

        private int Int32()
        {
            int value = BitConverter.ToInt32(data, position);
            position += 4;
            return value;
        }

        private byte[] Take(int count)
        {
            var value = new byte[count];
            Buffer.BlockCopy(data, position, value, 0, count);
            position += count;
            return value;
        }

        public string Unicode(int characters)
        {
            return Encoding.Unicode.GetString(Take(characters * 2));
        }

        private byte[] PartiallyLengthPrefixed()
        {
            ulong total = BitConverter.ToUInt64(data, position);
            position += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }

            var result = new MemoryStream();
            while (true)
            {
                int chunk = Int32();
                if (chunk == 0)
                {
                    return result.ToArray();
                }

                var part = Take(chunk);
                result.Write(part, 0, part.Length);
            }
        }

        /// <summary>
        /// Reads one TYPE_INFO and the value that follows it.
        /// </summary>
        public object Value()
        {
            int type = Byte();
            switch (type)
            {
                case 0x1F: return DBNull.Value;
                case 0x30: return (long)Byte();
                case 0x32: return Byte() != 0;
                case 0x34: return (long)BitConverter.ToInt16(Take(2), 0);
                case 0x38: return (long)Int32();
                case 0x7F: return BitConverter.ToInt64(Take(8), 0);
                case 0x3E: return BitConverter.ToDouble(Take(8), 0);
                case 0x3B: return (double)BitConverter.ToSingle(Take(4), 0);
                case 0x3D: return DateTimeValue(Take(8));
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6E:
                case 0x6F:
                case 0x24:
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0)
                        {
                            return DBNull.Value;
                        }

                        var bytes = Take(length);
                        switch (type)
                        {
                            case 0x26:
                                return length == 1 ? bytes[0] : length == 2 ? BitConverter.ToInt16(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                            case 0x68:
                                return bytes[0] != 0;
                            case 0x6D:
                                return length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                            case 0x6E:
                                return length == 4 ? BitConverter.ToInt32(bytes, 0) / 10000.0 : (((long)BitConverter.ToInt32(bytes, 0) << 32) | BitConverter.ToUInt32(bytes, 4)) / 10000.0;
                            case 0x24:
                                // A uniqueidentifier parameter is handed on as its string form,
                                // not as a Guid.
                                return new Guid(bytes).ToString();
                            default:
                                return DateTimeValue(bytes);
                        }
                    }

                case 0x6A:
                case 0x6C:
                    {
                        Byte();
                        Byte();
                        int scale = Byte();
                        int length = Byte();
                        if (length == 0)
                        {
                            return DBNull.Value;
                        }

                        var sign = Byte();
                        var magnitude = new byte[16];
                        Buffer.BlockCopy(Take(length - 1), 0, magnitude, 0, length - 1);
                        var value = new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), sign == 0, (byte)scale);
                        // Decimal and numeric parameters are turned into double, so values beyond
                        // double precision lose digits.
                        return (double)value;
                    }

                case 0x28:
                case 0x29:
                case 0x2A:
                case 0x2B:
                    {
                        int scale = type == 0x28 ? 0 : Byte();
                        int length = Byte();
                        if (length == 0)
                        {
                            return DBNull.Value;
                        }

                        var bytes = Take(length);
                        int timeLength = type == 0x28 ? 0 : type == 0x2B ? length - 5 : type == 0x2A ? length - 3 : length;
                        long time = 0;
                        for (int i = timeLength - 1; i >= 0; i--)
                        {
                            time = (time << 8) | bytes[i];
                        }

                        var timeOfDay = new TimeSpan((long)(time * Math.Pow(10, 7 - scale)));
                        if (type == 0x29)
                        {
                            // A time parameter is returned as a TimeSpan string rather than as a
                            // time value.
                            return timeOfDay.ToString();
                        }

                        int days = bytes[timeLength] | (bytes[timeLength + 1] << 8) | (bytes[timeLength + 2] << 16);
                        var value = new DateTime(1, 1, 1).AddDays(days).Add(timeOfDay);
                        if (type == 0x2B)
                        {
                            // A datetimeoffset is shifted from UTC by its offset into local time,
                            // and the offset itself is dropped.
                            value = value.AddMinutes(BitConverter.ToInt16(bytes, timeLength + 3));
                        }

                        return value;
                    }

                case 0xA7:
                case 0xAF:
                case 0xE7:
                case 0xEF:
                    {
                        int maximum = UInt16();
                        // The collation in TYPE_INFO is skipped, so varchar text is decoded with
                        // code page 1252, or Latin-1 where that is unavailable. SQL Server uses
                        // the code page of the collation instead.
                        Take(5);
                        byte[] bytes;
                        if (maximum == 0xFFFF)
                        {
                            bytes = PartiallyLengthPrefixed();
                        }
                        else
                        {
                            int length = UInt16();
                            bytes = length == 0xFFFF ? null : Take(length);
                        }

                        if (bytes == null)
                        {
                            return DBNull.Value;
                        }

                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Ansi.GetString(bytes);
                    }

                case 0xA5:
                case 0xAD:
                    {
                        int maximum = UInt16();
                        if (maximum == 0xFFFF)
                        {
                            return (object)PartiallyLengthPrefixed() ?? DBNull.Value;
                        }

                        int length = UInt16();
                        return length == 0xFFFF ? (object)DBNull.Value : Take(length);
                    }

                case 0x23:
                case 0x63:
                case 0x22:
                    {
                        Int32();
                        if (type != 0x22)
                        {
                            Take(5);
                        }

                        int length = Int32();
                        if (length == -1)
                        {
                            return DBNull.Value;
                        }

                        var bytes = Take(length);
                        return type == 0x22 ? (object)bytes : type == 0x63 ? Encoding.Unicode.GetString(bytes) : Ansi.GetString(bytes);
                    }

                default:
                    // Types with no case here, such as table-valued parameters, sql_variant, xml
                    // and user-defined types, fail with error 8016, though SQL Server accepts
                    // them.
                    throw new SqlServerException(8016, string.Format("The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{0:X2} is not supported.", type));
            }
        }

        private static Encoding Ansi
        {
            get
            {
                try
                {
                    return Encoding.GetEncoding(1252);
                }
                catch
                {
                    return Encoding.GetEncoding(28591);
                }
            }
        }

        private static DateTime DateTimeValue(byte[] bytes)
        {
            if (bytes.Length == 4)
            {
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2));
            }

            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(bytes, 4) * (TimeSpan.TicksPerSecond / 300.0)));
        }
    }
}
