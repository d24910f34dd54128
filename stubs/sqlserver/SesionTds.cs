// Part of the SQL Server stand-in: one client connection, spoken in TDS 7.4 (PRELOGIN, LOGIN7,
// SQL batches and RPC calls), each statement run in PostgreSQL and its rows sent back as TDS tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    internal class SesionTds
    {
        private const int TAMANO_PAQUETE = 4096;
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, sort id 52, code page 1252.
        private static readonly byte[] COLACION = new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BASE_DATETIME = new DateTime(1900, 1, 1);

        private readonly TcpClient _cliente;
        private readonly NetworkStream _red;
        private readonly BaseDatos _baseDatos;
        private NpgsqlConnection _conexion;

        private class Parametro
        {
            public string Nombre;
            public object Valor;
            public NpgsqlDbType Tipo;
        }

        public SesionTds(TcpClient cliente, BaseDatos baseDatos)
        {
            _cliente = cliente;
            _red = cliente.GetStream();
            _baseDatos = baseDatos;
        }

        public void Atender()
        {
            try
            {
                byte tipo;
                byte[] datos;
                while (LeerMensaje(out tipo, out datos))
                {
                    byte[] respuesta = Responder(tipo, datos);
                    if (respuesta != null) Enviar(respuesta);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (_conexion != null) _conexion.Dispose();
                _cliente.Close();
            }
        }

        /// <summary>
        /// The response to one message, or null for a message that gets none. Whatever fails while
        /// reading or running it goes back as an ERROR token, so the client's own error path shows it.
        /// </summary>
        private byte[] Responder(byte tipo, byte[] datos)
        {
            try
            {
                if (tipo == 0x12) return RespuestaPrelogin();
                if (tipo == 0x10) return RespuestaLogin();
                if (tipo == 0x01) return Ejecutar(LeerLote(datos), new List<Parametro>(), false);
                if (tipo == 0x03) return EjecutarRpc(datos);
                if (tipo == 0x06) return Done(0xFD, 0x0020, 0);
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return Error(ex.Message, tipo == 0x03);
            }
        }

        private bool LeerMensaje(out byte tipo, out byte[] datos)
        {
            MemoryStream mensaje = new MemoryStream();
            tipo = 0;
            datos = null;
            while (true)
            {
                byte[] cabecera = LeerExacto(8);
                if (cabecera == null) return false;
                tipo = cabecera[0];
                byte[] cuerpo = LeerExacto(((cabecera[2] << 8) | cabecera[3]) - 8);
                if (cuerpo == null) return false;
                mensaje.Write(cuerpo, 0, cuerpo.Length);
                if ((cabecera[1] & 0x01) != 0) break;
            }
            datos = mensaje.ToArray();
            return true;
        }

        private byte[] LeerExacto(int largo)
        {
            byte[] buffer = new byte[largo];
            int leidos = 0;
            while (leidos < largo)
            {
                int n = _red.Read(buffer, leidos, largo - leidos);
                if (n == 0) return null;
                leidos += n;
            }
            return buffer;
        }

        /// <summary>
        /// Sends a whole response as tabular-result packets no larger than the packet size.
        /// </summary>
        private void Enviar(byte[] datos)
        {
            int posicion = 0;
            byte paquete = 1;
            do
            {
                int n = Math.Min(TAMANO_PAQUETE - 8, datos.Length - posicion);
                bool ultimo = posicion + n >= datos.Length;
                byte[] cabecera = new byte[] { 0x04, (byte)(ultimo ? 0x01 : 0x00), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, paquete++, 0 };
                _red.Write(cabecera, 0, 8);
                _red.Write(datos, posicion, n);
                posicion += n;
            }
            while (posicion < datos.Length);
        }

        /// <summary>
        /// VERSION, ENCRYPTION (NOT_SUP, so nothing is encrypted), INSTOPT and MARS.
        /// </summary>
        private static byte[] RespuestaPrelogin()
        {
            byte[][] opciones = new byte[][] { new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] tokens = new byte[] { 0x00, 0x01, 0x02, 0x04 };
            MemoryStream respuesta = new MemoryStream();
            int desplazamiento = opciones.Length * 5 + 1;
            for (int i = 0; i < opciones.Length; i++)
            {
                respuesta.WriteByte(tokens[i]);
                respuesta.WriteByte((byte)(desplazamiento >> 8));
                respuesta.WriteByte((byte)desplazamiento);
                respuesta.WriteByte(0);
                respuesta.WriteByte((byte)opciones[i].Length);
                desplazamiento += opciones[i].Length;
            }
            respuesta.WriteByte(0xFF);
            foreach (byte[] opcion in opciones) respuesta.Write(opcion, 0, opcion.Length);
            return respuesta.ToArray();
        }

        /// <summary>
        /// The login is accepted as it comes: database, collation and packet size changes, the
        /// LOGINACK for TDS 7.4 and a final DONE.
        /// </summary>
        private static byte[] RespuestaLogin()
        {
            MemoryStream respuesta = new MemoryStream();
            // The database is always reported as SIAE, whatever the login asked for; SQL Server
            // switches to the requested database or fails the login.
            respuesta.Write(CambioEntorno(1, TextoB("SIAE"), TextoB("master")));
            respuesta.Write(CambioEntorno(7, BytesB(COLACION), BytesB(new byte[0])));
            respuesta.Write(CambioEntorno(4, TextoB(TAMANO_PAQUETE.ToString()), TextoB(TAMANO_PAQUETE.ToString())));
            MemoryStream ack = new MemoryStream();
            ack.WriteByte(0x01);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.Write(TextoB("Microsoft SQL Server"));
            ack.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            respuesta.WriteByte(0xAD);
            Escribir16(respuesta, (int)ack.Length);
            respuesta.Write(ack.ToArray());
            respuesta.Write(Done(0xFD, 0, 0));
            return respuesta.ToArray();
        }

        private static byte[] CambioEntorno(byte tipo, byte[] nuevo, byte[] anterior)
        {
            MemoryStream token = new MemoryStream();
            token.WriteByte(0xE3);
            Escribir16(token, 1 + nuevo.Length + anterior.Length);
            token.WriteByte(tipo);
            token.Write(nuevo);
            token.Write(anterior);
            return token.ToArray();
        }

        private static string LeerLote(byte[] datos)
        {
            int cabeceras = BitConverter.ToInt32(datos, 0);
            return Encoding.Unicode.GetString(datos, cabeceras, datos.Length - cabeceras);
        }

        /// <summary>
        /// sp_executesql (procedure id 10) carries the statement, its parameter list and the values;
        /// any other name is a stored procedure kept from the schema script.
        /// </summary>
        private byte[] EjecutarRpc(byte[] datos)
        {
            int posicion = BitConverter.ToInt32(datos, 0);
            int largoNombre = BitConverter.ToUInt16(datos, posicion);
            posicion += 2;
            string procedimiento;
            if (largoNombre == 0xFFFF)
            {
                // Procedure ids other than 10 become an empty name and fail as an unknown
                // procedure, unlike SQL Server, which also runs its other system procedures by id.
                procedimiento = BitConverter.ToUInt16(datos, posicion) == 10 ? "sp_executesql" : "";
                posicion += 2;
            }
            else
            {
                procedimiento = Encoding.Unicode.GetString(datos, posicion, largoNombre * 2);
                posicion += largoNombre * 2;
            }
            posicion += 2;
            List<Parametro> parametros = new List<Parametro>();
            while (posicion < datos.Length)
            {
                Parametro parametro = new Parametro();
                int largo = datos[posicion++];
                parametro.Nombre = Encoding.Unicode.GetString(datos, posicion, largo * 2).TrimStart('@');
                posicion += largo * 2;
                // The status flags are skipped, so output parameters act as inputs and never come
                // back, unlike SQL Server, which returns their values.
                posicion++;
                LeerValor(datos, ref posicion, parametro);
                parametros.Add(parametro);
            }
            string sql;
            if (procedimiento == "sp_executesql")
            {
                sql = (string)parametros[0].Valor;
                parametros.RemoveRange(0, Math.Min(2, parametros.Count));
            }
            else
            {
                sql = _baseDatos.Procedimiento(procedimiento);
                if (sql == null) return Error("Could not find stored procedure '" + procedimiento + "'.", true);
            }
            return Ejecutar(sql, parametros, true);
        }

        /// <summary>
        /// Reads one parameter's TYPE_INFO and value into a PostgreSQL value and type.
        /// </summary>
        private static void LeerValor(byte[] datos, ref int posicion, Parametro parametro)
        {
            byte tipo = datos[posicion++];
            if (tipo == 0x26 || tipo == 0x68 || tipo == 0x6D || tipo == 0x6F)
            {
                posicion++;
                int largo = datos[posicion++];
                parametro.Tipo = tipo == 0x6D ? NpgsqlDbType.Double : tipo == 0x6F ? NpgsqlDbType.Timestamp : largo == 8 ? NpgsqlDbType.Bigint : NpgsqlDbType.Integer;
                if (largo == 0) parametro.Valor = DBNull.Value;
                else if (tipo == 0x6D) parametro.Valor = largo == 4 ? BitConverter.ToSingle(datos, posicion) : BitConverter.ToDouble(datos, posicion);
                else if (tipo == 0x6F) parametro.Valor = LeerFecha(datos, posicion);
                else if (largo == 1) parametro.Valor = (int)datos[posicion];
                else if (largo == 2) parametro.Valor = (int)BitConverter.ToInt16(datos, posicion);
                else if (largo == 4) parametro.Valor = BitConverter.ToInt32(datos, posicion);
                else parametro.Valor = BitConverter.ToInt64(datos, posicion);
                posicion += largo;
            }
            else if (tipo == 0x6A || tipo == 0x6C)
            {
                posicion += 2;
                int escala = datos[posicion++];
                int largo = datos[posicion++];
                parametro.Tipo = NpgsqlDbType.Numeric;
                if (largo == 0) parametro.Valor = DBNull.Value;
                else
                {
                    byte[] magnitud = new byte[largo - 1];
                    Array.Copy(datos, posicion + 1, magnitud, 0, largo - 1);
                    decimal valor = (decimal)new BigInteger(magnitud, true) / (decimal)Math.Pow(10, escala);
                    parametro.Valor = datos[posicion] == 1 ? valor : -valor;
                }
                posicion += largo;
            }
            else if (tipo == 0xA7 || tipo == 0xAF || tipo == 0xE7 || tipo == 0xEF || tipo == 0xA5 || tipo == 0xAD)
            {
                bool binario = tipo == 0xA5 || tipo == 0xAD;
                int maximo = BitConverter.ToUInt16(datos, posicion);
                posicion += binario ? 2 : 7;
                byte[] bytes = maximo == 0xFFFF ? LeerPlp(datos, ref posicion) : LeerCorto(datos, ref posicion);
                parametro.Tipo = binario ? NpgsqlDbType.Bytea : NpgsqlDbType.Text;
                if (bytes == null) parametro.Valor = DBNull.Value;
                else if (binario) parametro.Valor = bytes;
                else parametro.Valor = (tipo == 0xE7 || tipo == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(bytes);
            }
            else if (tipo == 0x63 || tipo == 0x23 || tipo == 0x22)
            {
                // NTEXT, TEXT and IMAGE: a 4-byte maximum, the collation for the text ones, then a
                // 4-byte length (all ones for NULL) and the bytes.
                posicion += tipo == 0x22 ? 4 : 9;
                int largo = BitConverter.ToInt32(datos, posicion);
                posicion += 4;
                parametro.Tipo = tipo == 0x22 ? NpgsqlDbType.Bytea : NpgsqlDbType.Text;
                if (largo == -1) parametro.Valor = DBNull.Value;
                else if (tipo == 0x22) parametro.Valor = datos.AsSpan(posicion, largo).ToArray();
                else parametro.Valor = (tipo == 0x63 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(datos, posicion, largo);
                if (largo > 0) posicion += largo;
            }
            else
            {
                throw new NotSupportedException("TDS parameter type 0x" + tipo.ToString("X2"));
            }
        }

        private static byte[] LeerCorto(byte[] datos, ref int posicion)
        {
            int largo = BitConverter.ToUInt16(datos, posicion);
            posicion += 2;
            if (largo == 0xFFFF) return null;
            byte[] bytes = new byte[largo];
            Array.Copy(datos, posicion, bytes, 0, largo);
            posicion += largo;
            return bytes;
        }

        /// <summary>
        /// PLP value: an 8-byte total length (all ones for NULL), then chunks, each with a 4-byte
        /// length, ended by a zero-length chunk.
        /// </summary>
        private static byte[] LeerPlp(byte[] datos, ref int posicion)
        {
            ulong total = BitConverter.ToUInt64(datos, posicion);
            posicion += 8;
            if (total == ulong.MaxValue) return null;
            MemoryStream valor = new MemoryStream();
            while (true)
            {
                int trozo = BitConverter.ToInt32(datos, posicion);
                posicion += 4;
                if (trozo == 0) break;
                valor.Write(datos, posicion, trozo);
                posicion += trozo;
            }
            return valor.ToArray();
        }

        private static DateTime LeerFecha(byte[] datos, int posicion)
        {
            int dias = BitConverter.ToInt32(datos, posicion);
            uint tercios = BitConverter.ToUInt32(datos, posicion + 4);
            return BASE_DATETIME.AddDays(dias).AddMilliseconds(Math.Round(tercios * 10 / 3.0));
        }

        /// <summary>
        /// Runs one statement in PostgreSQL and writes its rows; an error from PostgreSQL becomes
        /// an ERROR token.
        /// </summary>
        private byte[] Ejecutar(string sql, List<Parametro> parametros, bool rpc)
        {
            MemoryStream respuesta = new MemoryStream();
            if (_conexion == null)
            {
                _conexion = new NpgsqlConnection(_baseDatos.CadenaConexion);
                _conexion.Open();
            }
            using (NpgsqlCommand comando = new NpgsqlCommand(TraductorTsql.Traducir(sql), _conexion))
            {
                foreach (Parametro parametro in parametros)
                {
                    NpgsqlParameter valor = new NpgsqlParameter(parametro.Nombre, parametro.Tipo);
                    valor.Value = parametro.Valor;
                    comando.Parameters.Add(valor);
                }
                using (NpgsqlDataReader lector = comando.ExecuteReader())
                {
                    do
                    {
                        long filas = 0;
                        if (lector.FieldCount > 0)
                        {
                            Type[] tipos = EscribirColumnas(respuesta, lector);
                            while (lector.Read())
                            {
                                EscribirFila(respuesta, lector, tipos);
                                filas++;
                            }
                        }
                        else filas = Math.Max(lector.RecordsAffected, 0);
                        respuesta.Write(Done(rpc ? (byte)0xFF : (byte)0xFD, rpc ? 0x0011 : 0x0010, filas));
                    }
                    while (lector.NextResult());
                }
            }
            if (rpc) Fin(respuesta, 0);
            return respuesta.ToArray();
        }

        private static void Fin(MemoryStream respuesta, int estado)
        {
            respuesta.WriteByte(0x79);
            // The return status is always 0, unlike SQL Server, which sends the value the
            // procedure returned.
            respuesta.Write(BitConverter.GetBytes(0));
            respuesta.Write(Done(0xFE, estado, 0));
        }

        private static byte[] Error(string mensaje, bool rpc)
        {
            MemoryStream token = new MemoryStream();
            // Every error carries the same number, state and class, with PostgreSQL's message; SQL
            // Server sends each error's own number and class.
            token.Write(BitConverter.GetBytes(50000));
            token.WriteByte(1);
            token.WriteByte(16);
            Escribir16(token, mensaje.Length);
            token.Write(Encoding.Unicode.GetBytes(mensaje));
            token.Write(TextoB("SIAE"));
            token.Write(TextoB(""));
            token.Write(BitConverter.GetBytes(1));
            MemoryStream respuesta = new MemoryStream();
            respuesta.WriteByte(0xAA);
            Escribir16(respuesta, (int)token.Length);
            respuesta.Write(token.ToArray());
            if (rpc) Fin(respuesta, 0x0002);
            else respuesta.Write(Done(0xFD, 0x0002, 0));
            return respuesta.ToArray();
        }

        private static byte[] Done(byte token, int estado, long filas)
        {
            byte[] done = new byte[13];
            done[0] = token;
            done[1] = (byte)estado;
            done[2] = (byte)(estado >> 8);
            done[3] = 0xC1;
            BitConverter.GetBytes(filas).CopyTo(done, 5);
            return done;
        }

        /// <summary>
        /// COLMETADATA: integers as INTN, booleans as BITN, numerics as NUMERICN(38, 10), dates as
        /// DATETIMN, bytea as VARBINARY(MAX), everything else as NVARCHAR(4000).
        /// </summary>
        private static Type[] EscribirColumnas(MemoryStream respuesta, NpgsqlDataReader lector)
        {
            Type[] tipos = new Type[lector.FieldCount];
            respuesta.WriteByte(0x81);
            Escribir16(respuesta, lector.FieldCount);
            for (int i = 0; i < lector.FieldCount; i++)
            {
                Type tipo = lector.GetFieldType(i);
                tipos[i] = tipo;
                respuesta.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00 });
                if (tipo == typeof(int)) respuesta.Write(new byte[] { 0x26, 4 });
                else if (tipo == typeof(long)) respuesta.Write(new byte[] { 0x26, 8 });
                else if (tipo == typeof(short)) respuesta.Write(new byte[] { 0x26, 2 });
                else if (tipo == typeof(bool)) respuesta.Write(new byte[] { 0x68, 1 });
                else if (tipo == typeof(decimal)) respuesta.Write(new byte[] { 0x6C, 17, 38, 10 });
                else if (tipo == typeof(double) || tipo == typeof(float)) respuesta.Write(new byte[] { 0x6D, 8 });
                else if (tipo == typeof(DateTime)) respuesta.Write(new byte[] { 0x6F, 8 });
                else if (tipo == typeof(byte[])) respuesta.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                else
                {
                    respuesta.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    respuesta.Write(COLACION);
                }
                respuesta.Write(TextoB(lector.GetName(i)));
            }
            return tipos;
        }

        private static void EscribirFila(MemoryStream respuesta, NpgsqlDataReader lector, Type[] tipos)
        {
            respuesta.WriteByte(0xD1);
            for (int i = 0; i < tipos.Length; i++)
            {
                Type tipo = tipos[i];
                bool nulo = lector.IsDBNull(i);
                if (tipo == typeof(int) || tipo == typeof(long) || tipo == typeof(short))
                {
                    if (nulo) respuesta.WriteByte(0);
                    else if (tipo == typeof(int)) EscribirCorto(respuesta, BitConverter.GetBytes(lector.GetInt32(i)));
                    else if (tipo == typeof(long)) EscribirCorto(respuesta, BitConverter.GetBytes(lector.GetInt64(i)));
                    else EscribirCorto(respuesta, BitConverter.GetBytes(lector.GetInt16(i)));
                }
                else if (tipo == typeof(bool))
                {
                    if (nulo) respuesta.WriteByte(0);
                    else EscribirCorto(respuesta, new byte[] { (byte)(lector.GetBoolean(i) ? 1 : 0) });
                }
                else if (tipo == typeof(decimal))
                {
                    if (nulo) respuesta.WriteByte(0);
                    else
                    {
                        // Decimals are rounded to 10 places to fit the fixed NUMERIC(38, 10), so
                        // 1.23456789012345 arrives as 1.2345678901; SQL Server sends the column's
                        // own precision and scale.
                        decimal valor = Math.Round(lector.GetDecimal(i), 10);
                        BigInteger magnitud = BigInteger.Abs(new BigInteger(valor * 10000000000m));
                        byte[] numero = new byte[17];
                        numero[0] = (byte)(valor < 0 ? 0 : 1);
                        magnitud.ToByteArray(true).CopyTo(numero, 1);
                        EscribirCorto(respuesta, numero);
                    }
                }
                else if (tipo == typeof(double) || tipo == typeof(float))
                {
                    if (nulo) respuesta.WriteByte(0);
                    else EscribirCorto(respuesta, BitConverter.GetBytes(Convert.ToDouble(lector.GetValue(i))));
                }
                else if (tipo == typeof(DateTime))
                {
                    if (nulo) respuesta.WriteByte(0);
                    else
                    {
                        DateTime fecha = lector.GetDateTime(i);
                        byte[] valor = new byte[8];
                        BitConverter.GetBytes((fecha.Date - BASE_DATETIME).Days).CopyTo(valor, 0);
                        BitConverter.GetBytes((uint)Math.Round(fecha.TimeOfDay.TotalMilliseconds * 3 / 10)).CopyTo(valor, 4);
                        EscribirCorto(respuesta, valor);
                    }
                }
                else if (tipo == typeof(byte[]))
                {
                    if (nulo) respuesta.Write(BitConverter.GetBytes(ulong.MaxValue));
                    else
                    {
                        byte[] valor = (byte[])lector.GetValue(i);
                        respuesta.Write(BitConverter.GetBytes((ulong)valor.Length));
                        if (valor.Length > 0)
                        {
                            respuesta.Write(BitConverter.GetBytes(valor.Length));
                            respuesta.Write(valor);
                        }
                        respuesta.Write(BitConverter.GetBytes(0));
                    }
                }
                else
                {
                    if (nulo) Escribir16(respuesta, 0xFFFF);
                    else
                    {
                        string texto = Convert.ToString(lector.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                        // Longer text is cut at 4000 characters to fit the declared
                        // NVARCHAR(4000); SQL Server sends a (max) column whole.
                        if (texto.Length > 4000) texto = texto.Substring(0, 4000);
                        byte[] valor = Encoding.Unicode.GetBytes(texto);
                        Escribir16(respuesta, valor.Length);
                        respuesta.Write(valor);
                    }
                }
            }
        }

        private static void EscribirCorto(MemoryStream respuesta, byte[] valor)
        {
            respuesta.WriteByte((byte)valor.Length);
            respuesta.Write(valor);
        }

        private static void Escribir16(MemoryStream destino, int valor)
        {
            destino.WriteByte((byte)valor);
            destino.WriteByte((byte)(valor >> 8));
        }

        private static byte[] TextoB(string texto)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(texto);
            byte[] resultado = new byte[bytes.Length + 1];
            resultado[0] = (byte)texto.Length;
            bytes.CopyTo(resultado, 1);
            return resultado;
        }

        private static byte[] BytesB(byte[] bytes)
        {
            byte[] resultado = new byte[bytes.Length + 1];
            resultado[0] = (byte)bytes.Length;
            bytes.CopyTo(resultado, 1);
            return resultado;
        }
    }
}
