// Part of the SQL Server stand-in: the PostgreSQL database behind it, built fresh from the T-SQL
// scripts, and the stored procedures those scripts define.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn
{
    internal class BaseDatos
    {
        private readonly string _servidor;
        private readonly string _nombre;
        private readonly Dictionary<string, string> _procedimientos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public BaseDatos(string servidor, string nombre)
        {
            _servidor = servidor;
            _nombre = nombre;
        }

        public string CadenaConexion
        {
            get { return _servidor + ";Database=" + _nombre; }
        }

        /// <summary>
        /// Drops and creates the database, adds the dbo schema and a text + text operator (T-SQL
        /// joins strings with +), then runs each GO batch of the scripts.
        /// </summary>
        public void Crear(params string[] scripts)
        {
            using (NpgsqlConnection conexion = new NpgsqlConnection(_servidor + ";Database=postgres"))
            {
                conexion.Open();
                Ejecutar(conexion, "DROP DATABASE IF EXISTS " + _nombre + " WITH (FORCE)");
                // Spanish ordering, as the faculty's SQL Server collation sorts names.
                Ejecutar(conexion, "CREATE DATABASE " + _nombre + " TEMPLATE template0 ENCODING 'UTF8' LOCALE_PROVIDER icu ICU_LOCALE 'es' LOCALE 'C.UTF-8'");
            }
            using (NpgsqlConnection conexion = new NpgsqlConnection(CadenaConexion))
            {
                conexion.Open();
                Ejecutar(conexion, "CREATE SCHEMA dbo");
                Ejecutar(conexion, "CREATE FUNCTION public.concatenar(text, text) RETURNS text AS 'SELECT $1 || $2' LANGUAGE SQL IMMUTABLE");
                Ejecutar(conexion, "CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.concatenar)");
                foreach (string script in scripts)
                {
                    foreach (string lote in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        if (lote.Trim() == "") continue;
                        Match procedimiento = Regex.Match(lote, @"^(?:\s*--[^\n]*\n)*\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+).*?\bAS\b\s*(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                        if (procedimiento.Success) _procedimientos[NombreProcedimiento(procedimiento.Groups[1].Value)] = Cuerpo(procedimiento.Groups[2].Value);
                        else Ejecutar(conexion, TraductorTsql.Traducir(lote));
                    }
                }
            }
        }

        /// <summary>
        /// The T-SQL body of a stored procedure, or null when none has that name; it is translated
        /// when it runs, like any other statement.
        /// </summary>
        public string Procedimiento(string nombre)
        {
            string cuerpo;
            return _procedimientos.TryGetValue(NombreProcedimiento(nombre), out cuerpo) ? cuerpo : null;
        }

        private static string NombreProcedimiento(string nombre)
        {
            nombre = nombre.Replace("[", "").Replace("]", "");
            return nombre.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? nombre.Substring(4) : nombre;
        }

        private static string Cuerpo(string cuerpo)
        {
            cuerpo = Regex.Replace(cuerpo, @"\bSET\s+NOCOUNT\s+ON\s*;?", "", RegexOptions.IgnoreCase).Trim();
            Match bloque = Regex.Match(cuerpo, @"^BEGIN\b(.*)\bEND$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (bloque.Success) cuerpo = bloque.Groups[1].Value;
            return cuerpo.Trim();
        }

        private static void Ejecutar(NpgsqlConnection conexion, string sql)
        {
            using (NpgsqlCommand comando = new NpgsqlCommand(sql, conexion)) comando.ExecuteNonQuery();
        }
    }
}
